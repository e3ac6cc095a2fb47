/*
 * Stand-in for Steam's lobby API, which can't be had here. A lobby's data lives on Steam's servers,
 * so here it is kept per lobby id, where every copy of one Lobby sees it.
 */
using System.Collections.Generic;

namespace Steamworks
{
    public enum Result { OK = 1, Fail = 2 }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private static readonly Dictionary<ulong, Dictionary<string, string>> Lobbies =
            new Dictionary<ulong, Dictionary<string, string>>();

        private readonly ulong id;

        public Lobby(ulong id) => this.id = id;

        private Dictionary<string, string> Data =>
            Lobbies.TryGetValue(id, out var data) ? data : Lobbies[id] = new Dictionary<string, string>();

        // An unset key reads as "".
        public string GetData(string key) => Data.TryGetValue(key, out var value) ? value : "";

        public bool SetData(string key, string value)
        {
            Data[key] = value;
            return true;
        }
    }
}
