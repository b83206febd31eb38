/*
 * Declares two byte-sized enums: which kind of volume starts an aggressive raid, and the three
 * outcomes of a sleeper trigger attempt.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;
using Path = System.IO.Path;

namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOAggressiveRaidTriggerSourceKind : byte
    {
        SleeperVolume,
        TriggerVolume,
    }

    internal enum DTIOAggressiveSleeperTriggerResult : byte
    {
        None,
        Pending,
        Triggered,
    }
}
