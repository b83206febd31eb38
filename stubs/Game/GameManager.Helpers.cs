// Stand-in for 7 Days to Die: the game's small helpers (culture-invariant number text, fast floor and min, layers, debug circles), its constants, the loaded mod list and whether the console window is open.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static partial class Extensions
{
    public static string ToCultureInvariantString(this float _value, string _format = null)
    {
        return _format == null ? _value.ToString(CultureInfo.InvariantCulture) : _value.ToString(_format, CultureInfo.InvariantCulture);
    }

    public static string ToCultureInvariantString(this Vector3 _value, string _format = "0.0")
    {
        return "(" + _value.x.ToCultureInvariantString(_format) + ", " + _value.y.ToCultureInvariantString(_format) + ", " + _value.z.ToCultureInvariantString(_format) + ")";
    }
}

public static partial class Utils
{
    public static int Fastfloor(float _x)
    {
        return _x >= 0f ? (int)_x : (int)_x - ((int)_x == _x ? 0 : 1);
    }

    public static float FastMin(float _a, float _b)
    {
        return _a < _b ? _a : _b;
    }

    public static void SetLayerRecursively(GameObject _go, int _layer)
    {
        _go.layer = _layer;
        foreach (Transform child in _go.transform.children)
        {
            SetLayerRecursively(child.gameObject, _layer);
        }
    }

    // A debug circle on the ground plane with spokes to its center; the stand-in draws nothing, it keeps the last circle asked for.
    public static void DrawCircleLinesHorzontal(Vector3 _center, float _radius, Color _circleColor, Color _spokeColor, int _segments, float _duration)
    {
        lastDebugCircle = (_center, _radius);
    }

    internal static (Vector3 center, float radius) lastDebugCircle;
}

public static partial class Constants
{
    // How far a player reaches to use a block or entity.
    public const float cPlayerInteractDistance = 3f;
}

public static partial class ModManager
{
    public static List<Mod> GetLoadedMods()
    {
        return LoadedMods;
    }
}

public partial class GUIWindowConsole
{
    public static bool IsOpen()
    {
        return Instance.isShowing;
    }
}
