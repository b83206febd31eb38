// Stand-in for 7 Days to Die: progression.xml of the game and of each mod (appends to /progression/attributes, /skills or /perks), read when the world loads: each attribute, skill and perk's class with its level bounds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public partial class Progression
{
    // Every attribute, skill and perk by name.
    public static readonly Dictionary<string, ProgressionClass> ProgressionClasses = new Dictionary<string, ProgressionClass>(StringComparer.OrdinalIgnoreCase);
}

public partial class ProgressionClass
{
    // The attribute or skill this one sits under ("parent" in the XML).
    public string ParentName;
}

public static partial class GameConfig
{
    // The game's progression.xml with each loaded mod's appends, then a class for every attribute, skill and perk in it.
    public static void LoadProgression()
    {
        string game = Path.Combine(AppContext.BaseDirectory, "GameConfig", "progression.xml");
        var doc = File.Exists(game) ? XDocument.Load(game) : new XDocument(new XElement("progression"));
        foreach (Mod mod in ModManager.LoadedMods)
        {
            string file = Path.Combine(mod.Path, "Config", "progression.xml");
            if (!File.Exists(file))
            {
                continue;
            }
            foreach (XElement append in XDocument.Load(file).Root.Elements("append"))
            {
                // An element path from the root, such as /progression/perks; a missing section is made.
                string[] path = ((string)append.Attribute("xpath") ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (path.Length == 0 || path[0] != doc.Root.Name.LocalName)
                {
                    continue;
                }
                XElement target = doc.Root;
                foreach (string name in path.Skip(1))
                {
                    XElement next = target.Element(name);
                    if (next == null)
                    {
                        next = new XElement(name);
                        target.Add(next);
                    }
                    target = next;
                }
                target.Add(append.Elements());
            }
        }
        foreach (XElement e in doc.Root.Descendants().Where(x => x.Name == "attribute" || x.Name == "skill" || x.Name == "perk"))
        {
            string name = (string)e.Attribute("name");
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            Progression.ProgressionClasses[name] = new ProgressionClass
            {
                Name = name,
                ParentName = (string)e.Attribute("parent"),
                MinLevel = int.TryParse((string)e.Attribute("min_level"), out int min) ? min : 0,
                MaxLevel = int.TryParse((string)e.Attribute("max_level"), out int max) ? max : 1
            };
        }
    }
}
