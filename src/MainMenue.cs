/*
 * Runs the main menu. It keeps the player name in PlayerPrefs, where Lobby reads it later, and
 * shows a loading screen while SteamLobby hosts or joins, hiding it again when that fails.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

public class MainMenue : MonoBehaviour
{
    [SerializeField] private SteamLobby steamLobby;
    [SerializeField] private GameObject loadingScreen;

    [SerializeField] private TMP_InputField playerNameInput;
    [SerializeField] private TMP_Text versionTxt;

    private void Start()
    {
        // Going through PlayerNameChanged replaces an empty or missing name with the system user
        // name and stores it.
        string _playerName = PlayerPrefs.GetString("playerName");
        PlayerNameChanged(_playerName);
        // A random ID is stored only on the first run and kept afterwards.
        if (!PlayerPrefs.HasKey("playerID")) { PlayerPrefs.SetInt("playerID", Random.Range(0, 1000000000)); }
        versionTxt.text = "v" + Application.version;
    }

    public void PlayerNameChanged(string _name)
    {
        if(string.IsNullOrEmpty(_name)) { _name = System.Environment.UserName; }
        PlayerPrefs.SetString("playerName", _name);
        playerNameInput.text = _name;
    }

    public void StartHost()
    {
        loadingScreen.SetActive(true);
        try
        {
            // This catches only synchronous failures. Steam reports lobby creation later in a
            // callback, and SteamLobby hides the loading screen on a failure there.
            steamLobby.HostLobby();
        }
        catch
        {
            loadingScreen.SetActive(false);
        }
    }

    /// <summary>
    /// Only shows the loading screen; SteamLobby calls this before asking Steam to join.
    /// </summary>
    public void JoinLobby()
    {
        loadingScreen.SetActive(true);
    }

    public void LobbyFailed()
    {
        loadingScreen.SetActive(false);
    }
}
