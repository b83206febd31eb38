// Stand-in for 7 Days to Die: the effect groups of items, read as the game reads items.xml when the world loads, after every mod's InitMod (so the mods' ParseXml patches see them).
using System.Collections.Generic;
using System.Xml.Linq;

public static partial class GameConfig
{
    // Items read before the world's XML load, whose effect groups wait for it.
    private static readonly List<KeyValuePair<ItemClass, XElement>> pendingItemEffects = new List<KeyValuePair<ItemClass, XElement>>();
    private static bool itemEffectsLoaded;

    // The items of an items.xml document (or of a mod's append to it): each is registered, and its effect groups read.
    public static void LoadItems(XElement _root)
    {
        foreach (XElement e in _root.DescendantsAndSelf("item"))
        {
            ItemClass ic = ItemClass.Register(e.Attribute("name").Value, ReadProperties(e));
            if (e.Element("effect_group") == null)
            {
                continue;
            }
            if (itemEffectsLoaded)
            {
                ParseItemEffects(ic, e);
            }
            else
            {
                pendingItemEffects.Add(new KeyValuePair<ItemClass, XElement>(ic, e));
            }
        }
    }

    // The world's XML load: the effect groups of every item read so far.
    public static void LoadItemEffects()
    {
        itemEffectsLoaded = true;
        foreach (KeyValuePair<ItemClass, XElement> pair in pendingItemEffects)
        {
            ParseItemEffects(pair.Key, pair.Value);
        }
        pendingItemEffects.Clear();
    }

    // As the game does: the item's id is the effects' parent; an item modifier's effects have their own parent type.
    private static void ParseItemEffects(ItemClass _ic, XElement _element)
    {
        var type = _ic is ItemClassModifier ? MinEffectController.SourceParentType.ItemModifierClass : MinEffectController.SourceParentType.ItemClass;
        _ic.Effects = MinEffectController.ParseXml(_element, null, type, _ic.Id);
    }
}
