// Stand-in for 7 Days to Die: buffs.xml of the game and of each mod (appends to /buffs and to one buff), read when the world loads, after every mod's InitMod (so the mods' ParseXml patches see them); and the AddBuff and RemoveBuff actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static partial class GameConfig
{
    private static readonly Regex buffXPath = new Regex(@"^/buffs/buff\[@name='([^']+)'\]$");

    // The game's buffs.xml, each loaded mod's appends to it, then every buff's class with its duration and effect groups.
    public static void LoadBuffs()
    {
        string game = Path.Combine(AppContext.BaseDirectory, "GameConfig", "buffs.xml");
        var doc = File.Exists(game) ? XDocument.Load(game) : new XDocument(new XElement("buffs"));
        foreach (Mod mod in ModManager.LoadedMods)
        {
            string file = Path.Combine(mod.Path, "Config", "buffs.xml");
            if (!File.Exists(file))
            {
                continue;
            }
            // Only append patches aimed at /buffs or at one buff by name are applied; other XPaths
            // and other operations such as set or remove are dropped, unlike the game, which
            // applies them.
            foreach (XElement append in XDocument.Load(file).Root.Elements("append"))
            {
                string xpath = (string)append.Attribute("xpath");
                Match m = buffXPath.Match(xpath ?? string.Empty);
                XElement target = xpath == "/buffs"
                    ? doc.Root
                    : m.Success ? doc.Root.Elements("buff").FirstOrDefault(b => (string)b.Attribute("name") == m.Groups[1].Value) : null;
                target?.Add(append.Elements());
            }
        }
        foreach (XElement e in doc.Root.Elements("buff"))
        {
            BuffClass bc = EntityBuffs.GetBuffClass((string)e.Attribute("name"));
            string duration = (string)e.Element("duration")?.Attribute("value");
            if (float.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
            {
                bc.DurationMax = seconds;
            }
            bc.Effects = MinEffectController.ParseXml(e, null, MinEffectController.SourceParentType.BuffClass, bc);
        }
    }
}

public partial class BuffClass
{
    public float DurationMax;
    public MinEffectController Effects;
}

public partial class EntityBuffs
{
    // The class of a buff by its name; one class a name.
    public static BuffClass GetBuffClass(string _name)
    {
        if (!buffClasses.TryGetValue(_name, out BuffClass bc))
        {
            bc = new BuffClass(_name);
            buffClasses[_name] = bc;
        }
        return bc;
    }
}

// Adds the buffs (a comma list) to each target, with the event's Self as the instigator.
public partial class MinEventActionAddBuff : MinEventActionTargetedBase
{
    public string[] buffNames = new string[0];

    public override void Execute(MinEventParams _params)
    {
        foreach (EntityAlive target in targets)
        {
            foreach (string name in buffNames)
            {
                target.Buffs?.AddBuff(name, _params.Self != null ? _params.Self.entityId : -1);
            }
        }
    }

    public override bool ParseXmlAttribute(XAttribute _attribute)
    {
        if (_attribute.Name.LocalName == "buff")
        {
            buffNames = _attribute.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            return true;
        }
        return base.ParseXmlAttribute(_attribute);
    }
}

// Removes the buffs (a comma list) from each target.
public partial class MinEventActionRemoveBuff : MinEventActionTargetedBase
{
    public string[] buffNames = new string[0];

    public override void Execute(MinEventParams _params)
    {
        foreach (EntityAlive target in targets)
        {
            foreach (string name in buffNames)
            {
                target.Buffs?.RemoveBuff(name);
            }
        }
    }

    public override bool ParseXmlAttribute(XAttribute _attribute)
    {
        if (_attribute.Name.LocalName == "buff")
        {
            buffNames = _attribute.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            return true;
        }
        return base.ParseXmlAttribute(_attribute);
    }
}
