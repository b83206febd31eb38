// Stand-in for 7 Days to Die: the drone weapons (DroneWeapons namespace): the weapon base, the heal beam, and the particle effect package they send.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneWeapons
{
    // A weapon a drone carries, set up from the mod item installed in the drone.
    public partial class Weapon
    {
        public EntityAlive entity;
        public DynamicProperties entityProperties = new DynamicProperties();
        public ItemValue modItem;
        public Transform WeaponJoint;
        public EntityAlive target;
        public float range = 10f;
        public float cooldown = 1f;
        public float actionTime;

        // Time.time of the last shot; the weapon can fire again once its cooldown has passed.
        private float lastFireTime = float.MinValue;

        public Weapon(EntityAlive _entity)
        {
            entity = _entity;
        }

        public float Range => range;

        public float Cooldown => cooldown;

        // The shot and its cooldown together.
        public float TimeLength => actionTime + cooldown;

        // What is left of the cooldown.
        public float TimeRemaning => Math.Max(0f, lastFireTime + cooldown - Time.time);

        public string ItemName => modItem != null && modItem.ItemClass != null ? modItem.ItemClass.GetItemName() : string.Empty;

        public virtual void Init()
        {
            WeaponJoint = entity != null ? entity.transform : null;
        }

        // Reads the weapon's range, cooldown and action time from the mod item's properties.
        public virtual void SetModProps(ItemValue _modItem)
        {
            modItem = _modItem;
            DynamicProperties props = _modItem?.ItemClass?.Properties;
            if (props == null)
            {
                return;
            }
            if (props.Values.TryGetValue("MaxDistance", out string maxDistance))
            {
                range = StringParsers.ParseFloat(maxDistance);
            }
            if (props.Values.TryGetValue("CooldownTime", out string cooldownTime))
            {
                cooldown = StringParsers.ParseFloat(cooldownTime);
            }
            if (props.Values.TryGetValue("ActionTime", out string actionTimeValue))
            {
                actionTime = StringParsers.ParseFloat(actionTimeValue);
            }
        }

        public virtual void Equip(ItemValue _modItem)
        {
            Init();
            SetModProps(_modItem);
        }

        public virtual void Unequip()
        {
            modItem = null;
            target = null;
        }

        public virtual void Update()
        {
            if (target != null && target.IsDead())
            {
                target = null;
            }
        }

        public virtual bool canFire()
        {
            return Time.time >= lastFireTime + cooldown;
        }

        public void RefreshCooldown()
        {
            lastFireTime = Time.time;
        }

        public virtual void Fire(EntityAlive _target)
        {
            target = _target;
            RefreshCooldown();
            InvokeFireComplete();
        }

        public virtual void OnFireComplete()
        {
            target = null;
        }

        public void InvokeFireComplete()
        {
            OnFireComplete();
        }

        // Spawns the effect here and tells the other side to show the drone's beam too.
        public Transform SpawnDroneParticleEffect(ParticleEffect _pe, int _entityId, NetPackageDroneParticleEffect.cActionType _actionType)
        {
            ConnectionManager cm = ConnectionManager.Instance;
            if (cm != null)
            {
                NetPackageDroneParticleEffect package = NetPackageManager.GetPackage<NetPackageDroneParticleEffect>().Setup(_entityId, _actionType);
                if (cm.IsServer)
                {
                    cm.SendPackage(package, false, -1, _entityId);
                }
                else
                {
                    cm.SendToServer(package);
                }
            }
            if (GameManager.IsDedicatedServer || entity == null)
            {
                return null;
            }
            GameManager.Instance.SpawnParticleEffectClient(_pe, _entityId);
            return ShowBeam(entity, _actionType);
        }

        // The beam object under the entity, made on Play and removed on Stop.
        internal static Transform ShowBeam(Entity _entity, NetPackageDroneParticleEffect.cActionType _actionType)
        {
            Transform beam = _entity.transform.FindInChilds("DroneParticleEffect");
            if (_actionType == NetPackageDroneParticleEffect.cActionType.Stop)
            {
                if (beam != null)
                {
                    beam.SetParent(null, false);
                }
                return null;
            }
            if (beam == null)
            {
                var go = new GameObject("DroneParticleEffect");
                go.AddComponent<DroneBeamParticle>();
                beam = go.transform;
                beam.SetParent(_entity.transform, false);
            }
            return beam;
        }
    }

    // Heals the drone's owner and allies with the healing items in the drone's bag.
    public partial class HealBeamWeapon : Weapon
    {
        public enum HealItemType
        {
            MedkitFirstAidBandage,
            MedkitFirstAidKit,
            MedkitRegeneration
        }

        // Health missing beyond this counts as a wound the beam treats.
        public float HealDamageThreshold = 20f;

        // The healing amount per item, from best to weakest.
        private static readonly (HealItemType type, string itemName, int health)[] healItems =
        {
            (HealItemType.MedkitFirstAidKit, "medicalFirstAidKit", 70),
            (HealItemType.MedkitFirstAidBandage, "medicalFirstAidBandage", 35),
            (HealItemType.MedkitRegeneration, "medicalRegeneration", 20),
        };

        public HealBeamWeapon(EntityAlive _entity) : base(_entity)
        {
        }

        public override void Equip(ItemValue _modItem)
        {
            base.Equip(_modItem);
        }

        private Bag droneBag => entity != null ? entity.bag : null;

        private static ItemValue itemFor(HealItemType _type)
        {
            foreach (var h in healItems)
            {
                if (h.type == _type)
                {
                    return ItemClass.GetItem(h.itemName);
                }
            }
            return ItemValue.None;
        }

        public bool hasItem(HealItemType _type)
        {
            ItemValue item = itemFor(_type);
            return droneBag != null && !item.IsEmpty() && droneBag.GetItemCount(item) > 0;
        }

        public bool hasHealingItem()
        {
            return hasSupportedHealingItem();
        }

        private bool hasSupportedHealingItem()
        {
            foreach (var h in healItems)
            {
                if (hasItem(h.type))
                {
                    return true;
                }
            }
            return false;
        }

        public bool targetNeedsHealing(EntityAlive _target)
        {
            return _target != null && !_target.IsDead() && _target.Health < _target.GetMaxHealth();
        }

        private bool isTargetInNeedOfMedical(EntityAlive _target)
        {
            return targetNeedsHealing(_target) && _target.Health < _target.GetMaxHealth() - HealDamageThreshold;
        }

        private bool targetCanBeHealed(EntityAlive _target)
        {
            return targetNeedsHealing(_target) && hasSupportedHealingItem();
        }

        // Uses the best healing item in the drone's bag on the target.
        public override void Fire(EntityAlive _target)
        {
            target = _target;
            if (!targetCanBeHealed(_target))
            {
                return;
            }
            foreach (var h in healItems)
            {
                if (hasItem(h.type))
                {
                    droneBag.DecItem(itemFor(h.type), 1);
                    _target.Health = Math.Min(_target.GetMaxHealth(), _target.Health + h.health);
                    break;
                }
            }
            RefreshCooldown();
            InvokeFireComplete();
        }

        // The drone calls out as it starts to heal; the world hears the sound at the drone.
        public void PlayBark()
        {
            if (entity != null && entity.world != null)
            {
                entity.world.aiDirector.OnSoundPlayedAtPosition(entity.entityId, entity.position, "drone_heal_bark", 1f);
            }
        }
    }

    // Tells the other side to play or stop a drone's beam effect.
    public partial class NetPackageDroneParticleEffect : NetPackage
    {
        public enum cActionType
        {
            Play,
            Stop
        }

        public int entityId;
        public cActionType actionType;

        public NetPackageDroneParticleEffect Setup(int _entityId, cActionType _actionType)
        {
            entityId = _entityId;
            actionType = _actionType;
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            entityId = _reader.ReadInt32();
            actionType = (cActionType)_reader.ReadByte();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(entityId);
            _writer.Write((byte)actionType);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            Entity entity = _world != null ? _world.GetEntity(entityId) : null;
            if (entity != null && !GameManager.IsDedicatedServer)
            {
                Weapon.ShowBeam(entity, actionType);
            }
        }

        public override int GetLength()
        {
            return 7;
        }
    }
}

// Sits on a spawned heal beam and keeps it shown for the heal's length.
public partial class DroneBeamParticle : MonoBehaviour
{
    public float displayTime;

    public void SetDisplayTime(float _time)
    {
        displayTime = _time;
    }
}
