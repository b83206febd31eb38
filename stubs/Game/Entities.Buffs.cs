// Stand-in for 7 Days to Die: an entity's buffs and custom variables, and the damage source, types and multipliers of a hit.
using System;
using System.Collections.Generic;

public partial class EntityBuffs
{
    private static readonly Dictionary<string, BuffClass> buffClasses = new Dictionary<string, BuffClass>(StringComparer.OrdinalIgnoreCase);

    public readonly EntityAlive parent;
    public readonly List<BuffValue> ActiveBuffs = new List<BuffValue>();
    private readonly Dictionary<string, float> customVars = new Dictionary<string, float>();

    public EntityBuffs(EntityAlive _parent)
    {
        parent = _parent;
    }

    public bool HasBuff(string _name)
    {
        return ActiveBuffs.Exists(b => string.Equals(b.BuffClass.Name, _name, StringComparison.OrdinalIgnoreCase));
    }

    public BuffStatus AddBuff(string _name, int _instigatorId = -1, bool _netSync = true, bool _fromElectrical = false, float _buffDuration = -1f)
    {
        if (string.IsNullOrEmpty(_name))
        {
            return BuffStatus.FailedInvalidName;
        }
        if (HasBuff(_name))
        {
            return BuffStatus.Added;
        }
        // Without a given duration, the buff lasts as long as its class says.
        BuffClass bc = GetBuffClass(_name);
        ActiveBuffs.Add(new BuffValue(bc, _instigatorId, _buffDuration < 0f && bc.DurationMax > 0f ? bc.DurationMax : _buffDuration));
        return BuffStatus.Added;
    }

    public void RemoveBuff(string _name, bool _netSync = true)
    {
        ActiveBuffs.RemoveAll(b => string.Equals(b.BuffClass.Name, _name, StringComparison.OrdinalIgnoreCase));
    }

    // Timed buffs run down by the tick's time and end at zero; a buff without a duration stays until removed.
    internal void Update(float _deltaTime)
    {
        foreach (BuffValue b in ActiveBuffs)
        {
            if (b.DurationLeft > 0f && !b.Paused)
            {
                b.DurationLeft = Math.Max(0f, b.DurationLeft - _deltaTime);
            }
        }
        ActiveBuffs.RemoveAll(b => b.DurationLeft == 0f);
    }

    public float GetCustomVar(string _name, float _defaultValue = 0f)
    {
        return customVars.TryGetValue(_name, out float v) ? v : _defaultValue;
    }

    public void SetCustomVar(string _name, float _value, bool _netSync = true)
    {
        customVars[_name] = _value;
    }

    public enum BuffStatus
    {
        Added,
        FailedInvalidName,
    }
}

public partial class BuffClass
{
    public readonly string Name;

    public BuffClass(string _name)
    {
        Name = _name;
    }
}

// One active buff on an entity.
public partial class BuffValue
{
    public readonly BuffClass BuffClass;
    public readonly int InstigatorId;
    public float DurationLeft;
    public bool Paused;

    public BuffValue(BuffClass _buffClass, int _instigatorId, float _duration)
    {
        BuffClass = _buffClass;
        InstigatorId = _instigatorId;
        DurationLeft = _duration;
    }
}

public enum EnumDamageTypes
{
    None,
    Piercing,
    Electrical,
    Heat,
}

public enum EnumDamageSource
{
    Internal,
    External,
}

// Where a hit came from: its type, kind and the entity that dealt it.
public partial class DamageSource
{
    public readonly EnumDamageSource damageSource;
    public readonly EnumDamageTypes damageType;
    private readonly int ownerEntityId;

    // The weapon or ammo item that dealt the hit.
    public ItemValue AttackingItem;

    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType, int _ownerEntityId = -1, ItemValue _attackingItem = null)
    {
        damageSource = _damageSource;
        damageType = _damageType;
        ownerEntityId = _ownerEntityId;
        AttackingItem = _attackingItem;
    }

    public int getEntityId()
    {
        return ownerEntityId;
    }
}

// The damage multipliers a weapon's properties give per target group ("DamageBonus.<group>").
public partial class DamageMultiplier
{
    private readonly Dictionary<string, float> multipliers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

    public DamageMultiplier(DynamicProperties _properties)
    {
        if (_properties == null)
        {
            return;
        }
        foreach (KeyValuePair<string, string> kv in _properties.Values)
        {
            if (kv.Key.StartsWith("DamageBonus.", StringComparison.OrdinalIgnoreCase) && float.TryParse(kv.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f))
            {
                multipliers[kv.Key.Substring("DamageBonus.".Length)] = f;
            }
        }
    }
}
