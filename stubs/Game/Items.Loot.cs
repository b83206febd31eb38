// Stand-in for 7 Days to Die: the loot manager (filling containers and bags when first opened), loot container definitions and the game's random numbers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int _x, int _y)
    {
        x = _x;
        y = _y;
    }
}

// A seeded source of random numbers: the same world seed gives the same numbers.
public partial class GameRandom
{
    private readonly System.Random random = new System.Random(WorldSeed);

    public const int WorldSeed = 7;

    public float RandomFloat => (float)random.NextDouble();

    public float RandomRange(float _min, float _max)
    {
        return _min + (float)random.NextDouble() * (_max - _min);
    }
}

// A named loot list: the grid size of the container and the items it is filled with.
public partial class LootContainer
{
    private static readonly Dictionary<string, LootContainer> lootContainers = new Dictionary<string, LootContainer>(StringComparer.OrdinalIgnoreCase);

    public string Name;
    public Vector2i size = new Vector2i(1, 1);
    public readonly List<SItemNameCount> itemsToSpawn = new List<SItemNameCount>();

    private static int loadedModCount = -1;

    public static LootContainer GetLootContainer(string _name, bool _errorOnMiss = true)
    {
        EnsureLoaded();
        if (_name != null && lootContainers.TryGetValue(_name, out LootContainer lc))
        {
            return lc;
        }
        if (_errorOnMiss && !string.IsNullOrEmpty(_name))
        {
            Log.Error("LootContainer '" + _name + "' unknown");
        }
        return null;
    }

    // Reads Config/loot.xml of the game and of every loaded mod, again whenever more mods have loaded.
    private static void EnsureLoaded()
    {
        if (loadedModCount == ModManager.LoadedMods.Count)
        {
            return;
        }
        loadedModCount = ModManager.LoadedMods.Count;
        Read(Path.Combine(AppContext.BaseDirectory, "GameConfig", "loot.xml"));
        foreach (Mod mod in ModManager.LoadedMods)
        {
            Read(Path.Combine(mod.Path, "Config", "loot.xml"));
        }
    }

    // <lootcontainer name="..." size="w,h"> with <item name="..." count="..."/> children.
    private static void Read(string _file)
    {
        if (!File.Exists(_file))
        {
            return;
        }
        foreach (XElement e in XDocument.Load(_file).Descendants("lootcontainer"))
        {
            var lc = new LootContainer { Name = (string)e.Attribute("name") };
            string[] size = ((string)e.Attribute("size") ?? "1,1").Split(',');
            if (size.Length == 2 && int.TryParse(size[0], out int w) && int.TryParse(size[1], out int h))
            {
                lc.size = new Vector2i(w, h);
            }
            foreach (XElement item in e.Elements("item"))
            {
                int.TryParse((string)item.Attribute("count") ?? "1", out int count);
                lc.itemsToSpawn.Add(new SItemNameCount { ItemName = (string)item.Attribute("name"), Count = count });
            }
            if (lc.Name != null)
            {
                lootContainers[lc.Name] = lc;
            }
        }
    }

    // Fills the slots with the list's items; what does not fit is left out.
    public void Spawn(IInventory _inventory)
    {
        // Every listed item is added in full, with no chance or random count, unlike the game,
        // which rolls its loot groups by probability.
        foreach (SItemNameCount entry in itemsToSpawn)
        {
            ItemValue value = ItemClass.GetItem(entry.ItemName);
            if (!value.IsEmpty() && entry.Count > 0)
            {
                _inventory.AddItem(new ItemStack(value, entry.Count));
            }
        }
    }
}

public partial class LootManager
{
    public GameRandom Random = new GameRandom();

    // A container opened for the first time is filled from its loot list and marked touched.
    public void LootContainerOpened(ITileEntityLootable _tileEntity, int _entityIdThatOpenedIt, FastTags<TagGroup.Global> _containerTags)
    {
        if (_tileEntity.bTouched)
        {
            return;
        }
        _tileEntity.bTouched = true;
        LootContainer lc = LootContainer.GetLootContainer(_tileEntity.lootListName, false);
        if (lc != null && _tileEntity is IInventory inventory)
        {
            lc.Spawn(inventory);
        }
        _tileEntity.SetModified();
    }

    // An entity's bag opened for the first time is filled from the entity's loot list and marked touched.
    public void LootBagOpened(Bag _bag, Entity _bagOwner, int _entityIdThatOpenedIt)
    {
        if (_bag.Touched)
        {
            return;
        }
        LootContainer lc = LootContainer.GetLootContainer(_bagOwner?.GetLootList(), false);
        lc?.Spawn(_bag);
        _bag.Touched = true;
    }
}
