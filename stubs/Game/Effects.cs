// Stand-in for 7 Days to Die: tag sets, passive effects and their values, triggered events with their actions and requirements, and finding the classes they name.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

public partial class TagGroup
{
    public partial class Global
    {
    }
}

// A set of tag names; names compare without case.
public partial struct FastTags<TTagGroup>
{
    private readonly string[] tags;

    private FastTags(string[] _tags)
    {
        tags = _tags;
    }

    public bool IsEmpty => tags == null || tags.Length == 0;

    // Comma-separated names, as the game's XML writes them.
    public static FastTags<TTagGroup> Parse(string _str)
    {
        var set = new List<string>();
        if (!string.IsNullOrEmpty(_str))
        {
            foreach (string part in _str.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0 && !set.Exists(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase)))
                {
                    set.Add(name);
                }
            }
        }
        return new FastTags<TTagGroup>(set.ToArray());
    }

    public bool Test_AnySet(FastTags<TTagGroup> _other)
    {
        if (IsEmpty || _other.IsEmpty)
        {
            return false;
        }
        foreach (string t in _other.tags)
        {
            if (Contains(t))
            {
                return true;
            }
        }
        return false;
    }

    public bool Test_AllSet(FastTags<TTagGroup> _other)
    {
        if (_other.IsEmpty)
        {
            return true;
        }
        foreach (string t in _other.tags)
        {
            if (!Contains(t))
            {
                return false;
            }
        }
        return true;
    }

    private bool Contains(string _name)
    {
        if (tags != null)
        {
            foreach (string t in tags)
            {
                if (string.Equals(t, _name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static FastTags<TTagGroup> operator |(FastTags<TTagGroup> _a, FastTags<TTagGroup> _b)
    {
        if (_a.IsEmpty)
        {
            return _b;
        }
        if (_b.IsEmpty)
        {
            return _a;
        }
        return Parse(string.Join(",", _a.tags) + "," + string.Join(",", _b.tags));
    }

    public override string ToString()
    {
        return tags == null ? string.Empty : string.Join(",", tags);
    }
}

/// <summary>
/// A short subset of the game's passive effect names, which has many more; a passive_effect naming
/// one not listed here fails to parse in ReadGroups and is dropped.
/// </summary>
public enum PassiveEffects
{
    None,
    BlockDamage,
    BlockPenetrationFactor,
    CraftTime,
    DegradationMax,
    EntityDamage,
    EntityPenetrationCount,
    LootRespawnDays,
    MagazineSize,
    MapEncumbrance,
    MaxRange,
    ReloadSpeedMultiplier,
    RepairItemTime,
    RoundRayCount,
    ModSlots
}

/// <summary>
/// Only three modifiers here, while the game also has others such as base_subtract and
/// perc_subtract; a passive_effect whose operation names one of those fails to parse in ReadGroups
/// and is dropped.
/// </summary>
public enum PassiveEffect_ValueModifierTypes
{
    base_set,
    base_add,
    perc_add
}

// One passive_effect line: a value change applied when the tags match.
public partial class PassiveEffect
{
    public PassiveEffects Type;
    public PassiveEffect_ValueModifierTypes Modifier;
    public float Value;
    public FastTags<TagGroup.Global> Tags;

    public void ModifyValue(FastTags<TagGroup.Global> _tags, ref float _baseValue, ref float _percValue)
    {
        if (!Tags.IsEmpty && !_tags.Test_AnySet(Tags))
        {
            return;
        }
        switch (Modifier)
        {
            case PassiveEffect_ValueModifierTypes.base_set:
                _baseValue = Value;
                break;
            case PassiveEffect_ValueModifierTypes.base_add:
                _baseValue += Value;
                break;
            case PassiveEffect_ValueModifierTypes.perc_add:
                _percValue += Value;
                break;
        }
    }
}

// The effects of an item, buff or perk: passive value changes and actions triggered by events.
public partial class MinEffectController
{
    public enum SourceParentType
    {
        ItemClass,
        ItemModifierClass,
        EntityClass,
        ProgressionClass,
        BuffClass,
        ChallengeClass
    }

    public readonly List<PassiveEffect> PassiveEffects = new List<PassiveEffect>();
    public readonly Dictionary<MinEventTypes, List<MinEventActionBase>> EffectTriggers = new Dictionary<MinEventTypes, List<MinEventActionBase>>();
    public SourceParentType ParentType;
    public object ParentPointer;

    // Reads the effect_group elements of an item, buff or perk element, and of the element it extends.
    public static MinEffectController ParseXml(XElement _element, XElement _elementToExtend = null, SourceParentType _type = SourceParentType.ItemClass, object _parentPointer = null)
    {
        var controller = new MinEffectController { ParentType = _type, ParentPointer = _parentPointer };
        controller.ReadGroups(_elementToExtend);
        controller.ReadGroups(_element);
        return controller;
    }

    private void ReadGroups(XElement _element)
    {
        if (_element == null)
        {
            return;
        }
        foreach (XElement group in _element.Elements("effect_group"))
        {
            foreach (XElement passive in group.Elements("passive_effect"))
            {
                if (Enum.TryParse((string)passive.Attribute("name"), true, out PassiveEffects type)
                    && Enum.TryParse((string)passive.Attribute("operation"), true, out PassiveEffect_ValueModifierTypes op)
                    && float.TryParse((string)passive.Attribute("value"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                {
                    PassiveEffects.Add(new PassiveEffect { Type = type, Modifier = op, Value = value, Tags = FastTags<TagGroup.Global>.Parse((string)passive.Attribute("tags")) });
                }
            }
            foreach (XElement triggered in group.Elements("triggered_effect"))
            {
                MinEventActionBase action = MinEventActionBase.ParseAction(triggered);
                if (action != null)
                {
                    if (!EffectTriggers.TryGetValue(action.EventType, out List<MinEventActionBase> list))
                    {
                        list = new List<MinEventActionBase>();
                        EffectTriggers[action.EventType] = list;
                    }
                    list.Add(action);
                }
            }
        }
    }

    public void ModifyValue(PassiveEffects _passiveEffect, FastTags<TagGroup.Global> _tags, ref float _baseValue, ref float _percValue)
    {
        foreach (PassiveEffect effect in PassiveEffects)
        {
            if (effect.Type == _passiveEffect)
            {
                effect.ModifyValue(_tags, ref _baseValue, ref _percValue);
            }
        }
    }

    public void FireEvent(MinEventTypes _eventType, MinEventParams _params)
    {
        if (EffectTriggers.TryGetValue(_eventType, out List<MinEventActionBase> list))
        {
            foreach (MinEventActionBase action in list)
            {
                if (action.CanExecute(_eventType, _params))
                {
                    action.Execute(_params);
                }
            }
        }
    }
}

public static partial class EffectManager
{
    // The value after the item's (and its mods') passive effects: (base + adds) * (1 + percentages).
    public static float GetValue(PassiveEffects _passiveEffect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null, Recipe _recipe = null, FastTags<TagGroup.Global> tags = default(FastTags<TagGroup.Global>), bool _calcEquipment = true, bool _calcHoldingItem = true, bool _calcProgression = true, bool _calcBuffs = true, bool _calcChallenges = true, int craftingTier = 1, bool useMods = true, bool _useDurability = false)
    {
        // This stub applies only the item's own passive effects and those of its mods. It ignores
        // _entity, _recipe, craftingTier, _useDurability and every _calc flag, whereas the game's
        // EffectManager.GetValue also folds in the entity's buffs, progression and equipment when
        // an entity is passed.
        float baseValue = _originalValue;
        float percValue = 1f;
        if (_originalItemValue != null && !_originalItemValue.IsEmpty())
        {
            _originalItemValue.ModifyValue(_passiveEffect, tags, ref baseValue, ref percValue, useMods);
        }
        return baseValue * percValue;
    }
}

public partial class ItemValue
{
    public void ModifyValue(PassiveEffects _passiveEffect, FastTags<TagGroup.Global> _tags, ref float _baseValue, ref float _percValue, bool _useMods)
    {
        ItemClass.Effects?.ModifyValue(_passiveEffect, _tags, ref _baseValue, ref _percValue);
        if (_useMods && Modifications != null)
        {
            foreach (ItemValue mod in Modifications)
            {
                if (mod != null && !mod.IsEmpty())
                {
                    mod.ItemClass.Effects?.ModifyValue(_passiveEffect, _tags, ref _baseValue, ref _percValue);
                }
            }
        }
    }
}

public enum MinEventTypes
{
    onSelfBuffUpdate,
    onSelfDamagedOther,
    onSelfSecondaryActionEnd,
    onSelfPerkChanged
}

// What a triggered action knows about the event that fired it.
public partial class MinEventParams
{
    public static MinEventParams CachedEventParam = new MinEventParams();

    public MinEffectController.SourceParentType ParentType;
    public EntityAlive Self;
    public EntityAlive Instigator;
    public EntityAlive Other;
    public EntityAlive[] Others;
    public ItemValue ItemValue;
    public Vector3 Position;
    public FastTags<TagGroup.Global> Tags;
    public bool IsLocal;
    public int Seed;
    public ProgressionValue ProgressionValue;
    public BuffValue Buff;
}

public abstract partial class MinEventActionBase
{
    public MinEventTypes EventType;
    public RequirementGroup Requirements;

    // A triggered_effect element: its action attribute names the class MinEventAction<action>, the other attributes configure it.
    public static MinEventActionBase ParseAction(XElement _element)
    {
        string actionName = (string)_element.Attribute("action");
        Type type = actionName == null ? null : ReflectionHelpers.GetTypeWithPrefix("MinEventAction", actionName);
        if (type == null || !typeof(MinEventActionBase).IsAssignableFrom(type))
        {
            return null;
        }
        var action = (MinEventActionBase)Activator.CreateInstance(type);
        foreach (XAttribute attribute in _element.Attributes())
        {
            action.ParseXmlAttribute(attribute);
        }
        action.Requirements = RequirementBase.ParseRequirementGroup(_element);
        return action;
    }

    public virtual bool CanExecute(MinEventTypes _eventType, MinEventParams _params)
    {
        return _eventType == EventType && (Requirements == null || Requirements.IsValid(_params));
    }

    public virtual void Execute(MinEventParams _params)
    {
    }

    public virtual bool ParseXmlAttribute(XAttribute _attribute)
    {
        if (_attribute.Name.LocalName == "trigger")
        {
            return Enum.TryParse(_attribute.Value, out EventType);
        }
        return _attribute.Name.LocalName == "action";
    }
}

// One requirement element; its name attribute names the class Requirement<name> that checks it.
public abstract partial class RequirementBase
{
    public bool invert;

    public abstract bool IsValid(MinEventParams _params);

    public virtual bool ParseXAttribute(XAttribute _attribute)
    {
        if (_attribute.Name.LocalName == "invert")
        {
            return bool.TryParse(_attribute.Value, out invert);
        }
        return false;
    }

    // The requirement children of an element; all must hold, or any one when compare_type="or". Unknown requirement names are skipped.
    public static RequirementGroup ParseRequirementGroup(XElement _element)
    {
        if (_element == null)
        {
            return null;
        }
        var group = new RequirementGroup { IsOr = string.Equals((string)_element.Attribute("compare_type"), "or", StringComparison.OrdinalIgnoreCase) };
        foreach (XElement e in _element.Elements("requirement"))
        {
            string name = (string)e.Attribute("name");
            Type type = name == null ? null : ReflectionHelpers.GetTypeWithPrefix("Requirement", name);
            if (type == null || !typeof(RequirementBase).IsAssignableFrom(type) || type.IsAbstract)
            {
                continue;
            }
            var requirement = (RequirementBase)Activator.CreateInstance(type);
            foreach (XAttribute attribute in e.Attributes())
            {
                requirement.ParseXAttribute(attribute);
            }
            group.Add(requirement);
        }
        return group.Count == 0 ? null : group;
    }
}

public partial class RequirementGroup : List<RequirementBase>
{
    public bool IsOr;

    public bool IsValid(MinEventParams _params)
    {
        if (Count == 0)
        {
            return true;
        }
        foreach (RequirementBase r in this)
        {
            bool ok = r.IsValid(_params) != r.invert;
            if (IsOr && ok)
            {
                return true;
            }
            if (!IsOr && !ok)
            {
                return false;
            }
        }
        return !IsOr;
    }
}

public static partial class ReflectionHelpers
{
    private static readonly Dictionary<string, Type> found = new Dictionary<string, Type>();

    // The type named _prefix + _name ("Name" or "Name, Assembly") in the loaded assemblies (mods included), by full name or else by simple name.
    public static Type GetTypeWithPrefix(string _prefix, string _name)
    {
        string key = _prefix + _name;
        if (found.TryGetValue(key, out Type cached))
        {
            return cached;
        }
        string typeName = _name;
        string assemblyName = null;
        int comma = _name.IndexOf(',');
        if (comma >= 0)
        {
            typeName = _name.Substring(0, comma).Trim();
            assemblyName = _name.Substring(comma + 1).Trim();
        }
        string fullName = _prefix + typeName;
        Type bySimpleName = null;
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assemblyName != null && assembly.GetName().Name != assemblyName)
            {
                continue;
            }
            Type type = assembly.GetType(fullName, false);
            if (type != null)
            {
                found[key] = type;
                return type;
            }
            if (bySimpleName == null && !assembly.IsDynamic)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type t in types)
                {
                    if (t != null && t.Name == fullName)
                    {
                        bySimpleName = t;
                        break;
                    }
                }
            }
        }
        if (bySimpleName != null)
        {
            found[key] = bySimpleName;
        }
        return bySimpleName;
    }
}
