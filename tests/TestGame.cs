using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in game with the built mods loaded through the mod loader, once for all tests.
public static class TestGame
{
    private static readonly object gate = new object();
    private static bool started;

    // Errors and exceptions logged while the mods were loaded.
    public static readonly System.Collections.Generic.List<string> LoadErrors = new System.Collections.Generic.List<string>();

    public static GameManager Start()
    {
        lock (gate)
        {
            if (!started)
            {
                started = true;
                Action<string, string, UnityEngine.LogType> onLog = (msg, trace, type) =>
                {
                    if (type == UnityEngine.LogType.Error || type == UnityEngine.LogType.Exception)
                    {
                        LoadErrors.Add(msg);
                    }
                };
                Log.LogCallbacks += onLog;
                GameManager.Instance.World.AddLocalPlayer(new EntityPlayerLocal());
                ModManager.LoadMods(Path.Combine(AppContext.BaseDirectory, "Mods"));
                Log.LogCallbacks -= onLog;
            }
        }
        return GameManager.Instance;
    }

    public static void Tick(int _count)
    {
        for (int i = 0; i < _count; i++)
        {
            GameManager.Instance.Update();
        }
    }
}
