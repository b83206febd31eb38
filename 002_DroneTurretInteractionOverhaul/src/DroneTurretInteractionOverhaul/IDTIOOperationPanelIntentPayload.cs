/*
 * A panel intent payload that exposes its command type and whether it is valid.
 */
namespace DroneTurretInteractionOverhaul
{
    public interface IDTIOOperationPanelIntentPayload
    {
        DTIOOperationPanelCommandType CommandType { get; }
        bool IsValid { get; }
    }
}
