// Stand-in for 7 Days to Die: item actions (attack, ranged, launcher, repair, use-other, spawn-turret, open-bundle, gain-skill) and their per-holder data.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract partial class ItemAction
{
    public ItemClass item;
    public int ActionIndex;
    public DynamicProperties Properties = new DynamicProperties();
    public string soundStart;

    public virtual ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new ItemActionData(_invData, _indexInEntityOfAction);
    }

    public virtual void ReadFrom(DynamicProperties _props)
    {
        Properties = _props ?? new DynamicProperties();
        _props?.Values.TryGetValue("Sound_start", out soundStart);
    }

    public virtual bool CanExecute(ItemActionData _actionData)
    {
        return _actionData != null && _actionData.invData != null;
    }

    public virtual void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
    }

    public virtual void OnHoldingUpdate(ItemActionData _actionData)
    {
    }

}

// An item as one holder holds it, with the data of each of its actions.
public partial class ItemInventoryData
{
    public ItemClass item;
    public ItemStack itemStack;
    public GameManager gameManager;
    public EntityAlive holdingEntity;
    public int slotIdx;
    public List<ItemActionData> actionData = new List<ItemActionData>();

    public ItemInventoryData(ItemClass _item, ItemStack _itemStack, GameManager _gameManager, EntityAlive _holdingEntity, int _slotIdx)
    {
        item = _item;
        itemStack = _itemStack;
        gameManager = _gameManager;
        holdingEntity = _holdingEntity;
        slotIdx = _slotIdx;
        if (_item?.Actions != null)
        {
            for (int i = 0; i < _item.Actions.Length; i++)
            {
                actionData.Add(_item.Actions[i]?.CreateModifierData(this, i));
            }
        }
    }

    public ItemValue itemValue
    {
        get => itemStack.itemValue;
        set => itemStack.itemValue = value;
    }
}

// What one holder keeps for one of its item's actions.
public partial class ItemActionData
{
    public ItemInventoryData invData;
    public int indexInEntityOfAction;
    public float lastUseTime;
    public FastTags<TagGroup.Global> ActionTags;
    public MinEventParams EventParms = new MinEventParams();

    public ItemActionData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        invData = _invData;
        indexInEntityOfAction = _indexInEntityOfAction;
    }
}

public partial class ItemActionAttack : ItemAction
{
    public static readonly FastTags<TagGroup.Global> RangedTag = FastTags<TagGroup.Global>.Parse("ranged");

    public enum EnumAttackMode
    {
        RealNoHarvesting,
        RealAndHarvesting,
        RealNoHarm,
        Simulate,
        RealNoHarvestingOrEffects
    }

    // What kind of weapon made a hit.
    public partial class AttackHitInfo
    {
        public FastTags<TagGroup.Global> WeaponTypeTag;
    }

    public string[] MagazineItemNames;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        string names = Properties.GetString("Magazine_items");
        MagazineItemNames = names.Length == 0 ? new string[0] : Array.ConvertAll(names.Split(','), n => n.Trim());
    }

    // The ammo radial: one entry per magazine item, the held item's selected ammo preselected.
    public virtual void SetupRadial(XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
    {
        _xuiRadialWindow.ResetRadialEntries();
        ItemValue held = _epl.inventory.holdingItemItemValue;
        for (int i = 0; i < MagazineItemNames.Length; i++)
        {
            ItemClass ammo = ItemClass.GetItemClass(MagazineItemNames[i]);
            if (ammo != null)
            {
                _xuiRadialWindow.CreateRadialEntry(i, ammo.GetIconName(), "ItemIconAtlas", string.Empty, ammo.GetLocalizedItemName(), i == held.SelectedAmmoTypeIndex);
            }
        }
        _xuiRadialWindow.SetCommonData(-1, handleRadialCommand, null, held.SelectedAmmoTypeIndex, false, null);
    }

    // Choosing an entry selects that ammo for the held item.
    private void handleRadialCommand(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
    {
        EntityPlayerLocal player = GameManager.Instance.World?.GetPrimaryPlayer();
        if (player == null || _commandIndex < 0 || _commandIndex >= MagazineItemNames.Length)
        {
            return;
        }
        player.inventory.holdingItemItemValue.SelectedAmmoTypeIndex = (byte)_commandIndex;
        player.inventory.ForceHoldingItemUpdate();
    }

    public static Entity GetEntityFromHit(WorldRayHitInfo _hitInfo)
    {
        return _hitInfo != null && _hitInfo.bHitValid ? FindHitEntityNoTagCheck(_hitInfo, out string _) : null;
    }

    // The block the ray hit, or the parent of the multi-block cell it hit.
    public static BlockValue GetBlockHit(World _world, WorldRayHitInfo _hitInfo)
    {
        BlockValue bv = _world.GetBlock(_hitInfo.hit.blockPos);
        return bv.ischild ? _world.GetBlock(_hitInfo.hit.blockPos + bv.parent) : bv;
    }

    // Deals a hit: an entity hit takes the entity damage, a block hit takes the block damage. Simulate and RealNoHarm only look.
    public static void Hit(WorldRayHitInfo hitInfo, int _attackerEntityId, EnumDamageTypes _damageType, float _blockDamage, float _entityDamage, float _staminaDamageMultiplier, float _weaponCondition, float _criticalHitChanceOLD, float _dismemberChance, string _attackingDeviceMadeOf, DamageMultiplier _damageMultiplier, List<string> _buffActions, AttackHitInfo _attackDetails, int _flags = 1, int _actionExp = 0, float _actionExpBonus = 0f, ItemActionAttack rangeCheckedAction = null, Dictionary<string, float> _toolBonuses = null, EnumAttackMode _attackMode = EnumAttackMode.RealNoHarvesting, Dictionary<string, string> _hitSoundOverrides = null, int ownedEntityId = -1, ItemValue damagingItemValue = null)
    {
        // Only the hit, attacker id, damage type, block and entity damage and attack mode are read
        // here. The damage multiplier, buff actions, tool bonuses, flags and experience are
        // ignored, and RealAndHarvesting deals the same damage as RealNoHarvesting. The game's Hit
        // uses the multiplier and harvests in that mode.
        if (hitInfo == null || !hitInfo.bHitValid || _attackMode == EnumAttackMode.Simulate || _attackMode == EnumAttackMode.RealNoHarm)
        {
            return;
        }
        World world = GameManager.Instance.World;
        if (GetEntityFromHit(hitInfo) is EntityAlive target)
        {
            target.DamageEntity(new DamageSource(EnumDamageSource.External, _damageType, _attackerEntityId), (int)_entityDamage, false);
            return;
        }
        if (GameUtils.IsBlockOrTerrain(hitInfo.tag))
        {
            Vector3i pos = hitInfo.hit.blockPos;
            BlockValue bv = world.GetBlock(pos);
            if (bv.ischild)
            {
                pos = pos + bv.parent;
                bv = world.GetBlock(pos);
            }
            if (!bv.isair)
            {
                bv.Block.DamageBlock(world, pos, bv, (int)_blockDamage);
            }
        }
    }
}

public partial class ItemActionAttackData : ItemActionData
{
    public WorldRayHitInfo hitInfo = new WorldRayHitInfo();
    public float strainPercent;
    public float lastAttackStrainPercent;

    public ItemActionAttackData(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
    {
    }
}

public partial class ItemActionRanged : ItemActionAttack
{
    public float reloadingTime;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        float.TryParse(Properties.GetString("Reload_time"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out reloadingTime);
    }

    public partial class ItemActionDataRanged : ItemActionAttackData
    {
        public ItemActionDataRanged(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }
}

public partial class ItemActionLauncher : ItemActionRanged
{
    public partial class ItemActionDataLauncher : ItemActionDataRanged
    {
        public Transform projectileJointT;
        public List<Transform> projectileTs = new List<Transform>();

        public ItemActionDataLauncher(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }
}

// The action of an ammo item that flies as a projectile.
public partial class ItemActionProjectile : ItemActionAttack
{
    public float Velocity = 50f;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        if (float.TryParse(Properties.GetString("Velocity"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
        {
            Velocity = v;
        }
    }
}

// Moves a fired projectile: it keeps what fired it and flies from the start along its direction.
public partial class ProjectileMoveScript : MonoBehaviour
{
    public ItemClass itemProjectile;
    public ItemValue itemValueProjectile;
    public ItemValue itemValueLauncher;
    public ItemActionProjectile itemActionProjectile;
    public ItemActionLauncher.ItemActionDataLauncher actionData;
    public int ProjectileOwnerID = -1;
    public Entity firingEntity;
    public Vector3 velocity;
    public bool bFired;

    public void Fire(Vector3 _idealStartPosition, Vector3 _flyDirection, Entity _firingEntity, int _hmOverride = 0, float _radius = 0f, bool _isBallistic = false)
    {
        // This stub keeps only the firer, the start and a velocity of direction times the action's
        // Velocity (50 without a projectile action), then marks it fired. The override, radius and
        // ballistic flag are ignored, and nothing moves the projectile afterwards, whereas the
        // game's script flies it each frame.
        firingEntity = _firingEntity;
        transform.position = _idealStartPosition;
        velocity = _flyDirection * (itemActionProjectile != null ? itemActionProjectile.Velocity : 50f);
        bFired = true;
    }
}

public partial class ItemActionRepair : ItemActionAttack
{
    public float repairAmount;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        float.TryParse(Properties.GetString("Repair_amount"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out repairAmount);
    }

    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new ItemActionAttackData(_invData, _indexInEntityOfAction);
    }

    // A press repairs the block the holder aims at by the repair amount.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (_bReleased || !(_actionData is ItemActionAttackData data) || (data.hitInfo = GetExecuteActionTarget(data)) == null || !data.hitInfo.bHitValid)
        {
            return;
        }
        World world = GameManager.Instance.World;
        BlockValue bv = GetBlockHit(world, data.hitInfo);
        if (bv.isair || bv.damage <= 0)
        {
            return;
        }
        Vector3i pos = data.hitInfo.hit.blockPos;
        BlockValue at = world.GetBlock(pos);
        if (at.ischild)
        {
            pos = pos + at.parent;
        }
        bv.Block.DamageBlock(world, pos, bv, -(int)repairAmount);
        data.lastUseTime = Time.time;
    }
}

// Using an item on another entity (feeding, healing); it needs a living target.
public partial class ItemActionUseOther : ItemAction
{
    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new FeedInventoryData(_invData, _indexInEntityOfAction);
    }

    public override bool CanExecute(ItemActionData _actionData)
    {
        return base.CanExecute(_actionData) && _actionData is FeedInventoryData data && data.TargetEntity != null && !data.TargetEntity.IsDead();
    }

    public partial class FeedInventoryData : ItemActionAttackData
    {
        public EntityAlive TargetEntity;

        public FeedInventoryData(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }
}

public partial class ItemActionSpawnTurret : ItemAction
{
    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new ItemActionDataSpawnTurret(_invData, _indexInEntityOfAction);
    }

    // Pressing starts placing at the cell in front of the holder (valid when the cell is air); releasing ends the placement
    // and places the item there: a drone only while the local player may deploy another.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!(_actionData is ItemActionDataSpawnTurret data) || data.invData?.holdingEntity == null)
        {
            return;
        }
        if (_bReleased)
        {
            bool place = data.Placing && data.ValidPosition;
            data.Placing = false;
            SpawnPlaced(data, place);
            return;
        }
        EntityAlive holder = data.invData.holdingEntity;
        float yaw = holder.rotation.y * Mathf.Deg2Rad;
        data.Position = holder.position + new Vector3(Mathf.Sin(yaw) * 2f, 0f, Mathf.Cos(yaw) * 2f);
        data.ValidPosition = GameManager.Instance.World.GetBlock(World.worldToBlockPos(data.Position)).isair;
        data.Placing = true;
        data.lastUseTime = Time.time;
    }

    public partial class ItemActionDataSpawnTurret : ItemActionData
    {
        public bool Placing;
        public bool ValidPosition;
        public Vector3 Position;

        public ItemActionDataSpawnTurret(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }
}

// Opening a bundle uses one of it and hands out the items of its Create_item list.
public partial class ItemActionOpenBundle : ItemAction
{
    public virtual bool ExecuteInstantAction(EntityAlive _ea, ItemStack _stack, bool _isHeldItem, XUiC_ItemStack _stackController)
    {
        if (_ea == null || _stack == null || _stack.IsEmpty())
        {
            return false;
        }
        string[] names = Properties.GetString("Create_item").Split(',');
        string[] counts = Properties.GetString("Create_item_count").Split(',');
        _stack.count--;
        for (int i = 0; i < names.Length; i++)
        {
            ItemValue value = ItemClass.GetItem(names[i].Trim());
            if (value.IsEmpty())
            {
                continue;
            }
            int count = i < counts.Length && int.TryParse(counts[i].Trim(), out int c) ? c : 1;
            var created = new ItemStack(value, count);
            if (!_ea.bag.AddItem(created))
            {
                return false;
            }
        }
        return true;
    }
}

public partial class ItemActionGainSkill : ItemAction
{
    public partial class MyInventoryData : ItemActionData
    {
        public bool bReadingStarted;

        public MyInventoryData(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }
}
