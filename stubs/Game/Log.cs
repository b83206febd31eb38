// Stand-in for 7 Days to Die: the game's log, and the console window that opens by itself when an error is logged.
using System;
using UnityEngine;

public static partial class Log
{
    public static event Action<string, string, LogType> LogCallbacks;

    public static void Out(string _s)
    {
        Write(_s, LogType.Log);
    }

    public static void Out(string _format, params object[] _args)
    {
        Write(string.Format(_format, _args), LogType.Log);
    }

    public static void Warning(string _s)
    {
        Write(_s, LogType.Warning);
    }

    public static void Warning(string _format, params object[] _args)
    {
        Write(string.Format(_format, _args), LogType.Warning);
    }

    public static void Error(string _s)
    {
        Write(_s, LogType.Error);
        GUIWindowConsole.Instance.OnErrorLogged();
    }

    public static void Error(string _format, params object[] _args)
    {
        Error(string.Format(_format, _args));
    }

    public static void Exception(Exception _e)
    {
        Write(_e.ToString(), LogType.Exception);
        GUIWindowConsole.Instance.OnErrorLogged();
    }

    private static void Write(string _s, LogType _type)
    {
        // Each line gets only its level prefix here, with no timestamp in front as in the game's
        // own log output.
        Console.WriteLine((_type == LogType.Log ? "INF " : (_type == LogType.Warning ? "WRN " : "ERR ")) + _s);
        LogCallbacks?.Invoke(_s, string.Empty, _type);
    }
}

public partial class GUIWindowConsole
{
    public static readonly GUIWindowConsole Instance = new GUIWindowConsole();

    public bool isShowing;

    public void OnErrorLogged()
    {
        openConsole();
    }

    private void openConsole()
    {
        // Only this flag is set here and no window is drawn, while the game's console window
        // actually opens on screen.
        isShowing = true;
    }
}
