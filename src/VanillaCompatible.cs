/*
 * Decides once, at the first main-menu start, whether every BepInEx-loaded plugin opts in through
 * assembly metadata, and stores the answer in LobbyTag.Clear. Two lobby patches read that flag and
 * force the dmods key to the vanilla marker. Until the menu check runs, Clear is false and both
 * patches leave lobby data unchanged.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace VanillaCompatible
{
    // Clears the dmods marker from the lobby's metadata when every loaded plugin is
    // vanilla-compatible.
    [BepInPlugin(Guid, Name, ModVersion.Value)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            var harmony = new Harmony(Guid);

            // Each patch class is applied on its own, so one that fails to patch is logged and the
            // others still apply.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: false).Length == 0) continue;

                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError($"Failed to apply {type.Name}: {e.Message}"); }
            }

            Log.LogInfo($"Loaded {Name} v{ModVersion.Value}.");
        }

        public const string Guid = "talvitor.vanillacompatible";
        public const string Name = "Vanilla Compatible";
        public const string MetadataKey = "VanillaCompatible";

        /// <summary>
        /// True only for an AssemblyMetadata entry with this key whose value is "true" in any case:
        /// "TRUE" passes, "yes" or a missing entry fails.
        /// </summary>
        public static bool IsVanillaCompatible(Assembly assembly) =>
            assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Any(m => m.Key == MetadataKey && string.Equals(m.Value, "true", StringComparison.OrdinalIgnoreCase));
    }

    internal static class ModVersion
    {
        public const string Value = "1.0.0";
        public const string Numeric = "1.0.0";
    }

    internal static class LobbyTag
    {
        internal const string Key = "dmods";     // mods' marker key
        internal const string Vanilla = "f";     // the vanilla marker
        /// <summary>
        /// Defaults to false, so a lobby created before the menu check keeps the game's own value.
        /// </summary>
        internal static bool Clear;              // decided from vanilla compatibility at startup
    }

    // Writes the vanilla marker on a newly created lobby once every plugin is vanilla-compatible.
    [HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyCreated")]
    internal static class LobbyCreatedPatch
    {
        /// <summary>
        /// Runs after the other postfixes on this method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Result result, Lobby lobby)
        {
            try
            {
                // The GetData check skips a write when the marker is already set; a write here
                // also passes through LobbySetDataPatch.
                if (LobbyTag.Clear && result == Result.OK && lobby.GetData(LobbyTag.Key) != LobbyTag.Vanilla)
                    lobby.SetData(LobbyTag.Key, LobbyTag.Vanilla);
            }
            catch (Exception e) { Plugin.Log.LogError($"LobbyCreatedPatch: {e}"); }
        }
    }

    // Replaces any value written to the dmods key with the vanilla marker.
    [HarmonyPatch(typeof(Lobby), nameof(Lobby.SetData))]
    internal static class LobbySetDataPatch
    {
        private static void Prefix(string key, ref string value)
        {
            // Other keys, and every key while Clear is false, pass through unchanged.
            if (LobbyTag.Clear && key == LobbyTag.Key) value = LobbyTag.Vanilla;
        }
    }

    [HarmonyPatch(typeof(MenuManager), "Start")]
    internal static class MainMenuStartPatch
    {
        private static bool done;

        /// <summary>
        /// Runs once: every loaded plugin whose assembly hasn't opted in through
        /// Plugin.MetadataKey counts as modded, and the marker is cleared only when there are none.
        /// </summary>
        private static void Postfix()
        {
            // The flag is set before the check, so the decision is made only once, even if the
            // check throws.
            if (done) return;
            done = true;

            try
            {
                // Maps each file path, compared case-insensitively, to the first assembly loaded
                // from it; dynamic assemblies have no file and are skipped.
                var loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic)
                    .GroupBy(a => SafeLocation(a), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // A plugin counts as modded if no loaded assembly matches its path or its assembly
                // has not opted in.
                var modded = Chainloader.PluginInfos.Values
                    .Where(p => !loaded.TryGetValue(p.Location ?? "", out var a) || !Plugin.IsVanillaCompatible(a))
                    .Select(p => $"{p.Metadata.Name} ({p.Metadata.GUID})")
                    .ToList();

                // With no modded plugins the marker is cleared; on an exception Clear stays false.
                LobbyTag.Clear = modded.Count == 0;

                Plugin.Log.LogInfo(LobbyTag.Clear
                    ? "All plugins are vanilla-compatible; hosted lobbies will show as vanilla."
                    : $"Plugins not marked vanilla-compatible: {string.Join(", ", modded)}; leaving the lobby's modded flag alone.");
            }
            catch (Exception e) { Plugin.Log.LogError($"MainMenuStartPatch: {e}"); }
        }

        private static string SafeLocation(Assembly a)
        {
            // Location can throw for some assemblies, so an empty string is used instead.
            try { return a.Location ?? ""; }
            catch { return ""; }
        }
    }
}
