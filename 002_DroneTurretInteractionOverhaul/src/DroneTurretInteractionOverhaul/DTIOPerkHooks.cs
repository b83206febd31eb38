/*
 * Replaces the purchase of the perkDTIOArtificialIntelligence perk with a smart-chip path and
 * shows its recipe unlock level against its own requirement. Buying from the perk UI and reading a
 * chip item both use the same steps. They check for maximum Robotics Inventor, accept only the
 * next tier, set the skill level, fire onSelfPerkChanged, mark stats changed and refresh owned
 * drones. Player-facing text goes through DTIOLocalization, which falls back to the raw key when
 * no translation exists.
 */
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(XUiC_SkillPerkLevel), "btnBuy_OnPress")]
    public static class Patch_DTIOArtificialIntelligence_XUiC_SkillPerkLevel_Buy
    {
        /// <summary>
        /// Harmony prefix: returning true runs the original buy handler, and returning false skips
        /// it, so every path for this perk after the name check bypasses vanilla purchasing.
        /// </summary>
        private static bool Prefix(XUiC_SkillPerkLevel __instance)
        {
            var skill = __instance?.CurrentSkill;
            if (skill == null ||
                !string.Equals(skill.Name, "perkDTIOArtificialIntelligence", System.StringComparison.OrdinalIgnoreCase))
            {
                // Any other perk keeps the original purchase behaviour.
                return true;
            }

            var player = __instance != null && __instance.xui != null && __instance.xui.playerUI != null
                ? __instance.xui.playerUI.entityPlayer
                : null;
            // The clicked level is forced into tiers 1 to 6, so a level of 0 becomes 1 and a level
            // of 9 becomes 6.
            var targetLevel = Mathf.Clamp(__instance.Level, 1, 6);

            // Only the next tier can be bought: with skill level 2, only a click on level 3 goes
            // on, and clicks on 1, 2 or 4 do nothing.
            if (player == null || skill.Level + 1 != targetLevel)
            {
                return false;
            }

            if (!DTIOArtificialIntelligenceRuntime.HasMaximumRoboticsInventor(player))
            {
                GameManager.ShowTooltip(player, DTIOLocalization.Get("dtioSmartChipRequiresRoboticsInventor"), false, false, 0f);
                return false;
            }

            // The required level is checked before the chip is taken, so a player without Robotics
            // Inventor loses no chip.
            if (!DTIOArtificialIntelligenceRuntime.TryConsumeSmartChip(player, targetLevel))
            {
                var chipName = DTIOLocalization.Get(DTIOArtificialIntelligenceRuntime.GetSmartChipItemName(targetLevel));
                GameManager.ShowTooltip(player, DTIOLocalization.Format("dtioSmartChipMissingForPurchase", chipName), false, false, 0f);
                return false;
            }

            skill.Level = targetLevel;
            player.MinEventContext.ProgressionValue = skill;
            player.FireEvent(MinEventTypes.onSelfPerkChanged, true);
            player.bPlayerStatsChanged = true;
            DTIOArtificialIntelligenceRuntime.RefreshOwnedDrones(player);

            // A client applies the level locally and also sends it to the server, while the server
            // itself sends nothing.
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(
                    NetPackageManager.GetPackage<NetPackageEntitySetSkillLevelServer>().Setup(player.entityId, skill.Name, skill.Level),
                    false);
            }

            if (__instance.xui.Recipes != null)
            {
                __instance.xui.Recipes.RefreshTrackedRecipe();
            }

            // Rebinding and dirtying the window group makes the perk UI redraw with the new level.
            if (__instance.WindowGroup != null && __instance.WindowGroup.Controller != null)
            {
                __instance.WindowGroup.Controller.RefreshBindingsSelfAndChildren();
                __instance.WindowGroup.Controller.SetAllChildrenDirty();
            }

            Audio.Manager.PlayInsidePlayerHead("ui_skill_purchase", -1, 0f, false, false);
            GameManager.ShowTooltip(player, DTIOLocalization.Format("dtioSmartChipUpgradeSuccess", targetLevel), false, false, 0f);
            DTIOLog.Out(
                "AI chip purchase success player=" + player.entityId +
                " tier=" + targetLevel +
                " chip=" + DTIOArtificialIntelligenceRuntime.GetSmartChipItemName(targetLevel) +
                " source=perk-ui");

            // False keeps the original btnBuy_OnPress from running after the level was already set
            // here.
            return false;
        }
    }

    [HarmonyPatch(typeof(RecipeUnlockData), "GetLevel")]
    public static class Patch_DTIOArtificialIntelligence_RecipeUnlockData_GetLevel
    {
        /// <summary>
        /// Harmony postfix that only rewrites the result for recipes gated by this perk.
        /// </summary>
        private static void Postfix(RecipeUnlockData __instance, EntityPlayerLocal player, string recipeName, ref string __result)
        {
            var perk = __instance?.Perk;
            if (perk == null ||
                !string.Equals(perk.Name, "perkDTIOArtificialIntelligence", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var requiredLevel = DTIOArtificialIntelligenceRuntime.GetRequiredLevelForRecipe(recipeName);
            if (requiredLevel > 0)
            {
                // With a raw level of 2 and a required level of 4, the label becomes "2/4". A
                // required level of 0 or less leaves the vanilla string unchanged.
                __result = DTIOArtificialIntelligenceRuntime.GetRawLevel(player) + "/" + requiredLevel;
            }
        }
    }

    internal static class DTIOLocalization
    {
        /// <summary>
        /// A null or empty key gives an empty string. A key with no translation returns the key
        /// itself, so missing entries show up visibly instead of blank.
        /// </summary>
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            var value = Localization.Get(key);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return key;
        }

        /// <summary>
        /// Null args are treated as no arguments. If the pattern is malformed, or refers to more
        /// arguments than were given, the unformatted pattern is returned instead of throwing.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            var pattern = Get(key);

            try
            {
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, pattern, args ?? new object[0]);
            }
            catch (System.FormatException)
            {
                return pattern;
            }
        }
    }

    /// <summary>
    /// Reading action for a chip item that raises the AI perk by exactly one tier and consumes the
    /// item.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class ItemActionDTIOSmartChip : ItemActionGainSkill
    {
        /// <summary>
        /// Perk tier this chip grants, from 1 to 6, read from the item's DTIOSmartChipTier
        /// property.
        /// </summary>
        private int chipTier;

        public override void ReadFrom(DynamicProperties props)
        {
            base.ReadFrom(props);
            chipTier = 0;

            if (props != null && props.Values.TryGetValue("DTIOSmartChipTier", out var value))
            {
                // A failed parse sets chipTier to 0, which the clamp below turns into 1. A missing
                // property also ends at 1, and "9" becomes 6.
                int.TryParse(value, out chipTier);
            }

            chipTier = Mathf.Clamp(chipTier, 1, 6);
        }

        public override void OnHoldingUpdate(ItemActionData actionData)
        {
            var myInventoryData = actionData as ItemActionGainSkill.MyInventoryData;
            // Nothing happens until reading has started and the hold type's ray-cast animation
            // delay has passed since the last use.
            if (myInventoryData == null ||
                !myInventoryData.bReadingStarted ||
                Time.time - actionData.lastUseTime < AnimationDelayData.AnimationDelay[actionData.invData.item.HoldType.Value].RayCast)
            {
                return;
            }

            // The flag is cleared before any check, so one read attempts the upgrade once, even
            // when it is refused.
            myInventoryData.bReadingStarted = false;
            var player = actionData.invData.holdingEntity as EntityPlayerLocal;
            if (player == null || player.Progression == null)
            {
                return;
            }

            if (!DTIOArtificialIntelligenceRuntime.HasMaximumRoboticsInventor(player))
            {
                ShowTooltip(player, "dtioSmartChipRequiresRoboticsInventor");
                return;
            }

            var skill = player.Progression.GetProgressionValue("perkDTIOArtificialIntelligence");
            if (skill == null)
            {
                ShowTooltip(player, "dtioSmartChipProgressionUnavailable");
                return;
            }

            // A stored level outside 0 to 6 is clamped before comparison, and level 6 counts as
            // maxed.
            var before = Mathf.Clamp(skill.Level, 0, 6);
            if (before >= 6)
            {
                GameManager.ShowTooltip(player, Localization.Get("ttSkillMaxLevel"), false, false, 0f);
                return;
            }

            var expected = before + 1;
            // The chip must match the next tier: at level 2 only a tier 3 chip works, and a tier 5
            // chip shows the wrong-tier message with 3 as the expected tier.
            if (chipTier != expected)
            {
                GameManager.ShowTooltip(player, DTIOLocalization.Format("dtioSmartChipWrongTier", expected), false, false, 0f);
                return;
            }

            skill.Level = chipTier;
            player.MinEventContext.ProgressionValue = skill;
            player.FireEvent(MinEventTypes.onSelfPerkChanged, true);
            player.bPlayerStatsChanged = true;
            DTIOArtificialIntelligenceRuntime.RefreshOwnedDrones(player);
            // The chip is removed only after the level was applied, so every refused read keeps
            // the item.
            actionData.invData.holdingEntity.inventory.DecHoldingItem(1);
            GameManager.ShowTooltip(player, DTIOLocalization.Format("dtioSmartChipUpgradeSuccess", chipTier), false, false, 0f);

            // soundStart is inherited from the base action and may not be configured.
            if (soundStart != null)
            {
                Audio.Manager.PlayInsidePlayerHead(soundStart, -1, 0f, false, false);
            }
        }

        private static void ShowTooltip(EntityPlayerLocal player, string key)
        {
            GameManager.ShowTooltip(player, DTIOLocalization.Get(key), false, false, 0f);
        }
    }
}
