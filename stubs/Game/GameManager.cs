// Stand-in for 7 Days to Die: the game manager, its world and local player, and the update tick.
using System.Collections.Generic;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    private static GameManager instance;

    public static bool IsDedicatedServer;

    // What the last tooltip showed, kept so that it can be read back.
    public static string lastTooltip;

    public World World;

    public static GameManager Instance
    {
        get
        {
            if (instance == null)
            {
                GameConfig.LoadGameConfig();
                instance = new GameManager { World = new World() };
            }
            return instance;
        }
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _alt = "", string _sound = "")
    {
        lastTooltip = _text;
        Log.Out("[Tooltip] " + _text);
    }

    // The game time kept in double, so that N ticks are N * deltaTime however long the game runs.
    private static double elapsedTime;

    // One tick: time moves on, every entity and tile entity ticks, then GameUpdate fires.
    public void Update()
    {
        elapsedTime += Time.deltaTime;
        Time.time = (float)elapsedTime;
        World.TickEntities();
        World.TickTileEntities();
        MonoBehaviour.RunFrame();
        var data = new ModEvents.SGameUpdateData();
        ModEvents.GameUpdate.Invoke(ref data);
    }

    // Quitting: the world shuts down, then the game.
    public void Shutdown()
    {
        var world = new ModEvents.SWorldShuttingDownData();
        ModEvents.WorldShuttingDown.Invoke(ref world);
        var game = new ModEvents.SGameShutdownData();
        ModEvents.GameShutdown.Invoke(ref game);
    }
}

public partial class SingletonMonoBehaviour<T> : MonoBehaviour where T : class, new()
{
    private static T instance;

    public static T Instance => instance ?? (instance = new T());
}

public partial class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer = true;
}

public static partial class SkyManager
{
    public static bool bloodMoonVisible;

    public static bool IsBloodMoonVisible()
    {
        return bloodMoonVisible;
    }
}
