/*
 * Turns one weapon ray hit into a single identity record: a kind, the living entity it resolved to
 * if any, the step that resolved it, and the tag, collider name and layer for logging. Classify
 * works through a fixed order: invalid hits, then block or terrain tags, then four entity lookups,
 * then the voxel block carried by the hit, and finally an unresolved collider. Callers branch on
 * Kind and put Describe's text into their diagnostics.
 */
using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable result of Classify. Entity is set only for the two entity kinds; every other kind
    /// carries null.
    /// </summary>
    internal struct DTIOCombatRayHitIdentity
    {
        internal readonly DTIOCombatRayHitKind Kind;
        internal readonly EntityAlive Entity;
        internal readonly string ResolutionSource;
        internal readonly string Tag;
        internal readonly string ColliderName;
        internal readonly int ColliderLayer;

        internal DTIOCombatRayHitIdentity(
            DTIOCombatRayHitKind kind,
            EntityAlive entity,
            string resolutionSource,
            string tag,
            string colliderName,
            int colliderLayer)
        {
            Kind = kind;
            Entity = entity;
            // Null inputs become fixed placeholder text, so Tag can be compared and printed
            // without null checks.
            ResolutionSource = resolutionSource ?? "none";
            Tag = tag ?? string.Empty;
            ColliderName = colliderName ?? "unknown";
            ColliderLayer = colliderLayer;
        }

        /// <summary>
        /// Builds a one-line key=value summary for logs. The entity is printed by its entityId, or
        /// as "none" when there is no entity.
        /// </summary>
        internal string Describe()
        {
            return "kind=" + Kind +
                   " tag=" + Tag +
                   " collider=" + ColliderName +
                   " layer=" + ColliderLayer +
                   " source=" + ResolutionSource +
                   " entity=" + (Entity != null ? Entity.entityId.ToString() : "none");
        }
    }

    // Single interpretation of a weapon ray hit. Game utilities classify block
    // tags, item-action and collision forwarding resolve entities, and parent
    // lookups add the child-to-root fallback.
    internal static class DTIOCombatRayHitIdentityRuntime
    {
        internal static DTIOCombatRayHitIdentity Classify(WorldRayHitInfo hitInfo)
        {
            // A null or invalid hit yields kind Invalid with no entity, an empty tag and layer -1.
            // No lookup is attempted.
            if (hitInfo == null || !hitInfo.bHitValid)
            {
                return new DTIOCombatRayHitIdentity(
                    DTIOCombatRayHitKind.Invalid,
                    null,
                    "invalid",
                    string.Empty,
                    "unknown",
                    -1);
            }

            string tag = hitInfo.tag ?? string.Empty;
            Collider collider = hitInfo.hitCollider;
            // The name comes from the collider first, then from the hit transform, then falls back
            // to "unknown".
            string colliderName =
                collider != null ? collider.name :
                hitInfo.transform != null ? hitInfo.transform.name :
                "unknown";
            // Layer -1 means no collider was present on the hit.
            int colliderLayer = collider != null ? collider.gameObject.layer : -1;
            // A block or terrain tag ends classification here. Such a hit never resolves to an
            // entity, even if an entity sits above the collider in the hierarchy.
            if (GameUtils.IsBlockOrTerrain(tag))
            {
                return new DTIOCombatRayHitIdentity(
                    DTIOCombatRayHitKind.StructuralBlock,
                    null,
                    "block-or-terrain-tag",
                    tag,
                    colliderName,
                    colliderLayer);
            }

            string resolutionSource;
            // identitySource records which lookup produced the entity. Each later step overwrites
            // it, but only runs while entity is still null, so on success it names the step that
            // found the entity.
            EntityAlive entity = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out resolutionSource) as EntityAlive;
            string identitySource = "item-action";
            // The fallbacks run in a fixed order: collision forwarding from the hit transform,
            // then a parent search from the collider, then a parent search from the transform.
            if (entity == null && hitInfo.transform != null)
            {
                entity = CollisionCallForward.FindEntity(hitInfo.transform) as EntityAlive;
                identitySource = "collision-forward";
            }
            if (entity == null && collider != null)
            {
                entity = collider.GetComponentInParent<EntityAlive>();
                identitySource = "collider-parent";
            }
            if (entity == null && hitInfo.transform != null)
            {
                entity = hitInfo.transform.GetComponentInParent<EntityAlive>();
                identitySource = "transform-parent";
            }
            if (entity != null)
            {
                // Any found entity is CanonicalEntity when the tag begins with "E_" (ordinal,
                // case-sensitive) and EntityProxy otherwise. The same entity reached through a
                // differently tagged collider is therefore a proxy.
                return new DTIOCombatRayHitIdentity(
                    tag.StartsWith("E_", StringComparison.Ordinal)
                        ? DTIOCombatRayHitKind.CanonicalEntity
                        : DTIOCombatRayHitKind.EntityProxy,
                    entity,
                    identitySource,
                    tag,
                    colliderName,
                    colliderLayer);
            }

            // With no entity, a non-air block in the hit data still counts as structural, under
            // the source "voxel-block".
            BlockValue blockValue = hitInfo.hit.blockValue;
            if (blockValue.Block != null && !blockValue.isair)
            {
                return new DTIOCombatRayHitIdentity(
                    DTIOCombatRayHitKind.StructuralBlock,
                    null,
                    "voxel-block",
                    tag,
                    colliderName,
                    colliderLayer);
            }

            // Anything that is neither an entity nor a non-air block is reported as an unresolved
            // physics collider.
            return new DTIOCombatRayHitIdentity(
                DTIOCombatRayHitKind.UnknownCollider,
                null,
                "unresolved-physics",
                tag,
                colliderName,
                colliderLayer);
        }
    }
}
