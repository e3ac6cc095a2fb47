/*
 * Drives the plugin through the stubs as the host and game would. The static constructor runs
 * Awake once with console output captured. MenuCheck resets the menu patch's decision, refills
 * Chainloader.PluginInfos and calls MenuManager.Start. Created passes a new lobby to the
 * lobby-created hook, and the tests then read the lobby's "dmods" data or the captured log.
 * Because the Lobby stub keeps data per id in a static dictionary, each lobby takes a fresh id
 * from lastLobby, so no test sees another's data.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using VanillaCompatible;
using Xunit;

// A plugin whose assembly (this one) has not opted in.
[BepInPlugin("test.modded", "Modded", "1.0")]
public class ModdedPlugin : BaseUnityPlugin { }

// The patches and the decision are process-wide, so every test is in this one class and none runs
// in parallel; each sets the state it needs.
public class PluginTests
{
    /// <summary>
    /// Console.SetOut is process-wide, so every ManualLogSource line from any test lands here.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    private static readonly string AwakeLog;
    private static ulong lastLobby;

    // As the host does: the plugin is created and its Awake applies the patches, once.
    static PluginTests()
    {
        Console.SetOut(Log);
        typeof(Plugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Plugin(), null);
        // Snapshot taken before any MenuCheck clears the builder, so the Awake message stays
        // checkable by later tests.
        AwakeLog = Log.ToString();
    }

    private static PluginInfo Info(Type type, string location) =>
        new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = location };

    // Runs a fresh menu check with this plugin and the others given; returns what it logged.
    private static string MenuCheck(params PluginInfo[] others)
    {
        // Without resetting this private static flag the menu check would not run again after its
        // first call, as MenuCheckDecidesOnce shows.
        typeof(Plugin).Assembly.GetType("VanillaCompatible.MainMenuStartPatch")
            .GetField("done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Chainloader.PluginInfos.Clear();
        // The plugin's own entry is first, at its real assembly path, so an empty others means
        // only this plugin is loaded.
        foreach (var info in others.Prepend(Info(typeof(Plugin), typeof(Plugin).Assembly.Location)))
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
        // Clearing first makes the returned text hold only this check's output.
        Log.GetStringBuilder().Clear();
        new MenuManager().Start();
        return Log.ToString();
    }

    private static Lobby Created(Result result)
    {
        // Pre-increment gives ids 1, 2, 3 and so on, never reusing one.
        var lobby = new Lobby(++lastLobby);
        new GameNetworkManager().SteamMatchmaking_OnLobbyCreated(result, lobby);
        return lobby;
    }

    [Fact]
    public void AwakeAppliesEveryPatchAndLogs()
    {
        // Counts patched methods across every Harmony instance in the process.
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("Loaded Vanilla Compatible v1.0.0.", AwakeLog);
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("TRUE", true)]
    [InlineData("yes", false)]
    [InlineData(null, false)]
    public void OptInNeedsMetadataTrueInAnyCase(string value, bool expected)
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OptIn"), AssemblyBuilderAccess.Run);
        // The null case leaves the assembly with no metadata attribute at all.
        if (value != null)
            assembly.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(AssemblyMetadataAttribute).GetConstructor(new[] { typeof(string), typeof(string) }),
                new object[] { Plugin.MetadataKey, value }));
        Assert.Equal(expected, Plugin.IsVanillaCompatible(assembly));
    }

    [Fact]
    public void MenuCheckClearsWhenEveryPluginOptedIn()
    {
        Assert.Contains("All plugins are vanilla-compatible", MenuCheck());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MenuCheckLeavesLobbyAloneForAModdedPlugin(bool unknownPath)
    {
        // With a path that has no file, the same log line is still expected.
        var location = unknownPath ? "/nowhere/Modded.dll" : typeof(ModdedPlugin).Assembly.Location;
        Assert.Contains("not marked vanilla-compatible: Modded (test.modded)", MenuCheck(Info(typeof(ModdedPlugin), location)));
        var lobby = Created(Result.OK);
        Assert.Equal("", lobby.GetData("dmods"));
        lobby.SetData("dmods", "t");
        Assert.Equal("t", lobby.GetData("dmods"));
    }

    [Fact]
    public void MenuCheckDecidesOnce()
    {
        MenuCheck();
        // Added after the decision; the second Start leaves the decision as it was, so the marker
        // stays "f".
        Chainloader.PluginInfos["test.modded"] = Info(typeof(ModdedPlugin), typeof(ModdedPlugin).Assembly.Location);
        new MenuManager().Start();
        Assert.Equal("f", Created(Result.OK).GetData("dmods"));
    }

    [Fact]
    public void CreatedLobbyGetsMarkerOnlyWhenResultIsOk()
    {
        MenuCheck();
        Assert.Equal("f", Created(Result.OK).GetData("dmods"));
        // A failed create leaves the key unset, which the stub reads as "".
        Assert.Equal("", Created(Result.Fail).GetData("dmods"));
    }

    [Fact]
    public void SetDataForcesOnlyTheMarkerKey()
    {
        MenuCheck();
        // This lobby skips the created hook, so the forced "f" comes from the SetData patch alone.
        var lobby = new Lobby(++lastLobby);
        lobby.SetData("dmods", "t");
        lobby.SetData("name", "mine");
        Assert.Equal("f", lobby.GetData("dmods"));
        Assert.Equal("mine", lobby.GetData("name"));
    }
}
