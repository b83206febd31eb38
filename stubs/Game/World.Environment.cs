// Stand-in for 7 Days to Die: world time and daylight, light, water, land claims, the world's random source, weather and biomes, and the game stats.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class World
{
    // Game time in ticks: 1000 a game hour, 24000 a game day; day 1 starts at tick 0.
    public ulong worldTime;

    // The water cells of the world.
    public readonly HashSet<Vector3i> waterCells = new HashSet<Vector3i>();

    private readonly GameRandom gameRandom = new GameRandom();

    // Daylight runs from 04:00 to 22:00.
    public bool IsDaytime()
    {
        int hour = GameUtils.WorldTimeToHours(worldTime);
        return hour >= 4 && hour < 22;
    }

    // Sunlight only: full by day, none at night.
    public float GetLightBrightness(Vector3i _blockPos)
    {
        return IsDaytime() ? 1f : 0f;
    }

    public bool IsWater(Vector3i _pos)
    {
        return waterCells.Contains(_pos);
    }

    public GameRandom GetGameRandom()
    {
        return gameRandom;
    }

    // Who owns the land claim that covers a position, as seen by the given player: none, the player, an ally or someone else.
    public EnumLandClaimOwner GetLandClaimOwner(Vector3i _worldBlockPos, PersistentPlayerData _lpRelative)
    {
        int half = GameStats.GetInt(EnumGameStats.LandClaimSize) / 2;
        foreach (PersistentPlayerData owner in GameManager.Instance.GetPersistentPlayerList().Players.Values)
        {
            foreach (Vector3i claim in owner.LPBlocks)
            {
                if (Math.Abs(claim.x - _worldBlockPos.x) <= half && Math.Abs(claim.z - _worldBlockPos.z) <= half)
                {
                    if (owner == _lpRelative)
                    {
                        return EnumLandClaimOwner.Self;
                    }
                    return _lpRelative != null && owner.ACL.Contains(_lpRelative.PrimaryId) ? EnumLandClaimOwner.Ally : EnumLandClaimOwner.Other;
                }
            }
        }
        return EnumLandClaimOwner.None;
    }
}

public enum EnumLandClaimOwner
{
    None,
    Self,
    Ally,
    Other,
}

public static partial class GameUtils
{
    public static int WorldTimeToDays(ulong _worldTime)
    {
        return (int)(_worldTime / 24000UL) + 1;
    }

    public static int WorldTimeToHours(ulong _worldTime)
    {
        return (int)(_worldTime / 1000UL % 24UL);
    }
}

// The settings keep the numbers that the mods cast: DTIO reads EnemySpawnMode as (EnumGameStats)24.
public enum EnumGameStats
{
    EnemySpawnMode = 24,
    AISpawnWave,
    BloodMoonDay,
    LandClaimSize,
}

// The running game's settings and state values.
public static partial class GameStats
{
    private static readonly Dictionary<EnumGameStats, object> values = new Dictionary<EnumGameStats, object>
    {
        { EnumGameStats.EnemySpawnMode, true },
        { EnumGameStats.AISpawnWave, true },
        { EnumGameStats.BloodMoonDay, 7 },
        { EnumGameStats.LandClaimSize, 41 },
    };

    public static void Set(EnumGameStats _eProperty, object _value)
    {
        values[_eProperty] = _value;
    }

    public static bool GetBool(EnumGameStats _eProperty)
    {
        return values.TryGetValue(_eProperty, out object v) && v is bool b && b;
    }

    public static int GetInt(EnumGameStats _eProperty)
    {
        return values.TryGetValue(_eProperty, out object v) && v is int i ? i : 0;
    }
}

public partial class BiomeDefinition
{
    public BiomeType m_BiomeType;

    public enum BiomeType
    {
        Any,
        Snow,
        PineForest,
        Desert,
        Wasteland,
        BurntForest,
    }
}

// The weather now: rain, snow, clouds and wind, and which biomes have a storm.
public partial class WeatherManager
{
    public static WeatherManager Instance = new WeatherManager();

    public static float windSpeed;

    public float rainfallPercent;
    public float snowfallPercent;
    public float cloudThicknessPercent;
    public readonly HashSet<BiomeDefinition.BiomeType> stormingBiomes = new HashSet<BiomeDefinition.BiomeType>();

    public static float GetWindSpeed()
    {
        return windSpeed;
    }

    public float GetCurrentRainfallPercent()
    {
        return rainfallPercent;
    }

    public float GetCurrentSnowfallPercent()
    {
        return snowfallPercent;
    }

    public float GetCurrentCloudThicknessPercent()
    {
        return cloudThicknessPercent;
    }

    public bool IsStorming(BiomeDefinition.BiomeType _biomeType)
    {
        return stormingBiomes.Contains(_biomeType);
    }
}
