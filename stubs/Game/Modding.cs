// Stand-in for 7 Days to Die: the game's mod loader and mod events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public partial class Mod
{
    public string Name;
    public string Path;
    public Assembly MainAssembly;
}

public static partial class ModManager
{
    public static readonly List<Mod> LoadedMods = new List<Mod>();

    // Loads each Mods/<Name>/ folder as the game does: ModInfo.xml, the mod's dll, its Config,
    // then InitMod on every IModApi class. GameStartDone fires once all mods are loaded.
    public static void LoadMods(string _modsFolder)
    {
        var dirs = Directory.GetDirectories(_modsFolder);
        Array.Sort(dirs, StringComparer.Ordinal);
        foreach (string dir in dirs)
        {
            string infoPath = System.IO.Path.Combine(dir, "ModInfo.xml");
            if (!File.Exists(infoPath))
            {
                continue;
            }
            var mod = new Mod
            {
                Name = XDocument.Load(infoPath).Root.Element("Name").Attribute("value").Value,
                Path = dir
            };
            foreach (string dll in Directory.GetFiles(dir, "*.dll"))
            {
                Assembly asm = Assembly.LoadFrom(dll);
                mod.MainAssembly = mod.MainAssembly ?? asm;
                SdtdConsole.Instance.RegisterCommands(asm);
            }
            GameConfig.LoadModConfig(mod);
            LoadedMods.Add(mod);
            Log.Out("[MODS] Loaded Mod: " + mod.Name);
            if (mod.MainAssembly == null)
            {
                continue;
            }
            foreach (Type type in mod.MainAssembly.GetTypes())
            {
                if (typeof(IModApi).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                {
                    try
                    {
                        ((IModApi)Activator.CreateInstance(type, true)).InitMod(mod);
                    }
                    catch (Exception e)
                    {
                        Log.Error("[MODS] Failed initializing ModAPI instance on mod '" + mod.Name + "'");
                        Log.Exception(e);
                    }
                }
            }
        }
        GameConfig.LoadItemEffects();
        GameConfig.LoadBuffs();
        GameConfig.LoadProgression();
        var data = new ModEvents.SGameStartDoneData();
        // The game fires GameStartDone once a game has started, not right after the mods load as
        // this stub does.
        ModEvents.GameStartDone.Invoke(ref data);
    }
}

public static partial class ModEvents
{
    public partial struct SGameStartDoneData
    {
    }

    public partial struct SGameUpdateData
    {
    }

    public partial struct SWorldShuttingDownData
    {
    }

    public partial struct SGameShutdownData
    {
    }

    public static readonly ModEvent<SGameStartDoneData> GameStartDone = new ModEvent<SGameStartDoneData>();
    public static readonly ModEvent<SGameUpdateData> GameUpdate = new ModEvent<SGameUpdateData>();
    public static readonly ModEvent<SWorldShuttingDownData> WorldShuttingDown = new ModEvent<SWorldShuttingDownData>();
    public static readonly ModEvent<SGameShutdownData> GameShutdown = new ModEvent<SGameShutdownData>();
}

public partial class ModEvent<TData>
{
    public delegate void Handler(ref TData _data);

    private readonly List<Handler> handlers = new List<Handler>();

    public void RegisterHandler(Handler _handler)
    {
        handlers.Add(_handler);
    }

    public void UnregisterHandler(Handler _handler)
    {
        handlers.Remove(_handler);
    }

    public void Invoke(ref TData _data)
    {
        foreach (Handler handler in handlers.ToArray())
        {
            try
            {
                handler(ref _data);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
