/*
 * Plays the mod's interface sound cues on clients, loading WAV files from the mod's
 * Resources/UIAudio folder. Register stores that folder and hooks game start, world shutdown and
 * game shutdown. Game start, or a Play call made before loading has finished, starts one coroutine
 * that loads every cue's files. The shutdown events stop that coroutine, destroy the clips and
 * clear all state. Until loading is done, requested cues wait in a small queue that is played when
 * loading completes. Each cue has its own volume, minimum repeat interval and a rotating set of
 * file variants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOUISoundRuntime
    {
        /// <summary>
        /// Multiplies every cue's volume; for example, Click plays at 0.42 × 0.7 = 0.294.
        /// </summary>
        private const float MasterVolume = 0.7f;
        /// <summary>
        /// Once this many cues are waiting, the oldest is discarded to make room for the newest.
        /// </summary>
        private const int MaxPendingCues = 8;

        /// <summary>
        /// Volume is clamped to 0..1 and a negative interval becomes 0. Several files make variants
        /// that are played in turn.
        /// </summary>
        private sealed class CueDefinition
        {
            internal readonly string[] Files;
            internal readonly float Volume;
            internal readonly float MinimumInterval;

            internal CueDefinition(float volume, float minimumInterval, params string[] files)
            {
                Files = files;
                Volume = Mathf.Clamp01(volume);
                MinimumInterval = Mathf.Max(0f, minimumInterval);
            }
        }

        private static readonly Dictionary<DTIOUISoundCue, CueDefinition> Definitions = new Dictionary<DTIOUISoundCue, CueDefinition> {
            { DTIOUISoundCue.Click, new CueDefinition(0.42f, 0.04f, "dtio_ui_click.wav") },
            { DTIOUISoundCue.Select, new CueDefinition(0.46f, 0.04f, "dtio_ui_select.wav") },
            { DTIOUISoundCue.ToggleOn, new CueDefinition(0.46f, 0.06f, "dtio_ui_toggle_on.wav") },
            { DTIOUISoundCue.ToggleOff, new CueDefinition(0.46f, 0.06f, "dtio_ui_toggle_off.wav") },
            { DTIOUISoundCue.PanelOpen, new CueDefinition(0.52f, 0.12f, "dtio_ui_panel_open.wav") },
            { DTIOUISoundCue.PanelClose, new CueDefinition(0.52f, 0.12f, "dtio_ui_panel_close.wav") },
            { DTIOUISoundCue.CommandSent, new CueDefinition(0.5f, 0.06f, "dtio_ui_command_sent.wav", "dtio_ui_command_sent_2.wav") },
            { DTIOUISoundCue.Success, new CueDefinition(0.5f, 0.08f, "dtio_ui_success.wav", "dtio_ui_success_2.wav") },
            { DTIOUISoundCue.Rejected, new CueDefinition(0.42f, 0.08f, "dtio_ui_rejected.wav") },
            { DTIOUISoundCue.Error, new CueDefinition(0.3f, 0.1f, "dtio_ui_error.wav") },
            { DTIOUISoundCue.AmmoLoad, new CueDefinition(0.52f, 0.08f, "dtio_ui_ammo_load.wav", "dtio_ui_ammo_load_2.wav") },
            { DTIOUISoundCue.AmmoUnload, new CueDefinition(0.5f, 0.08f, "dtio_ui_ammo_unload.wav") },
            { DTIOUISoundCue.ModuleInstall, new CueDefinition(0.54f, 0.08f, "dtio_ui_module_install.wav") },
            { DTIOUISoundCue.ModuleRemove, new CueDefinition(0.54f, 0.08f, "dtio_ui_module_remove.wav") },
            { DTIOUISoundCue.Repair, new CueDefinition(0.52f, 0.08f, "dtio_ui_repair.wav") },
            { DTIOUISoundCue.CoreInstall, new CueDefinition(0.3f, 0.1f, "dtio_ui_core_install.wav") },
            { DTIOUISoundCue.CoreRemove, new CueDefinition(0.3f, 0.1f, "dtio_ui_core_remove.wav") },
            { DTIOUISoundCue.RenameSave, new CueDefinition(0.48f, 0.08f, "dtio_ui_rename_save.wav") },
            { DTIOUISoundCue.RulesApply, new CueDefinition(0.52f, 0.1f, "dtio_ui_rules_apply.wav") }
        };

        /// <summary>
        /// Each array has one slot per file of the cue's definition. A slot stays null when its
        /// file is missing or fails to load.
        /// </summary>
        private static readonly Dictionary<DTIOUISoundCue, AudioClip[]> Loaded = new Dictionary<DTIOUISoundCue, AudioClip[]>();
        /// <summary>
        /// Holds the index of the next variant to try for each cue.
        /// </summary>
        private static readonly Dictionary<DTIOUISoundCue, int> VariantCursor = new Dictionary<DTIOUISoundCue, int>();
        /// <summary>
        /// Holds the unscaled time of each cue's last actual playback; skipped calls do not update
        /// it.
        /// </summary>
        private static readonly Dictionary<DTIOUISoundCue, float> LastPlayedAt = new Dictionary<DTIOUISoundCue, float>();
        private static readonly Queue<DTIOUISoundCue> Pending = new Queue<DTIOUISoundCue>();

        private static string audioRoot = string.Empty;
        private static Coroutine loadCoroutine;
        private static bool registered;
        private static bool loading;
        private static bool ready;
        /// <summary>
        /// Not reset by Release, so the missing-folder warning appears at most once per process.
        /// </summary>
        private static bool missingRootReported;

        /// <summary>
        /// Only the first call with a non-null mod takes effect. Later calls cannot change the
        /// folder or add a second set of handlers.
        /// </summary>
        internal static void Register(Mod mod)
        {
            if (registered || mod == null) {
                return;
            }

            registered = true;
            audioRoot = System.IO.Path.Combine(mod.Path, "Resources", "UIAudio");
            ModEvents.GameStartDone.RegisterHandler(OnGameStartDone);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// Does nothing for None, on a dedicated server, or before Register.
        /// </summary>
        internal static void Play(DTIOUISoundCue cue)
        {
            if (cue == DTIOUISoundCue.None || GameManager.IsDedicatedServer || !registered) {
                return;
            }

            // WarmUp does nothing while a load is already running, so repeated early calls only
            // queue their cues.
            if (!ready) {
                QueuePending(cue);
                WarmUp();
                return;
            }

            PlayLoaded(cue);
        }

        /// <summary>
        /// Only a change of state makes a sound. Rejected plays the Rejected cue, UnknownResult
        /// plays Error, and every other state is silent.
        /// </summary>
        internal static void PlayCommandResult(DTIOOperationPanelCommandState previous, DTIOOperationPanelCommandState current)
        {
            if (previous == current) {
                return;
            }

            if (current == DTIOOperationPanelCommandState.Rejected) {
                Play(DTIOUISoundCue.Rejected);
                return;
            }
            if (current == DTIOOperationPanelCommandState.UnknownResult) {
                Play(DTIOUISoundCue.Error);
            }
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

        private static void WarmUp()
        {
            if (ready || loading || GameManager.IsDedicatedServer || GameManager.Instance == null) {
                return;
            }

            // A missing folder also clears the queue, so cues asked for before the check never
            // play.
            if (string.IsNullOrEmpty(audioRoot) || !System.IO.Directory.Exists(audioRoot)) {
                if (!missingRootReported) {
                    missingRootReported = true;
                    DTIOLog.Warn("UI audio directory is missing path=" + audioRoot);
                }
                Pending.Clear();
                return;
            }

            // loading is set before the coroutine starts, so WarmUp cannot start a second load.
            loading = true;
            loadCoroutine = GameManager.Instance.StartCoroutine(LoadAll());
        }

        /// <summary>
        /// Files load one request at a time, each waited on by yield. Every defined cue gets an
        /// entry in Loaded, even when all of its slots stay null.
        /// </summary>
        private static IEnumerator LoadAll()
        {
            foreach (KeyValuePair<DTIOUISoundCue, CueDefinition> pair in Definitions) {
                string[] files = pair.Value.Files;
                AudioClip[] clips = new AudioClip[files.Length];
                for (int i = 0; i < files.Length; i++) {
                    string path = System.IO.Path.Combine(audioRoot, files[i]);
                    if (!System.IO.File.Exists(path)) {
                        DTIOLog.Warn("UI audio file is missing cue=" + pair.Key + " path=" + path);
                        continue;
                    }

                    // Uri.AbsoluteUri turns the local path into a file URI for the web request.
                    using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV)) {
                        yield return request.SendWebRequest();
                        if (request.result != UnityWebRequest.Result.Success) {
                            DTIOLog.Warn("UI audio load failed cue=" + pair.Key + " file=" + files[i] + " error=" + request.error);
                            continue;
                        }

                        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                        if (clip != null) {
                            clip.name = System.IO.Path.GetFileNameWithoutExtension(files[i]);
                            clips[i] = clip;
                        }
                    }
                }
                Loaded[pair.Key] = clips;
            }

            // The queue is replayed in order, but within one frame the per-cue interval still
            // applies. Two queued Clicks therefore play once, because both see the same
            // unscaledTime and 0 is less than 0.04.
            loading = false;
            ready = true;
            loadCoroutine = null;
            DTIOLog.OperationPanel("audio-load", "state=ready cues=" + Loaded.Count + " root=" + audioRoot);
            while (Pending.Count > 0) {
                PlayLoaded(Pending.Dequeue());
            }
        }

        private static void QueuePending(DTIOUISoundCue cue)
        {
            if (Pending.Count >= MaxPendingCues) {
                Pending.Dequeue();
            }
            Pending.Enqueue(cue);
        }

        /// <summary>
        /// Returns silently for cues that are not defined or not loaded. It enforces the per-cue
        /// minimum interval, then picks the next non-null variant.
        /// </summary>
        private static void PlayLoaded(DTIOUISoundCue cue)
        {
            CueDefinition definition;
            AudioClip[] clips;
            if (!Definitions.TryGetValue(cue, out definition) || !Loaded.TryGetValue(cue, out clips) || clips == null || clips.Length == 0) {
                return;
            }

            float now = Time.unscaledTime;
            float lastPlayed;
            if (LastPlayedAt.TryGetValue(cue, out lastPlayed) && now - lastPlayed < definition.MinimumInterval) {
                return;
            }

            int cursor;
            if (!VariantCursor.TryGetValue(cue, out cursor)) {
                cursor = 0;
            }

            AudioClip selected = null;
            // The search starts at the cursor and wraps around, skipping null slots. For example,
            // with files [a, null] and a cursor of 1, offset 0 hits null, offset 1 picks a, and
            // the cursor becomes 1 again.
            for (int offset = 0; offset < clips.Length; offset++) {
                int index = (cursor + offset) % clips.Length;
                if (clips[index] != null) {
                    selected = clips[index];
                    VariantCursor[cue] = (index + 1) % clips.Length;
                    break;
                }
            }

            // If every slot is null, nothing plays and the last-played time stays unchanged.
            if (selected == null) {
                return;
            }

            LastPlayedAt[cue] = now;
            Audio.Manager.PlayXUiSound(selected, definition.Volume * MasterVolume);
        }

        /// <summary>
        /// Resets loading state so the next WarmUp reloads from disk. registered and audioRoot are
        /// kept, so the event handlers stay in place.
        /// </summary>
        private static void Release()
        {
            if (loadCoroutine != null && GameManager.Instance != null) {
                GameManager.Instance.StopCoroutine(loadCoroutine);
            }

            foreach (AudioClip[] clips in Loaded.Values) {
                if (clips == null) {
                    continue;
                }
                for (int i = 0; i < clips.Length; i++) {
                    if (clips[i] != null) {
                        UnityEngine.Object.Destroy(clips[i]);
                    }
                }
            }

            Loaded.Clear();
            VariantCursor.Clear();
            LastPlayedAt.Clear();
            Pending.Clear();
            loadCoroutine = null;
            loading = false;
            ready = false;
        }
    }
}
