// Stand-in for Steamworks.NET (a plain stand-in for Steam): each machine's account and callbacks, and
// the lobbies of all machines in this process. Callbacks run at once, with the receiver's machine current.
using UnityEngine;

namespace Steamworks {
    public record struct CSteamID(ulong m_SteamID) {
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EResult { k_EResultOK = 1 }
    public enum ELobbyType { k_ELobbyTypePublic = 2 }
    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterDefault = 1 }
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseFull = 4 }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyDataUpdate_t { }

    public class Callback<T> {
        public static Callback<T> Create(Action<T> _func) {
            Machine.Current.callbacks.Add(_func);
            return new Callback<T>();
        }

        internal static void Post(Machine _to, T _data) => _to.Run(() => {
            foreach (Action<T> f in _to.callbacks.OfType<Action<T>>().ToList()) { f(_data); }
        });
    }

    public static class SteamUser {
        public static CSteamID GetSteamID() => new(Machine.Current.SteamID);
    }

    public static class SteamFriends {
        public static string GetPersonaName() => Machine.Current.PersonaName;
    }

    public static class SteamMatchmaking {
        internal class Lobby {
            public readonly List<ulong> members = new();
            public readonly Dictionary<string, string> data = new();
            public int maxMembers;
        }
        internal static readonly Dictionary<ulong, Lobby> lobbies = new();

        /// <summary>
        /// _type is ignored here, so every lobby gets listed, and nothing is returned.
        /// Steamworks.NET returns a SteamAPICall_t, and Steam lists only public lobbies.
        /// </summary>
        public static void CreateLobby(ELobbyType _type, int _maxMembers) {
            ulong id = 109775240917000001 + (ulong)lobbies.Count;
            lobbies[id] = new Lobby { maxMembers = _maxMembers };
            Callback<LobbyCreated_t>.Post(Machine.Current, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            JoinLobby(new CSteamID(id));
        }

        // A full lobby refuses entry.
        public static void JoinLobby(CSteamID _lobby) {
            Lobby lobby = lobbies[_lobby.m_SteamID];
            EChatRoomEnterResponse response = lobby.members.Count < lobby.maxMembers ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess : EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) { lobby.members.Add(Machine.Current.SteamID); }
            Callback<LobbyEnter_t>.Post(Machine.Current, new LobbyEnter_t { m_ulSteamIDLobby = _lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
        }

        // Stands for an invite that the invitee accepts in Steam's overlay.
        public static void InviteUserToLobby(CSteamID _lobby, CSteamID _invitee) =>
            Callback<GameLobbyJoinRequested_t>.Post(Machine.All.First(m => m.SteamID == _invitee.m_SteamID), new GameLobbyJoinRequested_t { m_steamIDLobby = _lobby });

        public static void SetLobbyData(CSteamID _lobby, string _key, string _value) => lobbies[_lobby.m_SteamID].data[_key] = _value;
        public static string GetLobbyData(CSteamID _lobby, string _key) => lobbies[_lobby.m_SteamID].data.GetValueOrDefault(_key, "");

        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter _filter) { } // every lobby here is near

        /// <summary>
        /// Lists every lobby at once, with no filter or result limit, and returns nothing.
        /// Steamworks.NET returns a SteamAPICall_t here.
        /// </summary>
        public static void RequestLobbyList() {
            Machine m = Machine.Current;
            m.lobbyList.Clear();
            m.lobbyList.AddRange(lobbies.Keys);
            Callback<LobbyMatchList_t>.Post(m, new LobbyMatchList_t { m_nLobbiesMatching = (uint)m.lobbyList.Count });
        }

        public static CSteamID GetLobbyByIndex(int _index) => new(Machine.Current.lobbyList[_index]);
        public static void RequestLobbyData(CSteamID _lobby) => Callback<LobbyDataUpdate_t>.Post(Machine.Current, new LobbyDataUpdate_t());
    }
}
