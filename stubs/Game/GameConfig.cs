// Stand-in for 7 Days to Die: reads the game's own Config and each mod's Config/blocks.xml, items.xml and Localization.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public static partial class GameConfig
{
    public static void LoadGameConfig()
    {
        if (Block.list.Count > 0)
        {
            return;
        }
        var air = new Block { blockID = 0, blockName = "air" };
        Block.list.Add(air);
        Block.nameToBlock["air"] = air;
        LoadConfigFolder(Path.Combine(AppContext.BaseDirectory, "GameConfig"), typeof(Block).Assembly);
    }

    public static void LoadModConfig(Mod _mod)
    {
        LoadGameConfig();
        // This stub loads the mod's items.xml and blocks.xml as definitions in their own right,
        // taking every block element found anywhere in the file, whereas the game treats a mod's
        // Config XML files as XPath patches (append, set, remove and the like) that it applies to
        // its own XML before reading it.
        LoadConfigFolder(Path.Combine(_mod.Path, "Config"), _mod.MainAssembly);
    }

    private static void LoadConfigFolder(string _folder, System.Reflection.Assembly _assembly)
    {
        string items = Path.Combine(_folder, "items.xml");
        if (File.Exists(items))
        {
            LoadItems(XDocument.Load(items).Root);
        }
        string blocks = Path.Combine(_folder, "blocks.xml");
        if (File.Exists(blocks))
        {
            foreach (XElement e in XDocument.Load(blocks).Descendants("block"))
            {
                LoadBlock(e, _assembly);
            }
        }
        string loc = Path.Combine(_folder, "Localization.txt");
        if (File.Exists(loc))
        {
            LoadLocalization(File.ReadAllLines(loc));
        }
    }

    // The block's class is "Block" + its Class property, found in the mod's assembly or the game's.
    private static void LoadBlock(XElement _e, System.Reflection.Assembly _assembly)
    {
        DynamicProperties props = ReadProperties(_e);
        string className = "Block" + (props.Values.TryGetValue("Class", out string c) ? c : string.Empty);
        Type type = _assembly?.GetType(className) ?? typeof(Block).Assembly.GetType(className) ?? typeof(Block);
        var block = (Block)Activator.CreateInstance(type);
        block.blockID = Block.list.Count;
        block.blockName = _e.Attribute("name").Value;
        block.Properties = props;
        block.Init();
        Block.list.Add(block);
        Block.nameToBlock[block.blockName] = block;
        ItemClass.Register(block.blockName, props);
    }

    private static DynamicProperties ReadProperties(XElement _e)
    {
        var props = new DynamicProperties();
        foreach (XElement p in _e.Elements("property"))
        {
            if (p.Attribute("class") != null)
            {
                props.Classes[p.Attribute("class").Value] = ReadProperties(p);
            }
            else
            {
                props.Values[p.Attribute("name").Value] = p.Attribute("value")?.Value ?? string.Empty;
            }
        }
        return props;
    }

    // Localization.txt: a CSV whose header names the "english" column.
    private static void LoadLocalization(string[] _lines)
    {
        if (_lines.Length == 0)
        {
            return;
        }
        int col = Array.IndexOf(SplitCsv(_lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToArray(), "english");
        foreach (string line in _lines.Skip(1))
        {
            List<string> cells = SplitCsv(line);
            if (col > 0 && cells.Count > col && cells[0].Length > 0)
            {
                Localization.dictionary[cells[0]] = cells[col];
            }
        }
    }

    private static List<string> SplitCsv(string _line)
    {
        var cells = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < _line.Length; i++)
        {
            char ch = _line[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < _line.Length && _line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (ch == ',' && !quoted)
            {
                cells.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }
        cells.Add(cur.ToString());
        return cells;
    }
}
