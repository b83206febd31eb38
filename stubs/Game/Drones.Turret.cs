// Stand-in for 7 Days to Die: the deployable turret entity (EntityTurret): its item, owner, power, ammo, target, and its activation menu.
using System;
using UnityEngine;

public partial class EntityTurret : EntityAlive
{
    public ItemValue OriginalItemValue = new ItemValue();
    public int AmmoCount;
    public bool IsOn = true;
    public bool PickedUpWaitingToDelete;
    public int TargetEntityId = -1;

    // How far the turret sees targets.
    private float MaxDistance = 16f;

    public EntityTurret()
    {
        // The turret's model, which its effects and the player's UI find it by.
        if (gameObject == null)
        {
            new GameObject("EntityTurret").Attach(this);
        }
    }

    public EntityAlive Owner => world != null ? world.GetEntity(belongsPlayerId) as EntityAlive : null;

    // A turret that is on and has ammo aims at the nearest living enemy in range.
    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        TargetEntityId = -1;
        if (!IsOn || AmmoCount <= 0 || world == null || PickedUpWaitingToDelete)
        {
            return;
        }
        var found = new System.Collections.Generic.List<Entity>();
        world.GetEntitiesAround(EntityFlags.Zombie | EntityFlags.Animal | EntityFlags.Bandit, position, MaxDistance, found);
        float best = float.MaxValue;
        foreach (Entity e in found)
        {
            if (e is EntityAlive alive && !alive.IsDead() && GetDistanceSq(alive) < best)
            {
                best = GetDistanceSq(alive);
                TargetEntityId = alive.entityId;
            }
        }
    }

    public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        _addCallback(new EntityActivationCommand("turn_power", IsOn ? "electric_switch" : "electric_switch_off", "lblTurnOff", null));
        _addCallback(new EntityActivationCommand("take", "hand", "lblPickUp", null));
    }

    // Switches the turret on or off, or gives it (with its ammo) back to the player.
    public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        if (_command.commandId == "turn_power")
        {
            IsOn = !IsOn;
            bPlayerStatsChanged = true;
            return;
        }
        if (_command.commandId == "take" && _playerFocusing != null && !PickedUpWaitingToDelete)
        {
            ItemValue item = OriginalItemValue.Clone();
            item.SetMetadata("ammo", AmmoCount);
            if (!_playerFocusing.bag.AddItem(new ItemStack(item, 1)))
            {
                GameManager.Instance.ItemDropServer(new ItemStack(item, 1), position, Vector3.zero, _playerFocusing.entityId);
            }
            PickedUpWaitingToDelete = true;
            _playerFocusing.RemoveOwnedEntity(entityId);
            world?.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
        }
    }
}
