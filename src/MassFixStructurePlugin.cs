/*
 * Entry point that, on load, publishes itself and its logger through static properties, loads the
 * mod's configuration, attaches the repair runner component to its own game object, and applies
 * every Harmony patch in this assembly; unloading removes those patches again.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using MassFixStructure.Configuration;
using MassFixStructure.Core;

namespace MassFixStructure
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class MassFixStructurePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bralarix.massfixstructure";
        public const string PluginName = "MassFixStructure";
        public const string PluginVersion = "1.0.1";

        public static MassFixStructurePlugin Instance { get; private set; } = null!;
        public static ManualLogSource Log { get; private set; } = null!;

        private Harmony? _harmony;

        private void Awake()
        {
            // The patches and NetworkManager reach the plugin through these static properties, so
            // they are set before anything else runs.
            Instance = this;
            Log = Logger;

            ModConfig.Initialize(Config);

            // Attach the background execution runner
            gameObject.AddComponent<Core.MassRepairRunner>();

            try
            {
                _harmony = new Harmony(PluginGUID);
                _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
                Log.LogInfo($"{PluginName} v{PluginVersion} successfully initialized and patched.");
                Log.LogInfo("Special thanks to streamer SampleStreamer! Twitch: https://streams.example/samplestreamer | Hub: https://samplestreamer.example/site/");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch {PluginName}: {ex}");
            }
        }

        private void OnDestroy()
        {
            // Removes only patches registered under this plugin's GUID; if patching threw in Awake
            // the field is still null and nothing is undone.
            _harmony?.UnpatchAll(PluginGUID);
            Log.LogInfo($"{PluginName} unpatched and unloaded.");
        }
    }
}
