/*
 * Gives every subsystem its own log entry point. Each method first passes its category, phase or
 * surface, and raw message to DTIOSamplingRecorderRuntime.RecordLog, then writes to the game log
 * only when its flags allow. The flags are public mutable static fields that default to false. The
 * categories differ in their gates: some need DiagnosticLoggingEnabled, some accept either it or
 * their own flag, DedicatedInteraction needs both, and TurretSync, Airspace and OperationPanel
 * need only their own flag. Warn and Error always reach the game log.
 */
namespace DroneTurretInteractionOverhaul
{
    public static class DTIOLog
    {
        /// <summary>
        /// Session tags are embedded in the game-log prefixes, so changing one changes the text
        /// that log searches match.
        /// </summary>
        public const string EvidenceSession =
            "DTIO-1.1.0-release-20260714";
        public const string MultiplayerSession =
            "DTIO-MP-FORENSICS-20260712";
        public const string StorageSession =
            "DTIO-STORAGE-PROJECTION-OWNERSHIP-1.0.16-20260713";
        public const string DedicatedInteractionSession =
            "DTIO-DS-INTERACTION-1.1.0-20260714";
        public const string InteractionLeaseSession =
            "DTIO-INTERACTION-LEASE-1.1.0-20260714";
        public const string MedicSession =
            "DTIO-MEDIC-EXECUTOR-1.1.104-20260802";
        public const string LogisticsSession =
            "DTIO-LOGISTICS-AUTHORITY-1.1.0-20260714";
        public const string TurretSession =
            "DTIO-TURRET-AMMO-1.1.12-20260716";
        public const string CombatSession =
            "DTIO-DRONE-COMBAT-POLICY-1.1.18-20260716";
        public const string LootAccessSession =
            "DTIO-LOOT-ACCESS-AUTHORITY-1.1.31-20260719";
        public const string PoiExplorationSession =
            "DTIO-POI-EXPLORATION-AUTHORITY-1.1.32-20260719";
        public const string OperationPanelSession =
            "DTIO-TACTICAL-RUNTIME-COMPAT-1.1.28-20260719";
        public const string FleetSession =
            "DTIO-OWNER-FLEET-DIRECTOR-1.1.50-20260721";
        public const string RadarSession =
            "DTIO-RADAR-GROUP-SMOKE-1.2.16-20260806";

        // Detailed evidence diagnostics are disabled by default. Warnings and errors
        // remain unconditional through Warn/Error.
        public static bool DiagnosticLoggingEnabled = false;
        /// <summary>
        /// Per-category switches read on every call; each one adds to, or for some methods
        /// replaces, the DiagnosticLoggingEnabled gate as noted on its method.
        /// </summary>
        public static bool MedicDiagnosticsEnabled = false;
        public static bool DebugEnabled = false;
        public static bool StealthDebugEnabled = false;
        public static bool MovementDebugEnabled = false;
        public static bool DedicatedInteractionDebugEnabled = false;
        public static bool TurretNetworkDiagnosticsEnabled = false;
        public static bool OperationPanelDiagnosticsEnabled = false;
        public static bool CombatDiagnosticsEnabled = false;
        public static bool RadarDiagnosticsEnabled = false;
        public static bool FleetDiagnosticsEnabled = false;
        public static bool AirspaceDiagnosticsEnabled = false;
        public static bool LootAccessDiagnosticsEnabled = false;
        public static bool PoiExplorationDiagnosticsEnabled = false;

        /// <summary>
        /// Records only; never writes to the game log, whatever the flags say.
        /// </summary>
        public static void Out(string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("out", string.Empty, message);
        }

        /// <summary>
        /// Always recorded; written to the game log only when DiagnosticLoggingEnabled is set, with
        /// a null message printed as empty.
        /// </summary>
        public static void Evidence(string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("evidence", string.Empty, message);
            if (DiagnosticLoggingEnabled)
                Log.Out("[DTIO Evidence " + EvidenceSession + "] " + (message ?? string.Empty));
        }

        /// <summary>
        /// The surface is recorded as the second field and printed as "surface=" on the game-log
        /// line.
        /// </summary>
        public static void Multiplayer(string surface, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("multiplayer", surface, message);
            if (DiagnosticLoggingEnabled)
                Log.Out(
                    "[DTIO MP Debug " + MultiplayerSession + "] surface=" +
                    (surface ?? string.Empty) + " " + (message ?? string.Empty));
        }

        public static void Storage(string surface, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("storage", surface, message);
            if (DiagnosticLoggingEnabled)
                Log.Out(
                    "[DTIO Storage Monitor " + StorageSession + "] surface=" +
                    (surface ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Gated by DiagnosticLoggingEnabled alone; the phase is printed as "phase=".
        /// </summary>
        public static void Logistics(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("logistics", phase, message);
            if (DiagnosticLoggingEnabled)
                Log.Out(
                    "[DTIO Logistics " + LogisticsSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Needs both flags, so enabling DedicatedInteractionDebugEnabled alone does not print.
        /// </summary>
        public static void DedicatedInteraction(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("dedicated-interaction", phase, message);
            if (DiagnosticLoggingEnabled && DedicatedInteractionDebugEnabled)
                Log.Out(
                    "[DTIO Dedicated Interaction " + DedicatedInteractionSession +
                    "] phase=" + (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Either flag is enough, so MedicDiagnosticsEnabled prints medic lines without the master
        /// switch.
        /// </summary>
        public static void Medic(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("medic", phase, message);
            if (DiagnosticLoggingEnabled || MedicDiagnosticsEnabled)
                Log.Out(
                    "[DTIO Medic " + MedicSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        public static void InteractionLease(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("interaction-lease", phase, message);
            if (DiagnosticLoggingEnabled)
                Log.Out(
                    "[DTIO Interaction Lease " + InteractionLeaseSession +
                    "] phase=" + (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Gated by DiagnosticLoggingEnabled alone; the separate turret network flag has no effect
        /// here.
        /// </summary>
        public static void Turret(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("turret", phase, message);
            if (DiagnosticLoggingEnabled)
                Log.Out(
                    "[DTIO Turret " + TurretSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Gated only by TurretNetworkDiagnosticsEnabled, so the master switch does not enable it;
        /// its tag is a literal rather than one of the constants above.
        /// </summary>
        public static void TurretSync(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("turret-sync", phase, message);
            if (TurretNetworkDiagnosticsEnabled)
                Log.Out(
                    "[DTIO Turret Ammo Sync DTIO-TURRET-AMMO-SYNC-1.1.12-20260716] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Either the master switch or CombatDiagnosticsEnabled prints.
        /// </summary>
        public static void Combat(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("combat", phase, message);
            if (DiagnosticLoggingEnabled || CombatDiagnosticsEnabled)
                Log.Out(
                    "[DTIO Drone Combat " + CombatSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        public static void Fleet(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("fleet", phase, message);
            if (DiagnosticLoggingEnabled || FleetDiagnosticsEnabled)
                Log.Out(
                    "[DTIO Fleet " + FleetSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        public static void Radar(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("radar", phase, message);
            if (DiagnosticLoggingEnabled || RadarDiagnosticsEnabled)
                Log.Out(
                    "[DTIO Radar Debug " + RadarSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Own flag only; the message is printed as is, with no DTIO prefix and null printed as
        /// empty.
        /// </summary>
        public static void Airspace(string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("airspace", string.Empty, message);
            if (AirspaceDiagnosticsEnabled)
                Log.Out(message ?? string.Empty);
        }

        public static void LootAccess(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("loot-access", phase, message);
            if (DiagnosticLoggingEnabled || LootAccessDiagnosticsEnabled)
                Log.Out(
                    "[DTIO Loot Access " + LootAccessSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        public static void PoiExploration(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("poi-exploration", phase, message);
            if (DiagnosticLoggingEnabled || PoiExplorationDiagnosticsEnabled)
                Log.Out(
                    "[DTIO POI Exploration " + PoiExplorationSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Own flag only; DiagnosticLoggingEnabled does not affect it.
        /// </summary>
        public static void OperationPanel(string phase, string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("operation-panel", phase, message);
            if (OperationPanelDiagnosticsEnabled)
                Log.Out(
                    "[DTIO UI " + OperationPanelSession + "] phase=" +
                    (phase ?? string.Empty) + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Recorded as "warning" but written through Log.Error, so warnings show at error severity;
        /// a null message prints as just "[DTIO] ".
        /// </summary>
        public static void Warn(string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("warning", string.Empty, message);
            Log.Error("[DTIO] " + message);
        }

        public static void Error(string message)
        {
            DTIOSamplingRecorderRuntime.RecordLog("error", string.Empty, message);
            Log.Error("[DTIO] " + message);
        }

        /// <summary>
        /// Delegates to Out, so even when enabled the message goes to the recorder and not to the
        /// game log.
        /// </summary>
        public static void DebugLog(string message)
        {
            if (DebugEnabled)
                Out(message);
        }

        /// <summary>
        /// Same as DebugLog but gated by StealthDebugEnabled; the output again reaches only the
        /// recorder.
        /// </summary>
        public static void DebugStealthLog(string message)
        {
            if (StealthDebugEnabled)
                Out(message);
        }

        public static void DebugMovementLog(string message)
        {
            // Navigation logging stays dormant until explicitly enabled.
            if (MovementDebugEnabled)
                Out(message);
        }
    }
}
