/*
 * Plays short machine-voice sound cues for drones on clients. Dialogue localization keys map to
 * cues that play as 3D one-shots from an emitter parented to the drone, while the infection
 * warning plays as a 2D UI sound. Clips load from WAV files under the mod's Resources/DroneAudio
 * folder in a coroutine, started at game start or by the first request. Requests made before
 * loading finishes wait in a bounded queue and are replayed once it completes. Each cue is
 * throttled by its own minimum interval and rotates through its file variants, and world or game
 * shutdown destroys clips and emitters and resets state so the next game reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneCombatSoundRuntime
    {
        internal const string EvidenceSession = "DTIO-DRONE-COMBAT-AUDIO-1.1.112-20260802";
        /// <summary>
        /// Multiplies every cue's own volume; for example, ThreatDetected plays at 0.76 × 0.68 ≈
        /// 0.52.
        /// </summary>
        private const float MasterVolume = 0.68f;
        /// <summary>
        /// Linear rolloff range for drone emitters: full volume within 2.2 m, fading to silence at
        /// 30 m.
        /// </summary>
        private const float SpatialMinimumDistance = 2.2f;
        private const float SpatialMaximumDistance = 30f;
        /// <summary>
        /// Cap on the pre-load queue; QueuePending drops the oldest entries to stay under it.
        /// </summary>
        private const int MaximumPendingCues = 12;
        /// <summary>
        /// Holds each cue's volume, minimum repeat interval in seconds and variant files. The file
        /// order is the order SelectClip rotates through. A cue missing from this table never
        /// plays, because LoadAll and PlayLoaded both go by it.
        /// </summary>
        private static readonly Dictionary<DTIODroneCombatSoundCue, CueDefinition> Definitions = new Dictionary<DTIODroneCombatSoundCue, CueDefinition>
        {
            { DTIODroneCombatSoundCue.ThreatDetected, new CueDefinition(0.76f, 1.5f, "dtio_machine_threat_detected.wav", "dtio_machine_threat_detected_2.wav", "dtio_machine_threat_detected_3.wav") },
            { DTIODroneCombatSoundCue.SearchPulse, new CueDefinition(0.64f, 1.5f, "dtio_machine_search_pulse.wav") },
            { DTIODroneCombatSoundCue.RouteConfirmed, new CueDefinition(0.72f, 1f, "dtio_machine_route_confirmed.wav") },
            { DTIODroneCombatSoundCue.BreachConfirmed, new CueDefinition(0.74f, 1f, "dtio_machine_breach_confirmed.wav") },
            { DTIODroneCombatSoundCue.PurgeConfirmed, new CueDefinition(0.76f, 1f, "dtio_machine_purge_confirmed.wav") },
            { DTIODroneCombatSoundCue.WeaponArm, new CueDefinition(0.70f, 1f, "dtio_machine_weapon_arm.wav") },
            { DTIODroneCombatSoundCue.RaidConfirmed, new CueDefinition(0.76f, 1f, "dtio_machine_raid_confirmed.wav") },
            { DTIODroneCombatSoundCue.TargetNeutralized, new CueDefinition(0.68f, 1f, "dtio_machine_target_neutralized.wav") },
            { DTIODroneCombatSoundCue.InfectionWarning, new CueDefinition(0.66f, 2.0f, "dtio_machine_infection_warning.wav") }
        };

        /// <summary>
        /// Loaded clips per cue, indexed like the definition's Files. A file that was missing or
        /// failed to load leaves a null slot.
        /// </summary>
        private static readonly Dictionary<DTIODroneCombatSoundCue, AudioClip[]> Loaded = new Dictionary<DTIODroneCombatSoundCue, AudioClip[]>();
        /// <summary>
        /// Next variant index to try for each cue, advanced by SelectClip.
        /// </summary>
        private static readonly Dictionary<DTIODroneCombatSoundCue, int> VariantCursor = new Dictionary<DTIODroneCombatSoundCue, int>();
        /// <summary>
        /// Unscaled time of each cue's last play. The throttle is per cue across all drones, so two
        /// drones cannot repeat the same cue within its interval.
        /// </summary>
        private static readonly Dictionary<DTIODroneCombatSoundCue, float> LastPlayedAt = new Dictionary<DTIODroneCombatSoundCue, float>();
        /// <summary>
        /// One emitter per drone entity id, created lazily and reused.
        /// </summary>
        private static readonly Dictionary<int, AudioSource> Emitters = new Dictionary<int, AudioSource>();
        private static readonly Queue<PendingCue> Pending = new Queue<PendingCue>();

        /// <summary>
        /// Handle of the running LoadAll, kept so Release can stop it.
        /// </summary>
        private static Coroutine loadCoroutine;
        private static string audioRoot = string.Empty;
        private static bool registered;
        private static bool loading;
        private static bool ready;
        /// <summary>
        /// Stays set through Release, so the missing-directory warning is logged only once.
        /// </summary>
        private static bool missingRootReported;

        private sealed class CueDefinition
        {
            internal readonly string[] Files;
            internal readonly float Volume;
            internal readonly float MinimumInterval;

            /// <summary>
            /// Clamps volume to 0..1 and the interval to non-negative, so the table cannot produce
            /// out-of-range values.
            /// </summary>
            internal CueDefinition(float volume, float minimumInterval, params string[] files)
            {
                Files = files;
                Volume = Mathf.Clamp01(volume);
                MinimumInterval = Mathf.Max(0f, minimumInterval);
            }
        }

        /// <summary>
        /// Stores the drone's entity id rather than the drone itself, so a drone unloaded while
        /// clips load is looked up again and skipped at flush; -1 marks in-head cues.
        /// </summary>
        private struct PendingCue
        {
            internal DTIODroneCombatSoundCue Cue;
            internal int DroneEntityId;
            internal bool InsideHead;
        }

        /// <summary>
        /// The body runs once; later calls and a null mod are ignored. It records the audio folder,
        /// hooks game start to preload, and hooks both shutdown events to Release.
        /// </summary>
        internal static void Register(Mod mod)
        {
            if (registered || mod == null)
            {
                return;
            }
            registered = true;
            audioRoot = Path.Combine(mod.Path, "Resources", "DroneAudio");
            ModEvents.GameStartDone.RegisterHandler(OnGameStartDone);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// Keys without a mapped cue, and a null drone, produce no sound.
        /// </summary>
        internal static void PlayForDialogue(EntityDrone drone, string localizationKey)
        {
            DTIODroneCombatSoundCue cue = CueForDialogue(localizationKey);
            if (cue != DTIODroneCombatSoundCue.None)
            {
                PlaySpatial(cue, drone);
            }
        }

        /// <summary>
        /// Plays without a drone, as a non-spatial UI sound.
        /// </summary>
        internal static void PlayInfectionWarning()
        {
            Play(DTIODroneCombatSoundCue.InfectionWarning, null, true);
        }

        private static void PlaySpatial(DTIODroneCombatSoundCue cue, EntityDrone drone)
        {
            if (drone != null)
            {
                Play(cue, drone, false);
            }
        }

        /// <summary>
        /// Nothing plays on a dedicated server or before Register. Until loading completes, the
        /// request is queued and loading is started; WarmUp does nothing if a load is already
        /// running.
        /// </summary>
        private static void Play(DTIODroneCombatSoundCue cue, EntityDrone drone, bool insideHead)
        {
            if (cue == DTIODroneCombatSoundCue.None || GameManager.IsDedicatedServer || !registered)
            {
                return;
            }
            if (!ready)
            {
                QueuePending(cue, drone, insideHead);
                WarmUp();
                return;
            }
            PlayLoaded(cue, drone, insideHead);
        }

        /// <summary>
        /// Several threat keys share the ThreatDetected cue, and so share its three variants and
        /// its 1.5 s throttle. Any other key, including null, maps to None.
        /// </summary>
        private static DTIODroneCombatSoundCue CueForDialogue(string key)
        {
            if (key == "dtioSpeechThreatDetected" ||
                key == "dtioSpeechThreatBioform" ||
                key == "dtioSpeechThreatClusterSearching")
            {
                return DTIODroneCombatSoundCue.ThreatDetected;
            }
            if (key == "dtioSpeechThreatSearchContinuing")
            {
                return DTIODroneCombatSoundCue.SearchPulse;
            }
            if (key == "dtioSpeechClearanceProtocol")
            {
                return DTIODroneCombatSoundCue.RouteConfirmed;
            }
            if (key == "dtioSpeechBreachProtocol")
            {
                return DTIODroneCombatSoundCue.BreachConfirmed;
            }
            if (key == "dtioSpeechPurgeProtocol")
            {
                return DTIODroneCombatSoundCue.PurgeConfirmed;
            }
            if (key == "dtioSpeechTargetLocked")
            {
                return DTIODroneCombatSoundCue.WeaponArm;
            }
            if (key == "dtioSpeechRaidProtocol")
            {
                return DTIODroneCombatSoundCue.RaidConfirmed;
            }
            if (key == "dtioSpeechTargetNeutralized")
            {
                return DTIODroneCombatSoundCue.TargetNeutralized;
            }
            return DTIODroneCombatSoundCue.None;
        }

        private static void OnGameStartDone(ref ModEvents.SGameStartDoneData data)
        {
            WarmUp();
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Release();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Release();
        }

        /// <summary>
        /// Does nothing once ready, while a load runs, on a dedicated server, or without a
        /// GameManager to host the coroutine.
        /// </summary>
        private static void WarmUp()
        {
            if (ready || loading || GameManager.IsDedicatedServer || GameManager.Instance == null)
            {
                return;
            }
            // Without the audio folder no cue can ever load, so queued requests are discarded
            // instead of waiting.
            if (string.IsNullOrEmpty(audioRoot) || !Directory.Exists(audioRoot))
            {
                if (!missingRootReported)
                {
                    missingRootReported = true;
                    DTIOLog.Warn("Drone combat audio directory is missing path=" + audioRoot);
                }
                Pending.Clear();
                return;
            }
            // Set before the coroutine starts, so repeated calls from Play do not start a second
            // load.
            loading = true;
            loadCoroutine = GameManager.Instance.StartCoroutine(LoadAll());
        }

        /// <summary>
        /// Loads files one at a time, waiting on each request before starting the next. Missing or
        /// failed files are logged and skipped, leaving a null slot. Ready is set even if some or
        /// all clips failed; those cues simply stay silent.
        /// </summary>
        private static IEnumerator LoadAll()
        {
            foreach (KeyValuePair<DTIODroneCombatSoundCue, CueDefinition> pair in Definitions)
            {
                AudioClip[] clips = new AudioClip[pair.Value.Files.Length];
                for (int i = 0; i < pair.Value.Files.Length; i++)
                {
                    string path = Path.Combine(audioRoot, pair.Value.Files[i]);
                    if (!File.Exists(path))
                    {
                        DTIOLog.Warn("Drone combat audio file is missing cue=" + pair.Key + " path=" + path);
                        continue;
                    }
                    // UnityWebRequest needs a URI, so the local path is converted to a file URI.
                    using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV))
                    {
                        yield return request.SendWebRequest();
                        if (request.result != UnityWebRequest.Result.Success)
                        {
                            DTIOLog.Warn("Drone combat audio load failed cue=" + pair.Key + " file=" + pair.Value.Files[i] + " error=" + request.error);
                            continue;
                        }
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                        if (clip != null)
                        {
                            clip.name = Path.GetFileNameWithoutExtension(pair.Value.Files[i]);
                            clips[i] = clip;
                        }
                    }
                }
                // Every defined cue gets an entry, so the logged count is the number of cues, not
                // the number of clips that loaded.
                Loaded[pair.Key] = clips;
            }
            loading = false;
            ready = true;
            loadCoroutine = null;
            DTIOLog.Evidence("combat-audio-load state=ready cues=" + Loaded.Count + " source=drone-spatial infection=in-head");
            // Replays the queued requests now that clips exist.
            FlushPending();
        }

        /// <summary>
        /// When the queue already holds 12 entries, the oldest is dropped before the new one is
        /// added, so the newest 12 requests survive.
        /// </summary>
        private static void QueuePending(DTIODroneCombatSoundCue cue, EntityDrone drone, bool insideHead)
        {
            while (Pending.Count >= MaximumPendingCues)
            {
                Pending.Dequeue();
            }
            Pending.Enqueue(new PendingCue
            {
                Cue = cue,
                DroneEntityId = drone != null ? drone.entityId : -1,
                InsideHead = insideHead
            });
        }

        private static void FlushPending()
        {
            while (Pending.Count > 0)
            {
                PendingCue pending = Pending.Dequeue();
                // Spatial cues whose drone is no longer in the world are dropped. In-head cues go
                // on to PlayLoaded without a drone.
                EntityDrone drone = pending.InsideHead ? null : ResolveDrone(pending.DroneEntityId);
                if (pending.InsideHead || drone != null)
                {
                    PlayLoaded(pending.Cue, drone, pending.InsideHead);
                }
            }
        }

        /// <summary>
        /// Drops the cue silently when it has no loaded clips or played less than its
        /// MinimumInterval ago. Unscaled time is used, so pausing or time scale does not change
        /// throttling. Example: ThreatDetected played at 10.0 s; a request at 11.2 s (1.2 &lt; 1.5)
        /// is dropped, and one at 11.6 s plays.
        /// </summary>
        private static void PlayLoaded(DTIODroneCombatSoundCue cue, EntityDrone drone, bool insideHead)
        {
            CueDefinition definition;
            AudioClip[] clips;
            if (!Definitions.TryGetValue(cue, out definition) || !Loaded.TryGetValue(cue, out clips) || clips == null || clips.Length == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            float last;
            if (LastPlayedAt.TryGetValue(cue, out last) && now - last < definition.MinimumInterval)
            {
                return;
            }
            AudioClip clip = SelectClip(cue, clips);
            if (clip == null)
            {
                return;
            }
            // The timestamp is recorded only after a clip was found, so a cue whose variants all
            // failed does not hold the throttle.
            LastPlayedAt[cue] = now;
            float volume = definition.Volume * MasterVolume;
            if (insideHead)
            {
                Audio.Manager.PlayXUiSound(clip, volume);
                return;
            }
            AudioSource emitter = GetOrCreateEmitter(drone);
            if (emitter != null)
            {
                emitter.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// Starts at the stored cursor and walks forward with wraparound, skipping null slots, then
        /// stores the slot after the one returned. Example with three variants where the second
        /// failed: cursor 0 returns variant 0 and stores 1; the next call skips 1, returns 2 and
        /// stores 0. Returns null only if every slot is null.
        /// </summary>
        private static AudioClip SelectClip(DTIODroneCombatSoundCue cue, AudioClip[] clips)
        {
            int cursor;
            if (!VariantCursor.TryGetValue(cue, out cursor))
            {
                cursor = 0;
            }
            for (int offset = 0; offset < clips.Length; offset++)
            {
                int index = (cursor + offset) % clips.Length;
                if (clips[index] == null)
                {
                    continue;
                }
                VariantCursor[cue] = (index + 1) % clips.Length;
                return clips[index];
            }
            return null;
        }

        /// <summary>
        /// Reuses the drone's emitter while it still exists. Unity's null check also treats a
        /// destroyed source as null, such as one destroyed along with its drone, and that stale
        /// entry is replaced.
        /// </summary>
        private static AudioSource GetOrCreateEmitter(EntityDrone drone)
        {
            if (drone == null || drone.transform == null)
            {
                return null;
            }
            AudioSource existing;
            if (Emitters.TryGetValue(drone.entityId, out existing) && existing != null)
            {
                return existing;
            }
            Emitters.Remove(drone.entityId);

            GameObject emitterObject = new GameObject("DTIO_DroneCombatAudio");
            emitterObject.hideFlags = HideFlags.DontSave;
            // Parented at the drone's origin so the sound follows the drone.
            emitterObject.transform.SetParent(drone.transform, false);
            emitterObject.transform.localPosition = Vector3.zero;
            existing = emitterObject.AddComponent<AudioSource>();
            existing.playOnAwake = false;
            existing.loop = false;
            // Fully 3D with no Doppler pitch shift, and linear rolloff between the spatial
            // distances.
            existing.spatialBlend = 1.0f;
            existing.dopplerLevel = 0f;
            existing.rolloffMode = AudioRolloffMode.Linear;
            existing.minDistance = SpatialMinimumDistance;
            existing.maxDistance = SpatialMaximumDistance;
            existing.priority = 96;
            Emitters[drone.entityId] = existing;
            return existing;
        }

        /// <summary>
        /// Ids of zero or below, including the -1 in-head marker, never resolve. An entity that is
        /// not a drone yields null.
        /// </summary>
        private static EntityDrone ResolveDrone(int entityId)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || entityId <= 0)
            {
                return null;
            }
            return world.GetEntity(entityId) as EntityDrone;
        }

        /// <summary>
        /// Stops the load first, so a half-finished coroutine cannot later set ready or fill
        /// Loaded. Clips and emitter objects are destroyed and all caches and flags reset.
        /// Registration and the audio path remain, so the next GameStartDone reloads.
        /// </summary>
        private static void Release()
        {
            if (loadCoroutine != null && GameManager.Instance != null)
            {
                GameManager.Instance.StopCoroutine(loadCoroutine);
            }
            foreach (AudioClip[] clips in Loaded.Values)
            {
                if (clips == null)
                {
                    continue;
                }
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null)
                    {
                        UnityEngine.Object.Destroy(clips[i]);
                    }
                }
            }
            foreach (AudioSource emitter in Emitters.Values)
            {
                if (emitter != null)
                {
                    UnityEngine.Object.Destroy(emitter.gameObject);
                }
            }
            Loaded.Clear();
            VariantCursor.Clear();
            LastPlayedAt.Clear();
            Emitters.Clear();
            Pending.Clear();
            loadCoroutine = null;
            loading = false;
            ready = false;
        }
    }
}
