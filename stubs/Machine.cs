// Stand-in support: one player's machine, with its own scene objects, PlayerPrefs, Steam account and
// Mirror state. Several machines run in one process; every stand-in static reads Machine.Current.
using Mirror;
using Steamworks;
using UnityEngine;

public class Machine {
    public static Machine Current;
    public static readonly List<Machine> All = new();
    public static readonly Dictionary<string, Action> Scenes = new(); // scene builders, by scene name

    public readonly List<GameObject> Objects = new();
    public readonly ulong SteamID = 76561197960265729 + (ulong)All.Count;
    public readonly string PersonaName;
    internal readonly Dictionary<string, object> prefs = new();
    internal readonly List<Delegate> callbacks = new();
    internal readonly List<ulong> lobbyList = new();
    internal bool serverActive;
    internal Machine server;
    internal NetworkConnectionToClient connection; // this client's connection on the server
    internal readonly List<NetworkConnectionToClient> connections = new();

    public Machine(string _personaName) {
        PersonaName = _personaName;
        All.Add(this);
    }

    public void Run(Action _action) {
        Machine previous = Current;
        Current = this;
        try { _action(); } finally { Current = previous; }
    }

    public T Find<T>() where T : Component => (T)Find(typeof(T));
    internal Component Find(Type _type) => Objects.SelectMany(g => g.components).FirstOrDefault(_type.IsInstanceOfType);

    public static void Reset() {
        All.Clear();
        SteamMatchmaking.lobbies.Clear();
        Network.queue.Clear();
    }
}
