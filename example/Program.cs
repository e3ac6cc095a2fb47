/*
 * Does the host's part that BepInEx, Unity and the game do, then prints the lobby's data:
 *   dotnet run --project example -- [PLUGIN.dll ...] [key=value ...]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using Steamworks.Data;

var writes = args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToList();
var dlls = args.Where(a => !a.Contains('=')).Select(p => Assembly.LoadFrom(Path.GetFullPath(p)));

// As the chainloader does: every [BepInPlugin] type of each plugin assembly, by GUID.
foreach (var assembly in dlls.Prepend(typeof(VanillaCompatible.Plugin).Assembly))
    foreach (var type in assembly.GetTypes())
        if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = assembly.Location };

// As Unity does for the plugin's component.
var plugin = new VanillaCompatible.Plugin();
typeof(VanillaCompatible.Plugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);

// As the game does.
new MenuManager().Start();
var lobby = new Lobby(1);
new GameNetworkManager().SteamMatchmaking_OnLobbyCreated(Result.OK, lobby);
Console.WriteLine($"created: dmods={lobby.GetData("dmods")}");

// As other plugins do.
foreach (var kv in writes)
{
    lobby.SetData(kv[0], kv[1]);
    Console.WriteLine($"{kv[0]}={lobby.GetData(kv[0])}");
}
