/*
 * Hosts, joins and lists Steam lobbies and starts the matching Mirror host or client. Steam
 * answers each request later through callbacks registered in Start. A created lobby starts the
 * host and publishes the host's Steam ID under the HostAddress key. Entering a lobby makes a
 * joiner use that value as its network address. A failure at either step makes MainMenue, found
 * through the object tagged Manager, hide its loading screen.
 */
using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using Mirror;

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;

    protected Callback<LobbyCreated_t> LobbyCreated;
    protected Callback<GameLobbyJoinRequested_t> JoinRequest;
    protected Callback<LobbyEnter_t> LobbyEntered;
    [HideInInspector]
    public ulong CurrentLobbyID;
    private const string HostAdressKey = "HostAddress";
    private NetworkManager manager;

    public List<CSteamID> lobbyIDs = new List<CSteamID>();
    protected Callback<LobbyMatchList_t> LobbyList;
    protected Callback<LobbyDataUpdate_t> LobbyDataUpdated;

    private void Start()
    {
        // The first instance becomes Instance; later ones do not replace it.
        if(Instance == null)
        {
            Instance = this;
        }

        // Expects a NetworkManager on the same GameObject.
        manager = GetComponent<NetworkManager>();

        // The callback objects are kept in fields so their handlers stay registered.
        LobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        JoinRequest = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequest);
        LobbyEntered = Callback<LobbyEnter_t>.Create(OnLobbyEntered);
        LobbyList = Callback<LobbyMatchList_t>.Create(OnGetLobbyList);
        LobbyDataUpdated = Callback<LobbyDataUpdate_t>.Create(OnGetLobbyData);
    }

    public void HostLobby()
    {
        // Capacity follows the NetworkManager's connection limit; the result arrives in
        // OnLobbyCreated.
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, manager.maxConnections);
    }

    private void OnLobbyCreated(LobbyCreated_t _callback)
    {
        if(_callback.m_eResult != EResult.k_EResultOK)
        {
            GameObject.FindGameObjectWithTag("Manager").GetComponent<MainMenue>().LobbyFailed();
            return;
        }

        Debug.Log("Lobby Created");
        manager.StartHost();
        // Joiners read this key in OnLobbyEntered as their network address.
        SteamMatchmaking.SetLobbyData(new CSteamID(_callback.m_ulSteamIDLobby), HostAdressKey, SteamUser.GetSteamID().ToString());
        SteamMatchmaking.SetLobbyData(new CSteamID(_callback.m_ulSteamIDLobby), "name", SteamFriends.GetPersonaName() + "'s Lobby");
        SteamMatchmaking.SetLobbyData(new CSteamID(_callback.m_ulSteamIDLobby), "hostName", SteamFriends.GetPersonaName());
    }

    private void OnJoinRequest(GameLobbyJoinRequested_t _callback)
    {
        Debug.Log("Request to join Lobby");
        JoinLobby(_callback.m_steamIDLobby);
    }

    private void OnLobbyEntered(LobbyEnter_t _callback)
    {
        // A full or vanished lobby refuses entry, and the joiner stays in the menu.
        if(_callback.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            GameObject.FindGameObjectWithTag("Manager").GetComponent<MainMenue>().LobbyFailed();
            return;
        }
        CurrentLobbyID = _callback.m_ulSteamIDLobby;

        // The host also enters its own lobby; its server is already running, so it must not start
        // a client as well.
        if(NetworkServer.active) { return; }
        manager.networkAddress = SteamMatchmaking.GetLobbyData(new CSteamID(_callback.m_ulSteamIDLobby), HostAdressKey);
        manager.StartClient();
    }

    public void JoinLobby(CSteamID lobbyID)
    {
        GameObject.FindGameObjectWithTag("Manager").GetComponent<MainMenue>().JoinLobby();
        // The result arrives in OnLobbyEntered.
        SteamMatchmaking.JoinLobby(lobbyID);
    }

    public void GetLobbiesList()
    {
        // Previous results are dropped before each new request; OnGetLobbyList refills the list.
        if(lobbyIDs.Count > 0) { lobbyIDs.Clear(); }
        SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault);
        SteamMatchmaking.RequestLobbyList();
    }

    private void OnGetLobbyList(LobbyMatchList_t result)
    {
        for (int i = 0; i < result.m_nLobbiesMatching; i++)
        {
            CSteamID lobbyID = SteamMatchmaking.GetLobbyByIndex(i);
            lobbyIDs.Add(lobbyID);
            // Requests each lobby's metadata, such as the name set in OnLobbyCreated; it arrives
            // through the LobbyDataUpdated callback.
            SteamMatchmaking.RequestLobbyData(lobbyID);
        }
    }

    private void OnGetLobbyData(LobbyDataUpdate_t result)
    {
    }
}
