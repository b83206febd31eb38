using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ByNameOrderer", "Tests")]
[assembly: TestCaseOrderer("ByNameOrderer", "Tests")]

// The tests share one game, so they run in one fixed order: by class name, then by test name.
public class ByNameOrderer : ITestCollectionOrderer, ITestCaseOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> _collections)
    {
        // Ordinal keeps the order the same whatever the machine's culture.
        return _collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> _cases) where TTestCase : ITestCase
    {
        return _cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}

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
                // Set before loading, so a load that throws is never tried again. Later calls get
                // the game as it was left.
                started = true;
                Action<string, string, UnityEngine.LogType> onLog = (msg, trace, type) =>
                {
                    if (type == UnityEngine.LogType.Error || type == UnityEngine.LogType.Exception)
                    {
                        LoadErrors.Add(msg);
                    }
                };
                // Attached only around LoadMods, so LoadErrors holds load-time errors and nothing
                // logged by tests.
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
        // One Update per count; zero or negative runs none.
        for (int i = 0; i < _count; i++)
        {
            GameManager.Instance.Update();
        }
    }
}
