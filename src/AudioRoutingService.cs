/*
 * Points every AudioSource on the registered prefabs, inactive children included, at AudioMan's
 * sound-effect mixer group. Process stores each non-null prefab once in a shared static list. If
 * AudioMan.instance already exists, Process also routes the batch it was given at once.
 * OnAudioManAwake later routes the whole stored list, so prefabs registered early are caught up,
 * and ones routed before are simply set again. All messages go through three replaceable delegates
 * that default to Unity's Debug log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Brivovel.Shared
{
    /// <summary>
    /// Routes the AudioSources of the mod's prefabs to the game's sound-effect mixer group, so
    /// the game's volume settings apply to them. Prefabs processed before AudioMan exists are
    /// kept and routed once it wakes.
    /// </summary>
    public static class AudioRoutingService
    {
        private static readonly List<GameObject> s_prefabs = new List<GameObject>();
        private static Action<string> s_info = message => Debug.Log(message);
        private static Action<string> s_warning = message => Debug.LogWarning(message);
        private static Action<string> s_error = message => Debug.LogError(message);

        /// <summary>Adds a line for each routed AudioSource to the log.</summary>
        public static bool DebugLogging { get; set; }

        public static void ConfigureLogging(Action<string> info, Action<string> warning, Action<string> error)
        {
            s_info = info;
            s_warning = warning;
            s_error = error;
        }

        public static void Process(List<GameObject> prefabs)
        {
            foreach (GameObject prefab in prefabs)
                if (prefab != null && !s_prefabs.Contains(prefab))
                    s_prefabs.Add(prefab);
            // Only the batch passed in is routed now; earlier batches were routed at their own
            // call or wait for OnAudioManAwake.
            if (AudioMan.instance != null)
                Route(AudioMan.instance.m_sfxMixer, prefabs);
        }

        public static void OnAudioManAwake(AudioMan audioMan)
        {
            // A null audioMan gives Route a null mixer, so nothing is routed and only the warning
            // is logged.
            Route(audioMan != null ? audioMan.m_sfxMixer : null, s_prefabs);
        }

        private static void Route(AudioMixerGroup mixer, List<GameObject> prefabs)
        {
            if (mixer == null)
            {
                s_warning("AudioRoutingService: the game's sound-effect mixer group was not found; audio left unrouted.");
                return;
            }
            int routed = 0;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) continue;
                try
                {
                    // The true argument takes in inactive children too, so sources on disabled
                    // sub-objects are routed as well.
                    foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                    {
                        source.outputAudioMixerGroup = mixer;
                        routed++;
                        if (DebugLogging) s_info("AudioRoutingService: " + prefab.name + "/" + source.gameObject.name + " -> " + mixer.name);
                    }
                }
                catch (Exception e)
                {
                    // A failure in one prefab is logged and the loop goes on to the next; sources
                    // set before the throw stay routed and are counted.
                    s_error("AudioRoutingService: routing " + prefab.name + " failed: " + e);
                }
            }
            // prefabs.Count includes skipped null entries, so three prefabs with one null and four
            // sources log "routed 4 AudioSource(s) of 3 prefab(s)".
            s_info("AudioRoutingService: routed " + routed + " AudioSource(s) of " + prefabs.Count + " prefab(s) to " + mixer.name);
        }
    }
}
