/*
 * Stand-ins for the game's classes that the plugin patches by name; the game can't be had here.
 * They do none of the game's own work and leave lobby data as it is.
 */
using Steamworks;
using Steamworks.Data;

public class GameNetworkManager
{
    public void SteamMatchmaking_OnLobbyCreated(Result result, Lobby lobby) { }
}

public class MenuManager
{
    public void Start() { }
}
