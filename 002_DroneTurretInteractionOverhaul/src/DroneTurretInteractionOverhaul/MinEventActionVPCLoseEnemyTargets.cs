/*
 * A MinEvent action configured by XML attributes. When run, it makes chosen living entities drop
 * their attack target, and optionally their revenge target, investigate position and alert ticks.
 * If a positive duration and a detect scale below 1 are set and the source is a player, it also
 * applies a timed awareness reduction through DTIOVanillaStealthSuppression. Candidates come from
 * a bounds query around the source, or from the whole entity list. ShouldClear then filters them,
 * and its skip reasons are tallied into a debug log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using UnityEngine.Scripting;

/// <summary>
/// Drone stealth action: clears aggro for nearby or all enemy entities, optionally scans all world
/// entities, and temporarily reduces vanilla awareness.
/// </summary>
[Preserve]
public class MinEventActionVPCLoseEnemyTargets : MinEventActionBase
{
    /// <summary>
    /// Values match the order in which ShouldClear tests entities; only the first failing test is
    /// reported.
    /// </summary>
    private enum SkipReason
    {
        None,
        NullOrSelf,
        Dead,
        NotEnemy,
        Range,
        Target
    }

    /// <summary>
    /// Defaults apply when XML omits an attribute. A duration of 0 or a detect scale of 1 disables
    /// the awareness reduction.
    /// </summary>
    private float range = 30f;
    private float duration = 0f;
    private float detectScale = 1f;
    private bool allEnemies = false;
    /// <summary>
    /// When true, only EntityEnemy instances are cleared.
    /// </summary>
    private bool enemiesOnly = true;
    private bool clearInvestigate = true;
    private bool clearAlert = true;
    private bool clearRevenge = true;
    private bool onlyTargetingSelf = false;

    public override void Execute(MinEventParams _params)
    {
        EntityAlive self = _params != null ? _params.Self : null;
        if (self == null)
        {
            return;
        }

        // Prefers the entity's own world and falls back to the GameManager world.
        World world = self.world != null ? self.world : GameManager.Instance != null ? GameManager.Instance.World : null;
        if (world == null)
        {
            return;
        }

        int cleared = ClearTargets(world, self);

        // Both conditions are needed. A non-player source only gets the skip logged.
        if (duration > 0f && detectScale < 1f)
        {
            EntityPlayer player = self as EntityPlayer;
            if (player != null)
            {
                DroneTurretInteractionOverhaul.DTIOVanillaStealthSuppression.Apply(player.entityId, duration, detectScale);
            }
            else
            {
                DTIOLog.DebugStealthLog("VPCLoseEnemyTargets stealth skipped: self is not EntityPlayer self=" + self.entityId +
                    " type=" + self.GetType().Name + " duration=" + duration.ToCultureInvariantString() +
                    " detectScale=" + detectScale.ToCultureInvariantString());
            }
        }

        if (cleared > 0)
        {
            DTIOLog.DebugLog("VPCLoseEnemyTargets cleared=" + cleared + " self=" + self.entityId +
                " range=" + range.ToCultureInvariantString() + " duration=" + duration.ToCultureInvariantString() +
                " detectScale=" + detectScale.ToCultureInvariantString());
        }
        else
        {
            DTIOLog.DebugStealthLog("VPCLoseEnemyTargets executed but cleared no targets self=" + self.entityId +
                " range=" + range.ToCultureInvariantString() + " allEnemies=" + allEnemies + " enemiesOnly=" + enemiesOnly +
                " onlyTargetingSelf=" + onlyTargetingSelf);
        }
    }

    /// <summary>
    /// The base class gets the first chance at each attribute. Names here are compared exactly, and
    /// unknown ones return false. A value that fails to parse keeps the current setting.
    /// </summary>
    public override bool ParseXmlAttribute(global::System.Xml.Linq.XAttribute _attribute)
    {
        if (base.ParseXmlAttribute(_attribute))
        {
            return true;
        }

        if (_attribute == null)
        {
            return false;
        }

        string name = _attribute.Name.LocalName;
        string value = _attribute.Value;

        if (name == "range")
        {
            range = ParseFloat(value, range);
            return true;
        }

        if (name == "duration")
        {
            duration = ParseFloat(value, duration);
            return true;
        }

        if (name == "detect_scale")
        {
            // Clamped so values outside 0 to 1 still give a usable scale.
            detectScale = Mathf.Clamp(ParseFloat(value, detectScale), 0f, 1f);
            return true;
        }

        // "all" and "all_enemies" both set the same flag.
        if (name == "all" || name == "all_enemies")
        {
            allEnemies = ParseBool(value, allEnemies);
            return true;
        }

        if (name == "enemies_only")
        {
            enemiesOnly = ParseBool(value, enemiesOnly);
            return true;
        }

        if (name == "clear_investigate")
        {
            clearInvestigate = ParseBool(value, clearInvestigate);
            return true;
        }

        if (name == "clear_alert")
        {
            clearAlert = ParseBool(value, clearAlert);
            return true;
        }

        if (name == "clear_revenge")
        {
            clearRevenge = ParseBool(value, clearRevenge);
            return true;
        }

        if (name == "only_targeting_self")
        {
            onlyTargetingSelf = ParseBool(value, onlyTargetingSelf);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each entity is cleared inside its own try, so one failure is logged and the loop continues.
    /// A failed entity is not counted as cleared.
    /// </summary>
    private int ClearTargets(World world, EntityAlive self)
    {
        int cleared = 0;
        List<Entity> candidates = GetCandidates(world, self);
        int skippedNullOrSelf = 0;
        int skippedDead = 0;
        int skippedNotEnemy = 0;
        int skippedRange = 0;
        int skippedTarget = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            EntityAlive entity = candidates[i] as EntityAlive;
            SkipReason skipReason;
            if (!ShouldClear(entity, self, out skipReason))
            {
                switch (skipReason)
                {
                    case SkipReason.NullOrSelf:
                        skippedNullOrSelf++;
                        break;
                    case SkipReason.Dead:
                        skippedDead++;
                        break;
                    case SkipReason.NotEnemy:
                        skippedNotEnemy++;
                        break;
                    case SkipReason.Range:
                        skippedRange++;
                        break;
                    case SkipReason.Target:
                        skippedTarget++;
                        break;
                }
                continue;
            }

            try
            {
                // The attack target is always cleared. The other three resets each depend on their
                // flag.
                entity.SetAttackTarget(null, 0);
                if (clearRevenge)
                {
                    entity.SetRevengeTarget(null);
                }
                if (clearInvestigate)
                {
                    entity.ClearInvestigatePosition();
                }
                if (clearAlert)
                {
                    entity.SetAlertTicks(0);
                }
                cleared++;
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("VPCLoseEnemyTargets failed for entity=" + entity.entityId + ": " + ex.Message);
            }
        }

        DTIOLog.DebugStealthLog("VPCLoseEnemyTargets scan self=" + self.entityId +
            " candidates=" + candidates.Count + " cleared=" + cleared +
            " skippedNullOrSelf=" + skippedNullOrSelf +
            " skippedDead=" + skippedDead +
            " skippedNotEnemy=" + skippedNotEnemy +
            " skippedRange=" + skippedRange +
            " skippedTarget=" + skippedTarget +
            " range=" + range.ToCultureInvariantString() + " allEnemies=" + allEnemies);
        return cleared;
    }

    /// <summary>
    /// When allEnemies is set or range is 0 or below, it returns the world's entity list instead of
    /// querying. The bounds are a cube of side 2 × range, so ShouldClear re-checks true distance.
    /// Example: with range 30, an entity offset (25, 0, 25) lies in the cube but is about 35.4 away
    /// and is skipped.
    /// </summary>
    private List<Entity> GetCandidates(World world, EntityAlive self)
    {
        if (allEnemies || range <= 0f)
        {
            return world.Entities.list;
        }

        Bounds bounds = new Bounds(self.GetPosition(), Vector3.one * (range * 2f));
        return world.GetEntitiesInBounds(typeof(EntityAlive), bounds, new List<Entity>());
    }

    /// <summary>
    /// Tests run in this order: null or self, dead, not an enemy, out of range, then not targeting
    /// self. The first failure sets the reason.
    /// </summary>
    private bool ShouldClear(EntityAlive entity, EntityAlive self, out SkipReason reason)
    {
        reason = SkipReason.None;

        if (entity == null || entity == self)
        {
            reason = SkipReason.NullOrSelf;
            return false;
        }

        if (entity.IsDead())
        {
            reason = SkipReason.Dead;
            return false;
        }

        if (enemiesOnly && !(entity is EntityEnemy))
        {
            reason = SkipReason.NotEnemy;
            return false;
        }

        // The distance test is skipped when allEnemies is set or range is not positive, matching
        // GetCandidates.
        if (!allEnemies && range > 0f && entity.GetDistance(self) > range)
        {
            reason = SkipReason.Range;
            return false;
        }

        // When onlyTargetingSelf is set, entities attacking something else or nothing are left
        // alone.
        if (onlyTargetingSelf && entity.GetAttackTarget() != self)
        {
            reason = SkipReason.Target;
            return false;
        }

        return true;
    }

    private static float ParseFloat(string text, float fallback)
    {
        if (string.IsNullOrEmpty(text))
        {
            return fallback;
        }

        float value;
        return float.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    /// <summary>
    /// Accepts true/1/yes/on and false/0/no/off after trimming and lowercasing. Any other text goes
    /// to bool.TryParse on the untrimmed text, and if that fails, the previous value is kept.
    /// </summary>
    private static bool ParseBool(string text, bool fallback)
    {
        if (string.IsNullOrEmpty(text))
        {
            return fallback;
        }

        string normalized = text.Trim().ToLowerInvariant();
        if (normalized == "true" || normalized == "1" || normalized == "yes" || normalized == "on")
        {
            return true;
        }
        if (normalized == "false" || normalized == "0" || normalized == "no" || normalized == "off")
        {
            return false;
        }

        bool parsed;
        return bool.TryParse(text, out parsed) ? parsed : fallback;
    }
}
