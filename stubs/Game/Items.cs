// Stand-in for 7 Days to Die: item classes (read from Config/items.xml, and one for every block), item values and stacks.
using System;
using System.Collections.Generic;

public partial class ItemClass
{
    public static readonly List<ItemClass> list = new List<ItemClass> { null };
    /// <summary>
    /// Lookups here always ignore case, while the game's GetItemClass matches a name exactly unless
    /// its _caseInsensitive argument is set.
    /// </summary>
    private static readonly Dictionary<string, ItemClass> nameToItem = new Dictionary<string, ItemClass>(StringComparer.OrdinalIgnoreCase);

    public int Id;
    public string Name;
    public DynamicProperties Properties = new DynamicProperties();
    public int Stacknumber = 1;

    public static ItemClass Register(string _name, DynamicProperties _props)
    {
        if (!nameToItem.TryGetValue(_name, out ItemClass ic))
        {
            ic = NewItemClass(_props, list.Count, _name);
            list.Add(ic);
            nameToItem[_name] = ic;
        }
        ic.Properties = _props ?? ic.Properties;
        ic.Stacknumber = int.TryParse(ic.Properties.GetString("Stacknumber"), out int n) ? n : ic.Stacknumber;
        return ic;
    }

    public static ItemClass GetItemClass(string _name)
    {
        return _name != null && nameToItem.TryGetValue(_name, out ItemClass ic) ? ic : null;
    }

    public static ItemValue GetItem(string _name)
    {
        ItemClass ic = GetItemClass(_name);
        return ic == null ? ItemValue.None.Clone() : new ItemValue(ic.Id);
    }

    public string GetItemName()
    {
        return Name;
    }

    public string GetLocalizedItemName()
    {
        return Localization.Get(Name);
    }
}

public partial class ItemValue
{
    public static readonly ItemValue None = new ItemValue(0);

    public int type;

    public ItemValue()
    {
    }

    public ItemValue(int _type)
    {
        type = _type;
        CreateModSlots();
    }

    public ItemClass ItemClass => type > 0 && type < ItemClass.list.Count ? ItemClass.list[type] : null;

    public bool IsEmpty()
    {
        return type == 0;
    }

    public ItemValue Clone()
    {
        var clone = (ItemValue)MemberwiseClone();
        clone.CloneParts();
        return clone;
    }
}

public partial class ItemStack
{
    public static readonly ItemStack Empty = new ItemStack(ItemValue.None, 0);

    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }

    public static ItemStack[] CreateArray(int _size)
    {
        var a = new ItemStack[_size];
        for (int i = 0; i < _size; i++)
        {
            a[i] = Empty.Clone();
        }
        return a;
    }

    public bool IsEmpty()
    {
        return count <= 0 || itemValue == null || itemValue.IsEmpty();
    }

    public ItemStack Clone()
    {
        return new ItemStack(itemValue.Clone(), count);
    }
}

public static partial class Localization
{
    public static readonly Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // Unknown keys come back as the key itself, as in the game.
    public static string Get(string _key)
    {
        return _key != null && dictionary.TryGetValue(_key, out string v) ? v : _key;
    }
}
