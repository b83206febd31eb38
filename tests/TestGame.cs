using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in game with the built mods loaded through the mod loader, once for all tests.
public static class TestGame
{
    private static readonly object gate = new object();
    private static bool started;

    public static GameManager Start()
    {
        lock (gate)
        {
            if (!started)
            {
                started = true;
                GameManager.Instance.World.AddLocalPlayer(new EntityPlayerLocal());
                ModManager.LoadMods(Path.Combine(AppContext.BaseDirectory, "Mods"));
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
