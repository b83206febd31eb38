/*
 * Weapon provider contract: a factory creates a disposable executor for each weapon instance
 * context. The executor prepares a shot, executes an authorized one, or is cancelled with a
 * lifecycle reason. A separate interface reports acquisition range and whether a target may be
 * acquired.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    public interface IDTIODroneWeaponTargetingV1
    {
        float GetTargetAcquisitionRange(DTIOWeaponTargetingContextV1 context);
        bool CanAcquireTarget(DTIOWeaponTargetingContextV1 context);
    }

    public interface IDTIODroneWeaponExecutorV1 : IDisposable
    {
        bool TryPrepare(DTIOShotPreparationContextV1 context, out string diagnosticCode);
        DTIOWeaponExecutionResultV1 ExecuteAuthorized(DTIOAuthorizedShotContextV1 context);
        void Cancel(DTIODroneWeaponLifecycleReasonV1 reason);
    }

    public interface IDTIODroneWeaponProviderFactoryV1
    {
        IDTIODroneWeaponExecutorV1 Create(DTIOWeaponInstanceContextV1 context);
    }
}
