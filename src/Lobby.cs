/*
 * Keeps a lobby's player list and game settings in step between the host and its clients over
 * Mirror, then hands both to Game when the host starts. Every instance sends its stored player
 * name to the server on Start. The server records each name once per connection. It sends the
 * joiner the full list, its own index and the settings, and broadcasts the new name to all
 * clients. Settings change only through the host's UI handlers, which update the server-side
 * Setting and mirror each value to clients by ClientRpc.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Linq;
using TMPro;
using UnityEngine.UI;

public class Lobby : NetworkBehaviour
{
    [SerializeField] private Game gameScr;

    [SerializeField] private Transform playerItemHolder;
    [SerializeField] private GameObject playerItemPrefab;

    [SerializeField] private GameObject noInputFilter;
    [SerializeField] private GameObject startGameBtn;

    [SerializeField] private GameObject[] gameModeActives;
    [SerializeField] private Toggle subsToggle, verbToggle, adjToggle, rundenToggle;
    [SerializeField] private TMP_InputField anzRundenInp;
    /// <summary>
    /// Created only on the server in Start and null on clients; only the server sends it out,
    /// through NewPlayerTRPC.
    /// </summary>
    private Setting setting;

    /// <summary>
    /// Parallel lists: index i of playerNames and playerItems is the player with ID i, the ID each
    /// joiner receives from NewPlayerTRPC.
    /// </summary>
    List<string> playerNames = new List<string>();
    List<PlayerItem> playerItems = new List<PlayerItem>();
    /// <summary>
    /// Server-side record of connections that already added a player, so a repeated NewPlayerCMD
    /// from the same connection adds nothing.
    /// </summary>
    private readonly HashSet<NetworkConnectionToClient> registeredConnections = new HashSet<NetworkConnectionToClient>();

    private void Start()
    {
        startGameBtn.SetActive(isServer);
        noInputFilter.SetActive(!isServer);
        if (isServer)
        {
            setting = new Setting();
        }
        // Runs on every instance, host included, so each one registers its own name with the
        // server.
        NewPlayerCMD(PlayerPrefs.GetString("playerName"));
    }

#region Sync Player

    [Command (requiresAuthority = false)]
    private void NewPlayerCMD(string _name, NetworkConnectionToClient _sender = null)
    {
        // A null sender skips the duplicate check; HashSet.Add returns false for a connection seen
        // before.
        if (_sender != null && !registeredConnections.Add(_sender)) { return; }

        playerNames.Add(_name);
        PlayerItem _pi = Instantiate(playerItemPrefab, playerItemHolder).GetComponent<PlayerItem>();
        _pi.ChangeText(_name);
        playerItems.Add(_pi);

        // The new player's ID is its index, Count - 1; e.g. the third name added gets ID 2. The
        // full list is sent first, so a new client already holds its own entry when the broadcast
        // reaches it, and NewPlayerRPC only overwrites it.
        NewPlayerTRPC(_sender, playerNames.Count -1, playerNames.ToArray(), setting);
        NewPlayerRPC(_name, playerNames.Count - 1);
    }

    [TargetRpc]
    private void NewPlayerTRPC(NetworkConnection target, int _playerID, string[] _playerNames, Setting _setting) 
    {
        gameScr.SetPlayerID(_playerID);
        // Overwrites indices the client already has and appends missing ones, so entries 0 to
        // Length - 1 match the server's array.
        for (int i = 0; i < _playerNames.Length; i++)
        {
            if (playerNames.Count <= i)
            {
                playerNames.Add(_playerNames[i]);
                PlayerItem _playerItem = Instantiate(playerItemPrefab, playerItemHolder).GetComponent<PlayerItem>();
                _playerItem.ChangeText(_playerNames[i]);
                playerItems.Add(_playerItem);
            }
            else
            {
                playerNames[i] = _playerNames[i];
                playerItems[i].ChangeText(playerNames[i]);
            }
        }
        NewPlayerSettings(_setting);
    }

    private void NewPlayerSettings(Setting _setting)
    {
        // The host's own toggles are the source of these values, so only clients copy them.
        if(isServer) { return; }
        // gameMode is used directly as an index, so every GameMode value needs a matching entry in
        // gameModeActives. Exactly the host's mode stays marked, as in SelectModeRPC.
        for (int i = 0; i < gameModeActives.Length; i++)
        {
            gameModeActives[i].SetActive(false);
        }
        gameModeActives[(int)_setting.gameMode].SetActive(true);
        subsToggle.isOn = _setting.substantiveErlaubt;
        verbToggle.isOn = _setting.verbenErlaubt;
        adjToggle.isOn = _setting.adjektiveErlaubt;
        rundenToggle.isOn = _setting.rundenVorgegeben;
        anzRundenInp.text = _setting.rundenAnz.ToString() ;
    }

    [ClientRpc]
    private void NewPlayerRPC(string _name, int _playerID)
    {
        // The host already added this player in NewPlayerCMD.
        if (isServer) { return; }

        // An ID already present overwrites that slot.
        if (_playerID < playerNames.Count)
        {
            playerNames[_playerID] = _name;
            playerItems[_playerID].ChangeText(_name);
        }
        else
        {

            // If IDs were skipped, blank slots are added first so the name lands at its ID; e.g.
            // with 2 entries and ID 4, blanks go at 2 and 3 and the name at 4.
            for (int i = playerNames.Count; i < _playerID; i++)
            {
                playerNames.Add("");
                PlayerItem _playerItem = Instantiate(playerItemPrefab, playerItemHolder).GetComponent<PlayerItem>();
                _playerItem.ChangeText("");
                playerItems.Add(_playerItem);
            }


            playerNames.Add(_name);
            PlayerItem _pi = Instantiate(playerItemPrefab, playerItemHolder).GetComponent<PlayerItem>();
            _pi.ChangeText(_name);
            playerItems.Add(_pi);
        }
    }
    #endregion

    #region Settings
    /// <summary>
    /// Takes the mode as an int and casts it to GameMode; the same value indexes gameModeActives.
    /// </summary>
    public void SelectMode(int _gameMode)
    {
        setting.gameMode = (GameMode)_gameMode;
        SelectModeRPC((GameMode)_gameMode);
    }

    [ClientRpc]
    private void SelectModeRPC(GameMode _gameMode)
    {
        // Runs on the host and on all clients alike, leaving only the chosen mode's object active.
        for (int i = 0; i < gameModeActives.Length; i++)
        {
            gameModeActives[i].SetActive(false);
        }
        gameModeActives[(int)_gameMode].SetActive(true);
    }

    /// <summary>
    /// Host-only handler. At least one of nouns, verbs and adjectives stays allowed: if turning
    /// nouns off would leave none, verbs are switched back on and sent to clients before the noun
    /// state.
    /// </summary>
    public void SubsToggle(bool _an)
    {
        if (!isServer) { return; }
        setting.substantiveErlaubt = _an;

        if(!setting.adjektiveErlaubt && !setting.substantiveErlaubt && !setting.verbenErlaubt)
        {
            verbToggle.isOn = true;
            setting.verbenErlaubt = true;
            VerbToggleRPC(true);
        }
        SubToggleRPC(setting.substantiveErlaubt);
    }

    [ClientRpc]
    private void SubToggleRPC(bool _an)
    {
        // The host's toggle already shows the value, so only clients apply it.
        if (isServer) { return; }
        subsToggle.isOn = _an;
    }
    
    public void VerbToggle(bool _an)
    {
        if (!isServer) { return; }
        setting.verbenErlaubt = _an;

        // Here and in AdjToggle the fallback is nouns; e.g. with nouns and adjectives off, turning
        // verbs off turns nouns back on.
        if (!setting.adjektiveErlaubt && !setting.substantiveErlaubt && !setting.verbenErlaubt)
        {
            subsToggle.isOn = true;
            setting.substantiveErlaubt = true;
            SubToggleRPC(true);
        }
        VerbToggleRPC(setting.verbenErlaubt);
    }

    [ClientRpc]
    private void VerbToggleRPC(bool _an)
    {
        if (isServer) { return; }
        verbToggle.isOn = _an;
    }

    public void AdjToggle(bool _an)
    {
        if (!isServer) { return; }
        setting.adjektiveErlaubt = _an;

        if (!setting.adjektiveErlaubt && !setting.substantiveErlaubt && !setting.verbenErlaubt)
        {
            subsToggle.isOn = true;
            setting.substantiveErlaubt = true;
            SubToggleRPC(true);
        }
        AdjToggleRPC(setting.adjektiveErlaubt);
    }

    [ClientRpc]
    private void AdjToggleRPC(bool _an)
    {
        if (isServer) { return; }
        adjToggle.isOn = _an;
    }

    /// <summary>
    /// Only stores the flag; the round count itself is read from the input field in StartGame.
    /// </summary>
    public void RundenToggle(bool _an)
    {
        if (!isServer) { return; }
        setting.rundenVorgegeben = _an;
        RundenToggleRPC(_an);
    }

    [ClientRpc]
    private void RundenToggleRPC(bool _an)
    {
        if (isServer) { return; }
        rundenToggle.isOn = _an;
    }

    /// <summary>
    /// Clients receive the field's text as it stands; it is parsed into a number only in StartGame.
    /// </summary>
    public void InputRundenChanged(string _input)
    {
        if (!isServer) { return; }
        InputRundenChangedRPC(anzRundenInp.text);
    }

    [ClientRpc]
    private void InputRundenChangedRPC(string _input)
    {
        if(isServer) {  return; }
        anzRundenInp.text = _input;
    }

    public void StartGame()
    {
        // A failed parse leaves 0. Abs turns a negative entry positive, e.g. "-5" becomes 5. With
        // fixed rounds a count below 1 is raised to 1, so "abc" gives 1 round; without fixed
        // rounds it stays 0.
        int.TryParse(anzRundenInp.text, out int _runden);
        setting.rundenAnz = Mathf.Abs(_runden);
        if (setting.rundenVorgegeben && setting.rundenAnz < 1)
        {
            setting.rundenAnz = 1;
        }

        // Passes a new array of the names in ID order together with the host's Setting.
        gameScr.StartGame(playerNames.ToArray(), setting);
    }
    #endregion
}
