// Stand-in for 7 Days to Die: a fired projectile flies each frame and explodes where it hits (or when its life runs out); the explosion hurts the living entities within its radius.
using System.Globalization;
using UnityEngine;

public partial class ProjectileMoveScript : MonoBehaviour
{
    // How long a projectile flies before it goes off by itself.
    private const float MaxFlightSeconds = 10f;

    private float flightTime;

    // One frame of flight: the segment flown this frame is cast against blocks and colliders; a hit explodes there.
    private void Update()
    {
        if (!bFired)
        {
            return;
        }
        World world = GameManager.Instance.World;
        Vector3 from = transform.position + Origin.position;
        Vector3 step = velocity * Time.deltaTime;
        flightTime += Time.deltaTime;
        if (world != null && step.sqrMagnitude > 0f && Voxel.Raycast(world, new Ray(from, step.normalized), step.magnitude, -538751005, 8, 0f))
        {
            Explode(world, Voxel.voxelRayHitInfo.hit.pos);
            return;
        }
        transform.position += step;
        if (flightTime >= MaxFlightSeconds)
        {
            Explode(world, transform.position + Origin.position);
        }
    }

    // The projectile's Explosion.RadiusEntities and Explosion.EntityDamage: every living entity within the radius takes the damage, dealt by the one who fired it with the launcher item.
    private void Explode(World _world, Vector3 _center)
    {
        bFired = false;
        DynamicProperties props = itemActionProjectile != null ? itemActionProjectile.Properties : new DynamicProperties();
        float radius = float.TryParse(props.GetString("Explosion.RadiusEntities"), NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : 0f;
        int damage = int.TryParse(props.GetString("Explosion.EntityDamage"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) ? d : 0;
        // Only living entities take damage here; blocks are left whole, unlike the game, whose
        // explosions also damage blocks.
        if (_world != null && radius > 0f && damage > 0)
        {
            foreach (Entity entity in new System.Collections.Generic.List<Entity>(_world.Entities.list))
            {
                if (entity is EntityAlive alive && !alive.IsDead() && (alive.getChestPosition() - _center).sqrMagnitude <= radius * radius)
                {
                    alive.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Heat, ProjectileOwnerID, itemValueLauncher), damage, false);
                }
            }
        }
        Destroy(gameObject);
    }
}
