/*
 * Boots a BepInEx plugin. Awake detaches its own object and keeps it across scene loads, binds
 * eight config entries, reuses or creates one persistent NortaVexRuntime, and then applies the
 * assembly's Harmony patches under the plugin GUID. Instance and Runtime are static, so patches
 * and the runtime can reach the config and the logger without holding a reference. Teardown
 * happens only while the application is quitting; a destroy at any other time leaves the patches
 * and the runtime in place.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;

namespace NortaVex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class NortaVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under this id.
        /// </summary>
        internal const string PluginGuid = "alranix.repo.nortavex";
        internal const string PluginName = "NortaVex";
        internal const string PluginVersion = "2.0.7";

        private Harmony _alranixHarmony;
        /// <summary>
        /// Unity calls OnApplicationQuit before OnDestroy on quit, so this flag is how OnDestroy
        /// tells a real shutdown from any other destroy.
        /// </summary>
        private bool _alranixApplicationQuitting;

        internal ConfigEntry<bool> AlranixEnabled;
        internal ConfigEntry<bool> AlranixKeepRoomJoinable;
        internal ConfigEntry<bool> AlranixLiveJoinActiveLevels;
        internal ConfigEntry<bool> AlranixQueueDuringActiveLevels;
        internal ConfigEntry<float> AlranixWaitingLeashRadius;
        internal ConfigEntry<float> AlranixWaitingSnapCooldown;
        internal ConfigEntry<float> AlranixSceneSwitchSettleDelay;
        internal ConfigEntry<float> AlranixSceneSwitchSettleTimeout;

        internal static NortaVexPlugin Instance { get; private set; }
        internal static NortaVexRuntime Runtime { get; private set; }

        internal ManualLogSource AlranixLog => Logger;

        private void Awake()
        {
            // DontDestroyOnLoad works only on root objects, so the parent is cleared first.
            transform.parent = null;
            DontDestroyOnLoad(gameObject);
            Instance = this;

            // HideAndDontSave keeps the plugin object out of the hierarchy and out of saved
            // scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            AlranixEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Master switch for NortaVex.");

            AlranixKeepRoomJoinable = Config.Bind(
                "General",
                "KeepRoomJoinable",
                true,
                "Keeps the active multiplayer room joinable after the host starts the run.");

            AlranixLiveJoinActiveLevels = Config.Bind(
                "General",
                "LiveJoinActiveLevels",
                true,
                "Lets mid-level joiners load straight into the active scene and replay the missing live state from the host.");

            AlranixQueueDuringActiveLevels = Config.Bind(
                "WaitingRoom",
                "QueueDuringActiveLevels",
                true,
                "Parks mid-level late joiners in the Alranix holding cell and lets them enter normal play on the next scene.");

            AlranixWaitingLeashRadius = Config.Bind(
                "WaitingRoom",
                "WaitingLeashRadius",
                7.0f,
                "How far a waiting player can stray from the holding cell anchor before NortaVex snaps them back.");

            AlranixWaitingSnapCooldown = Config.Bind(
                "WaitingRoom",
                "WaitingSnapCooldown",
                0.75f,
                "Minimum delay between holding-cell snapbacks.");

            AlranixSceneSwitchSettleDelay = Config.Bind(
                "WaitingRoom",
                "SceneSwitchSettleDelay",
                1.25f,
                "Minimum amount of time NortaVex waits for a late joiner to settle before allowing the next scene switch.");

            AlranixSceneSwitchSettleTimeout = Config.Bind(
                "WaitingRoom",
                "SceneSwitchSettleTimeout",
                8.0f,
                "Maximum amount of time NortaVex will delay a scene switch while a late joiner settles.");

            // FindObjectsOfTypeAll also returns hidden and inactive objects. A runtime created by
            // an earlier Awake, which is hidden with HideAndDontSave, is therefore reused instead
            // of duplicated.
            Runtime = Resources.FindObjectsOfTypeAll<NortaVexRuntime>().FirstOrDefault();
            if (Runtime == null)
            {
                GameObject runtimeObject = new GameObject("NortaVex.Runtime");
                runtimeObject.hideFlags = HideFlags.HideAndDontSave;
                runtimeObject.transform.parent = null;
                DontDestroyOnLoad(runtimeObject);
                Runtime = runtimeObject.AddComponent<NortaVexRuntime>();
            }
            else
            {
                // A reused runtime gets the same root, persistence and hide treatment as a newly
                // created one.
                Runtime.gameObject.transform.parent = null;
                DontDestroyOnLoad(Runtime.gameObject);
                Runtime.gameObject.hideFlags = HideFlags.HideAndDontSave;
            }
            _alranixHarmony = new Harmony(PluginGuid);
            // Runtime and the config entries are assigned before any patch goes live, so a patched
            // method that reads them finds them set.
            _alranixHarmony.PatchAll();
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnApplicationQuit()
        {
            _alranixApplicationQuitting = true;
        }

        private void OnDestroy()
        {
            // Outside a quit, the patches and runtime are deliberately kept alive.
            if (!_alranixApplicationQuitting)
            {
                return;
            }

            _alranixHarmony?.UnpatchSelf();
            // Only the plugin that currently owns Instance destroys the shared runtime. Destroying
            // some other plugin object therefore cannot tear down the runtime that the active one
            // uses.
            if (ReferenceEquals(Instance, this) && Runtime != null)
            {
                UnityEngine.Object.Destroy(Runtime.gameObject);
                Runtime = null;
            }

            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }

    }
}
