/*
 * These helpers recognise the junk turret item by its exact class name and read its first ranged
 * action and its effective magazine size. Register sets up the ammo sync, backpack and visual
 * runtimes, in that order, once per process.
 */
using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOTurretRuntime
    {
        public const string JunkTurretItemName = "gunBotT2JunkTurret";

        private static bool registered;

        public static void Register()
        {
            // The flag is set only after all three registrations return, so if one throws, a later
            // call runs the whole sequence again.
            if (registered)
            {
                return;
            }

            DTIOTurretAmmoSyncRuntime.Register();
            DTIOTurretAmmoBackpackRuntime.Register();
            DTIOTurretAmmoVisualRuntime.Register();
            registered = true;
            DTIOLog.Turret("runtime", "registered");
        }

        public static bool IsJunkTurret(EntityTurret turret)
        {
            return turret != null && IsJunkTurretItem(turret.OriginalItemValue);
        }

        public static bool IsJunkTurretItem(ItemValue itemValue)
        {
            // The comparison is ordinal and case-sensitive, and a null or empty item counts as not
            // a junk turret.
            return itemValue != null
                && !itemValue.IsEmpty()
                && itemValue.ItemClass != null
                && string.Equals(itemValue.ItemClass.Name, JunkTurretItemName, StringComparison.Ordinal);
        }

        public static ItemActionRanged GetRangedAction(ItemValue itemValue)
        {
            // Only action slot 0 is checked, so the result is null when that action is not an
            // ItemActionRanged.
            if (!IsJunkTurretItem(itemValue) || itemValue.ItemClass.Actions == null || itemValue.ItemClass.Actions.Length == 0)
            {
                return null;
            }

            return itemValue.ItemClass.Actions[0] as ItemActionRanged;
        }

        public static int GetMagazineSize(EntityTurret turret)
        {
            if (turret == null)
            {
                return 0;
            }

            // The turret's owner is passed as the effect source, so the owner's modifiers count
            // toward the size.
            return GetMagazineSize(turret.OriginalItemValue, turret.Owner);
        }

        public static int GetMagazineSize(ItemValue itemValue, EntityAlive owner)
        {
            if (itemValue == null || itemValue.IsEmpty())
            {
                return 0;
            }

            try
            {
                // The base value is 0 before effects apply, and the result is rounded and clamped
                // at zero, so 9.6 gives 10 and -2 gives 0.
                float raw = EffectManager.GetValue(PassiveEffects.MagazineSize, itemValue, 0f, owner, null);
                return Mathf.Max(0, Mathf.RoundToInt(raw));
            }
            catch (Exception ex)
            {
                // On failure the error is logged and 0 is returned, so callers see an empty
                // magazine instead of an exception.
                DTIOLog.Turret("magazine", "read failed error=" + ex.Message);
                return 0;
            }
        }
    }
}
