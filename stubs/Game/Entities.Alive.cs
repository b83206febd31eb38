// Stand-in for 7 Days to Die: living entities (health, stats, buffs and cvars, targets, sleepers, look and body points, damage) and enemies.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityAlive
{
    public readonly EntityStats Stats = new EntityStats();
    public readonly EntityBuffs Buffs;
    public Progression Progression;
    public Inventory inventory;
    public MinEventParams MinEventContext = new MinEventParams();
    public EModelBase emodel = new EModelBase();
    public EntityMoveHelper moveHelper = new EntityMoveHelper();
    public BiomeDefinition biomeStandingOn;
    public string EntityName = string.Empty;
    public FastTags<TagGroup.Global> CurrentMovementTag;
    public FastTags<TagGroup.Global> CurrentStanceTag;
    public bool bPlayerStatsChanged;
    public bool IsSleeper;
    public bool IsSleeping;
    public bool sleepingOrWakingUp;
    public bool IsBreakingBlocks;
    public bool IsBreakingDoors;
    public Entity AttachedToEntity;

    private EntityAlive attackTarget;
    private int attackTargetTime;
    private EntityAlive revengeTarget;
    private Vector3 investigatePosition;
    private int alertTicks;
    private readonly GamePath.PathNavigate navigator = new GamePath.PathNavigate();

    public EntityAlive()
    {
        Buffs = new EntityBuffs(this);
        inventory = new Inventory(this, 10);
    }

    // Each tick the entity's timed buffs run down and its held item updates.
    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        Buffs.Update(Time.deltaTime);
        UpdateHoldingItem();
    }

    public int Health
    {
        get => (int)Stats.Health.Value;
        set => Stats.Health.Value = value;
    }

    public int GetMaxHealth()
    {
        return (int)Stats.Health.ModifiedMax;
    }

    public override bool IsDead()
    {
        return Health <= 0;
    }

    public bool IsAlive()
    {
        return !IsDead();
    }

    // Damage lowers health by the strength given; the return is the damage dealt.
    public int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        if (IsDead() || _strength <= 0)
        {
            return 0;
        }
        int dealt = Math.Min(_strength, Health);
        Health -= dealt;
        Entity attacker = world != null && _damageSource != null ? world.GetEntity(_damageSource.getEntityId()) : null;
        if (attacker is EntityAlive alive && alive != this)
        {
            SetRevengeTarget(alive);
        }
        ConditionalTriggerSleeperWakeUp();
        return dealt;
    }

    public float GetCVar(string _name)
    {
        return Buffs.GetCustomVar(_name);
    }

    public void SetCVar(string _name, float _value)
    {
        Buffs.SetCustomVar(_name, _value);
    }

    public EntityAlive GetAttackTarget()
    {
        return attackTarget;
    }

    public void SetAttackTarget(EntityAlive _attackTarget, int _attackTargetTime)
    {
        attackTarget = _attackTarget;
        attackTargetTime = _attackTargetTime;
    }

    public void SetAttackTargetClient(EntityAlive _attackTarget)
    {
        attackTarget = _attackTarget;
    }

    public EntityAlive GetRevengeTarget()
    {
        return revengeTarget;
    }

    public void SetRevengeTarget(EntityAlive _other)
    {
        revengeTarget = _other;
    }

    public void ClearInvestigatePosition()
    {
        investigatePosition = Vector3.zero;
    }

    public void SetAlertTicks(int _ticks)
    {
        alertTicks = _ticks;
    }

    // A sleeping sleeper wakes up.
    public void ConditionalTriggerSleeperWakeUp()
    {
        if (IsSleeping)
        {
            IsSleeping = false;
            sleepingOrWakingUp = false;
        }
    }

    public void Detach()
    {
        AttachedToEntity = null;
    }

    public float GetDistance(Entity _other)
    {
        return (_other.position - position).magnitude;
    }

    public float GetHeight()
    {
        return height;
    }

    // The eyes sit at nine tenths of the body's height.
    public float GetEyeHeight()
    {
        return height * 0.9f;
    }

    public Vector3 getHeadPosition()
    {
        return position + new Vector3(0f, GetEyeHeight(), 0f);
    }

    // Where the entity looks: yaw from rotation.y, pitch from rotation.x (positive looks down).
    public Vector3 GetLookVector()
    {
        float yaw = rotation.y * Mathf.Deg2Rad;
        float pitch = rotation.x * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), -Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
    }

    // Where the body faces on the ground plane.
    public Vector3 GetForwardVector()
    {
        float yaw = rotation.y * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
    }

    public Ray GetLookRay()
    {
        return new Ray(getHeadPosition(), GetLookVector());
    }

    public GamePath.PathNavigate getNavigator()
    {
        return navigator;
    }
}

// An entity's stats; health is the one read here.
public partial class EntityStats
{
    public readonly Stat Health = new Stat(100f);
}

public partial class Stat
{
    public float Value;
    public float Max;

    public Stat(float _max)
    {
        Max = _max;
        Value = _max;
    }

    public float ModifiedMax => Max;
}

public partial class EntityEnemy : EntityAlive
{
    public EntityEnemy()
    {
        entityFlags = EntityFlags.Zombie;
    }
}

// The body model; a ragdoll only records the last push it got.
public partial class EModelBase
{
    public RagdollMode lastRagdollMode;
    public float ragdollTime;
    public Vector3 ragdollForce;

    public void DoRagdoll(RagdollMode _mode, float _time, EnumBodyPartHit _bodyPart, Vector3 _forceVec, Vector3 _forceWorldPos, bool _isRemote)
    {
        lastRagdollMode = _mode;
        ragdollTime = _time;
        ragdollForce = _forceVec;
    }

    public enum RagdollMode
    {
        Default,
        Shot,
    }
}

public enum EnumBodyPartHit
{
    None,
    Torso,
}

// A hazard area (fire, electric fence) that hurts what enters it while active.
public partial class HazardDamageController : MonoBehaviour
{
    public bool IsActive;
}

// Moves an entity towards its target position and records when it is blocked.
public partial class EntityMoveHelper
{
    public bool IsActive;
    public float BlockedTime;
    public int BlockedFlags;
}
