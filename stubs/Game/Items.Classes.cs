// Stand-in for 7 Days to Die: what an item class carries beyond its name (actions, tags, effects, quality, icon, groups), item modifiers, and item values' quality, wear, mods and saving.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public enum EnumCreativeMode
{
    None,
    Player,
    Dev,
    Test,
    Console
}

// A value read from an item's properties.
public partial class DataItem<T>
{
    public T Value;

    public DataItem(T _value)
    {
        Value = _value;
    }
}

// How long each hold type's use animation takes before its ray is cast.
public partial struct AnimationDelays
{
    public float RayCast;
}

public static partial class AnimationDelayData
{
    public static AnimationDelays[] AnimationDelay = new AnimationDelays[100];
}

public partial class ItemClass
{
    private ItemAction[] actions;
    public MinEffectController Effects;

    // An item that installs into others (it has InstallableTags) is an item modifier.
    private static ItemClass NewItemClass(DynamicProperties _props, int _id, string _name)
    {
        ItemClass ic = _props != null && _props.Values.ContainsKey("InstallableTags") ? new ItemClassModifier() : new ItemClass();
        ic.Id = _id;
        ic.Name = _name;
        return ic;
    }

    // The Tags property.
    public FastTags<TagGroup.Global> ItemTags => FastTags<TagGroup.Global>.Parse(Properties.GetString("Tags"));

    // The actions of the Action0..Action4 property classes: each is the class ItemAction<Class>, read from its properties.
    public ItemAction[] Actions
    {
        get
        {
            if (actions == null)
            {
                var list = new List<ItemAction>();
                for (int i = 0; i < 5; i++)
                {
                    ItemAction action = null;
                    if (Properties.Classes.TryGetValue("Action" + i, out DynamicProperties props))
                    {
                        Type type = ReflectionHelpers.GetTypeWithPrefix("ItemAction", props.GetString("Class"));
                        if (type != null && typeof(ItemAction).IsAssignableFrom(type) && !type.IsAbstract)
                        {
                            action = (ItemAction)Activator.CreateInstance(type);
                            action.item = this;
                            action.ActionIndex = i;
                            action.ReadFrom(props);
                        }
                    }
                    list.Add(action);
                }
                while (list.Count > 0 && list[list.Count - 1] == null)
                {
                    list.RemoveAt(list.Count - 1);
                }
                actions = list.ToArray();
            }
            return actions;
        }
    }

    public string[] Groups => Properties.GetString("Group").Length == 0 ? new string[0] : Properties.GetString("Group").Split(',');

    public int MaxCount => Stacknumber;

    // Items shown with a quality bar come in quality tiers and wear out.
    public bool HasQuality => Properties.GetString("ShowQualityBar") == "true";

    public DataItem<int> HoldType => new DataItem<int>(int.TryParse(Properties.GetString("HoldType"), out int h) ? h : 0);

    public static ItemClass GetItemClass(string _name, bool _caseInsensitive)
    {
        // The _caseInsensitive flag is ignored in this stub, so a name matches only as
        // GetItemClass(_name) matches it; the game's overload can look the name up without regard
        // to case.
        return GetItemClass(_name);
    }

    public static ItemValue GetItem(string _name, bool _caseInsensitive)
    {
        // The _caseInsensitive flag is ignored here too, so a name matches only as GetItem(_name)
        // matches it, while the game's overload honours the flag.
        return GetItem(_name);
    }

    public static ItemClass GetForId(int _id)
    {
        return _id > 0 && _id < list.Count ? list[_id] : null;
    }

    public static ItemValue CreateItemValue(string _name, int _quality = 0)
    {
        ItemValue value = GetItem(_name);
        if (!value.IsEmpty() && value.ItemClass.HasQuality)
        {
            value.Quality = (ushort)Math.Max(1, _quality);
        }
        return value;
    }

    // The item classes whose names contain the filter (without case), in id order; _groups, when given, keeps only those classes in one of the groups.
    public static void GetItemsAndBlocks(List<ItemClass> _targetList, int _idStart = -1, int _idEndExcl = -1, string[] _groups = null, string _nameFilter = null, bool _bShowUserHidden = false, EnumCreativeMode _mode = EnumCreativeMode.Player, bool _showFavorites = false, bool _sortBySortOrder = false, XUi _xui = null)
    {
        int start = _idStart < 1 ? 1 : _idStart;
        int end = _idEndExcl < 0 ? list.Count : Math.Min(_idEndExcl, list.Count);
        for (int i = start; i < end; i++)
        {
            ItemClass ic = list[i];
            if (ic == null)
            {
                continue;
            }
            if (!_bShowUserHidden && ic.Properties.GetString("CreativeMode") == "None")
            {
                continue;
            }
            if (_nameFilter != null && ic.Name.IndexOf(_nameFilter, StringComparison.OrdinalIgnoreCase) < 0
                && ic.GetLocalizedItemName().IndexOf(_nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            if (_groups != null && Array.FindIndex(ic.Groups, g => Array.IndexOf(_groups, g) >= 0) < 0)
            {
                continue;
            }
            _targetList.Add(ic);
        }
    }

    public bool HasAnyTags(FastTags<TagGroup.Global> _tags)
    {
        return ItemTags.Test_AnySet(_tags);
    }

    // The CustomIcon property, else the item's name.
    public string GetIconName()
    {
        string icon = Properties.GetString("CustomIcon");
        return icon.Length > 0 ? icon : Name;
    }

    // The CustomIconTint property (hex rgb), else white.
    public Color GetIconTint(ItemValue _instance = null)
    {
        string tint = Properties.GetString("CustomIconTint");
        if (tint.Length == 6 && int.TryParse(tint, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }
        return Color.white;
    }

    // A new object for the item's model, placed under _parent (or at _position in the world).
    public Transform CloneModel(World _world, ItemValue _itemValue, Vector3 _position, Transform _parent, BlockShape.MeshPurpose _purpose, TextureFullArray _textureFullArray = default(TextureFullArray))
    {
        // This stub makes only an empty object named after the item, with no mesh, and it ignores
        // the item value, purpose and textures; the game instantiates the item's model instead.
        var go = new GameObject(GetItemName());
        Transform t = go.transform;
        if (_parent != null)
        {
            t.SetParent(_parent, false);
        }
        else
        {
            t.position = _position;
        }
        return t;
    }
}

// An item that is installed into another item.
public partial class ItemClassModifier : ItemClass
{
    public FastTags<TagGroup.Global> InstallableTags => FastTags<TagGroup.Global>.Parse(Properties.GetString("InstallableTags"));

    public FastTags<TagGroup.Global> DisallowedTags => FastTags<TagGroup.Global>.Parse(Properties.GetString("DisallowedTags"));

    public FastTags<TagGroup.Global> ModifierTags => FastTags<TagGroup.Global>.Parse(Properties.GetString("ModifierTags"));

    public int MaxModsAllowed => int.TryParse(Properties.GetString("MaxModsAllowed"), out int n) ? n : 1;
}

public partial class ItemValue
{
    public ItemValue[] Modifications = new ItemValue[0];
    public ushort Quality;
    public ushort Seed;
    public float UseTimes;
    public float MaxDurabilityModifier = 1f;
    public byte SelectedAmmoTypeIndex;

    // A new value of the item; a quality item gets a random seed; its empty mod slots are as many as its ModSlots effect gives.
    private static readonly System.Random seeds = new System.Random(GameRandom.WorldSeed);

    public ItemValue(int _type, bool _bCreateDefaultParts)
    {
        type = _type;
        if (ItemClass != null && ItemClass.HasQuality)
        {
            Quality = 1;
            Seed = (ushort)seeds.Next(1, ushort.MaxValue);
        }
        CreateModSlots();
    }

    private void CreateModSlots()
    {
        if (ItemClass != null && ItemClass.Effects != null)
        {
            Modifications = new ItemValue[Math.Max(0, (int)EffectManager.GetValue(PassiveEffects.ModSlots, this))];
            for (int i = 0; i < Modifications.Length; i++)
            {
                Modifications[i] = None.Clone();
            }
        }
    }

    // A clone owns its metadata and mods, so changing them leaves the original alone.
    private void CloneParts()
    {
        Metadata = Metadata == null ? null : new Dictionary<string, object>(Metadata);
        Modifications = Array.ConvertAll(Modifications, m => m?.Clone());
    }

    public ItemClass ItemClassOrMissing => ItemClass ?? ItemClass.GetItemClass("missingItem");

    // The DegradationMax property of the item, through its passive effects.
    public int MaxUseTimes
    {
        get
        {
            if (ItemClass == null || !int.TryParse(ItemClass.Properties.GetString("DegradationMax"), out int max))
            {
                return 0;
            }
            return (int)(EffectManager.GetValue(PassiveEffects.DegradationMax, this, max) * MaxDurabilityModifier);
        }
    }

    public float PercentUsesLeft => MaxUseTimes <= 0 ? 1f : Mathf.Clamp01((MaxUseTimes - UseTimes) / MaxUseTimes);

    public bool HasMods()
    {
        foreach (ItemValue mod in Modifications)
        {
            if (mod != null && !mod.IsEmpty())
            {
                return true;
            }
        }
        return false;
    }

    public void RemoveMetaData(string _key)
    {
        Metadata?.Remove(_key);
    }

    public bool Equals(ItemValue _other)
    {
        return _other != null && _other.type == type && _other.Quality == Quality && _other.Seed == Seed && _other.UseTimes == UseTimes;
    }

    public static void Write(ItemValue _itemValue, BinaryWriter _bw)
    {
        (_itemValue ?? None).Write(_bw);
    }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(type);
        _bw.Write(Quality);
        _bw.Write(Seed);
        _bw.Write(UseTimes);
        _bw.Write(MaxDurabilityModifier);
        _bw.Write(SelectedAmmoTypeIndex);
        _bw.Write((byte)Modifications.Length);
        foreach (ItemValue mod in Modifications)
        {
            Write(mod, _bw);
        }
        var entries = new List<KeyValuePair<string, object>>();
        if (Metadata != null)
        {
            foreach (KeyValuePair<string, object> kv in Metadata)
            {
                if (kv.Value is int || kv.Value is float || kv.Value is string || kv.Value is bool)
                {
                    entries.Add(kv);
                }
            }
        }
        _bw.Write(entries.Count);
        foreach (KeyValuePair<string, object> kv in entries)
        {
            _bw.Write(kv.Key);
            switch (kv.Value)
            {
                case int i:
                    _bw.Write((byte)0);
                    _bw.Write(i);
                    break;
                case float f:
                    _bw.Write((byte)1);
                    _bw.Write(f);
                    break;
                case string s:
                    _bw.Write((byte)2);
                    _bw.Write(s);
                    break;
                case bool b:
                    _bw.Write((byte)3);
                    _bw.Write(b);
                    break;
            }
        }
    }

    public void Read(BinaryReader _br)
    {
        type = _br.ReadInt32();
        Quality = _br.ReadUInt16();
        Seed = _br.ReadUInt16();
        UseTimes = _br.ReadSingle();
        MaxDurabilityModifier = _br.ReadSingle();
        SelectedAmmoTypeIndex = _br.ReadByte();
        Modifications = new ItemValue[_br.ReadByte()];
        for (int i = 0; i < Modifications.Length; i++)
        {
            Modifications[i] = new ItemValue();
            Modifications[i].Read(_br);
        }
        int count = _br.ReadInt32();
        Metadata = count == 0 ? null : new Dictionary<string, object>();
        for (int i = 0; i < count; i++)
        {
            string key = _br.ReadString();
            switch (_br.ReadByte())
            {
                case 0:
                    Metadata[key] = _br.ReadInt32();
                    break;
                case 1:
                    Metadata[key] = _br.ReadSingle();
                    break;
                case 2:
                    Metadata[key] = _br.ReadString();
                    break;
                default:
                    Metadata[key] = _br.ReadBoolean();
                    break;
            }
        }
    }
}

public partial class ItemStack
{
    public static ItemStack[] Clone(IList<ItemStack> _array)
    {
        if (_array == null)
        {
            return null;
        }
        var copy = new ItemStack[_array.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            copy[i] = _array[i] == null ? Empty.Clone() : _array[i].Clone();
        }
        return copy;
    }

    public static bool IsEmpty(ItemStack[] _slots)
    {
        foreach (ItemStack s in _slots)
        {
            if (s != null && !s.IsEmpty())
            {
                return false;
            }
        }
        return true;
    }

    // An item may go anywhere except the places its NoMoveTo property lists.
    public bool CanMoveTo(XUiC_ItemStack.StackLocationTypes _location, int _slot)
    {
        ItemClass ic = itemValue?.ItemClass;
        if (ic == null)
        {
            return true;
        }
        foreach (string place in ic.Properties.GetString("NoMoveTo").Split(','))
        {
            if (string.Equals(place.Trim(), _location.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    public void Clear()
    {
        itemValue = ItemValue.None.Clone();
        count = 0;
    }
}
