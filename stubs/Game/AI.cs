// Stand-in for 7 Days to Die: the entity AI task system (EAIManager, EAITaskList, EAIBase) and the drone's item tasks.
using System;
using System.Collections.Generic;
using UnityEngine;

// An entity's AI: its task list and its target task list, run once a tick.
public partial class EAIManager
{
    public readonly EntityAlive entity;
    public readonly EAITaskList tasks = new EAITaskList();
    public readonly EAITaskList targetTasks = new EAITaskList();

    public EAIManager(EntityAlive _entity)
    {
        entity = _entity;
    }

    // The AI task class for a name from an entity class ("DroneItemModHealWeapon" is EAIDroneItemModHealWeapon); null when there is none.
    private static Type GetType(string _className)
    {
        return typeof(EAIManager).Assembly.GetType("EAI" + _className, false);
    }

    // Makes the named tasks, in priority order; names without a task class are left out.
    internal void AddTasks(IList<string> _classNames)
    {
        for (int i = 0; i < _classNames.Count; i++)
        {
            Type type = GetType(_classNames[i]);
            if (type == null || !typeof(EAIBase).IsAssignableFrom(type))
            {
                continue;
            }
            var task = (EAIBase)Activator.CreateInstance(type);
            task.Init(entity);
            tasks.AddTask(i + 1, task);
        }
    }

    public void Update()
    {
        targetTasks.Update();
        tasks.Update();
    }
}

// One task of a list, with its priority (lower runs first).
public partial class EAITaskEntry
{
    public int priority;
    public EAIBase action;
    internal bool isExecuting;

    public EAITaskEntry(int _priority, EAIBase _action)
    {
        priority = _priority;
        action = _action;
    }
}

// Runs the tasks: one that runs keeps running while it continues; an idle one starts when it can.
public partial class EAITaskList
{
    private readonly List<EAITaskEntry> taskEntries = new List<EAITaskEntry>();
    private readonly List<EAITaskEntry> executingTasks = new List<EAITaskEntry>();

    internal void AddTask(int _priority, EAIBase _task)
    {
        taskEntries.Add(new EAITaskEntry(_priority, _task));
        taskEntries.Sort((a, b) => a.priority.CompareTo(b.priority));
    }

    public List<EAITaskEntry> GetExecutingTasks()
    {
        return executingTasks;
    }

    public void Update()
    {
        foreach (EAITaskEntry entry in taskEntries)
        {
            if (entry.isExecuting)
            {
                if (entry.action.Continue())
                {
                    entry.action.Update();
                    continue;
                }
                entry.isExecuting = false;
                executingTasks.Remove(entry);
                entry.action.Reset();
            }
            else if (entry.action.CanExecute())
            {
                entry.isExecuting = true;
                executingTasks.Add(entry);
                entry.action.Start();
            }
        }
    }
}

public abstract partial class EAIBase
{
    public EntityAlive theEntity;

    public virtual void Init(EntityAlive _theEntity)
    {
        theEntity = _theEntity;
    }

    public virtual bool CanExecute()
    {
        return theEntity != null && !theEntity.IsDead();
    }

    public virtual bool Continue()
    {
        return CanExecute();
    }

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public virtual void Reset()
    {
    }
}

// A drone task that uses one of the drone's installed item mods on its attack target: move into range, wait the enter time, fire, wait the exit time.
public partial class EAIDroneItemTask : EAIBase
{
    public EntityDrone drone;
    public string ItemKey = string.Empty;
    public float attackEnterTime = 0.5f;
    public float attackEnterTimer;
    public float attackExitTimer;
    public float actionTimer;
    public bool weaponDischarged;
    public readonly List<Vector3> currentPath = new List<Vector3>();

    // Mods that drones use as weapons carry this tag.
    private static readonly FastTags<TagGroup.Global> WeaponModTags = FastTags<TagGroup.Global>.Parse("droneWeapon");

    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        drone = _theEntity as EntityDrone;
        attackEnterTimer = attackEnterTime;
    }

    // The item key is the installed weapon mod that this task uses; the task that derives from this one picks the target.
    public override bool CanExecute()
    {
        if (drone == null || drone.IsDead() || !drone.CanAttack || drone.OriginalItemValue == null)
        {
            return false;
        }
        foreach (ItemValue mod in drone.OriginalItemValue.Modifications)
        {
            if (mod != null && mod.ItemClass != null && mod.ItemClass.HasAnyTags(WeaponModTags))
            {
                ItemKey = mod.ItemClass.GetItemName();
                return true;
            }
        }
        return false;
    }

    public override bool Continue()
    {
        EntityAlive target = drone.GetAttackTarget();
        DroneWeapons.Weapon weapon = drone.GetInstalledWeapon(ItemKey);
        if (target == null || target.IsDead() || weapon == null)
        {
            return false;
        }
        if (attackEnterTimer > 0f)
        {
            return true;
        }
        if (!weaponDischarged)
        {
            Vector3 forward = drone.transform != null ? drone.transform.forward : new Vector3(0f, 0f, 1f);
            if (DoMoveIntoAtkPos(target, weapon.Range, forward, 0.1f, false, 0f) && weapon.canFire())
            {
                drone.SetActiveWeapon(weapon);
                weapon.Fire(target);
                weaponDischarged = true;
                actionTimer = weapon.actionTime;
                ClearPath();
            }
            return true;
        }
        if (actionTimer > 0f)
        {
            actionTimer -= Time.deltaTime;
            return true;
        }
        attackExitTimer += Time.deltaTime;
        return false;
    }

    public override void Start()
    {
        OnAttackEnter();
    }

    // While the task runs, the enter time counts down: the weapon fires once it has run out.
    public override void Update()
    {
        if (attackEnterTimer > 0f)
        {
            attackEnterTimer -= Time.deltaTime;
        }
    }

    public virtual void OnAttackEnter()
    {
        attackEnterTimer = attackEnterTime;
        actionTimer = 0f;
        weaponDischarged = false;
    }

    public virtual void OnAttackExit()
    {
        attackEnterTimer = attackEnterTime;
        actionTimer = 0f;
        attackExitTimer = 0f;
        weaponDischarged = false;
        currentPath.Clear();
        drone?.SetActiveWeapon(null);
    }

    public override void Reset()
    {
        OnAttackExit();
    }

    public void ClearPath()
    {
        currentPath.Clear();
        drone?.clearCurrentPath();
    }

    // Moves the drone toward a point at the given range from the target, along the approach direction; true once it is there (within the tolerance).
    public bool DoMoveIntoAtkPos(EntityAlive _target, float _range, Vector3 _forward, float _tolerance, bool _keepHeight, float _heightOffset)
    {
        Vector3 toDrone = drone.position - _target.position;
        Vector3 away = toDrone.sqrMagnitude > 1e-6f ? toDrone.normalized : -_forward.normalized;
        float standOff = Mathf.Max(0f, _range * 0.8f);
        Vector3 goal = _target.position + away * standOff;
        goal.y = _keepHeight ? drone.position.y : _target.position.y + _heightOffset + _target.height * 0.7f;
        Vector3 delta = goal - drone.position;
        if (toDrone.magnitude <= _range && delta.magnitude <= Mathf.Max(_tolerance, standOff * 0.25f))
        {
            drone.RotateTo(_target.position - drone.position);
            return true;
        }
        currentPath.Clear();
        currentPath.Add(goal);
        float step = Math.Min(delta.magnitude, drone.currentSpeedFlying * Time.deltaTime);
        drone.SetPosition(drone.position + delta.normalized * step, false);
        drone.RotateTo(_target.position - drone.position);
        return toDrone.magnitude <= _range && delta.magnitude - step <= _tolerance;
    }
}

// Heals the drone's owner and allies with the drone's heal beam.
public partial class EAIDroneItemModHealWeapon : EAIDroneItemTask
{
    public float healTargetRange = 15f;

    private EntityAlive healTarget;

    public override bool CanExecute()
    {
        if (drone == null || drone.IsDead() || drone.healWeapon == null || drone.isShutdownPending)
        {
            return false;
        }
        ItemKey = drone.healWeapon.ItemName;
        healTarget = drone.GetNearestHealTargetInRange(healTargetRange);
        return healTarget != null;
    }

    public override bool Continue()
    {
        DroneWeapons.HealBeamWeapon weapon = drone.healWeapon;
        if (weapon == null || healTarget == null || healTarget.IsDead())
        {
            return false;
        }
        if (!weaponDischarged)
        {
            Vector3 forward = drone.transform != null ? drone.transform.forward : new Vector3(0f, 0f, 1f);
            if (DoMoveIntoAtkPos(healTarget, weapon.Range, forward, 0.1f, false, 0f) && weapon.canFire())
            {
                drone.healTargetServer(healTarget, true);
                weaponDischarged = true;
                actionTimer = weapon.actionTime;
                ClearPath();
            }
            return true;
        }
        if (actionTimer > 0f)
        {
            actionTimer -= Time.deltaTime;
            return true;
        }
        return false;
    }

    public override void OnAttackExit()
    {
        base.OnAttackExit();
        healTarget = null;
        if (drone != null && drone.GetState() == EntityDrone.State.Heal)
        {
            drone.SetState(EntityDrone.State.Follow, true);
        }
    }
}
