// The start: does the engine's part for several players' machines in one process. It builds the menu
// and "Game" scenes (serialized fields set by reflection, as Unity's loader does), wires their buttons,
// toggles and fields, and reads typed commands, one a line: "N command" for player N.
using System.Reflection;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program {
    /// <summary>
    /// Read when Program is first used, from the Words folder beside the program. A missing file
    /// makes that first use fail. The order matters: BuildGame hands index 0, 1 and 2 to Game's
    /// substantiveTxt, verbenTxt and adjektiveTxt.
    /// </summary>
    static readonly TextAsset[] words = new[] { "substantive", "verben", "adjektive" }
        .Select(n => new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Words", n + ".txt")))).ToArray();
    // Prefabs are assets: built outside every machine, they stay out of the scenes.
    static readonly GameObject playerItemPrefab = Script<PlayerItem>(new GameObject("PlayerItem"), "playerName").gameObject;
    static readonly GameObject playerPunktePrefab = Script<PlayerPunkteObj>(new GameObject("PlayerPunkteObj"), "playerName", "playerPunkte", "playerAddPunkte").gameObject;
    static readonly GameObject submitPrefab = Submission(new GameObject("SubmitObj")).gameObject;
    static Color[] colours; // index 0: no match; one per possible group
    static int maxConnections; // the NetworkManager's, which is also the lobby's size

    public static void Main(string[] _args) {
        // The first argument is the number of players (default 2), the second the NetworkManager's
        // maxConnections (default 100). A non-numeric argument makes int.Parse throw before any
        // machine exists.
        Setup(_args.Length > 0 ? int.Parse(_args[0]) : 2, _args.Length > 1 ? int.Parse(_args[1]) : 100);
        // Reads until end of input, where ReadLine gives null. Each result is empty or already
        // ends with a newline, so Write is used, not WriteLine.
        for (string line; (line = Console.ReadLine()) != null;) { Console.Write(Command(line)); }
    }

    public static void Setup(int _players, int _maxConnections = 100) {
        // Clears machines, Steam lobbies and queued messages, so Setup can run again, as each test
        // does, without earlier players lingering. The scene builders are overwritten below rather
        // than cleared.
        Machine.Reset();
        maxConnections = _maxConnections;
        Machine.Scenes["Menu"] = BuildMenu;
        Machine.Scenes["Game"] = BuildGame;
        // Index 0 means no match, and each further entry is one matching group. n players form at
        // most n/2 groups of two or more, so 3 players give 1 + 1 = 2 colours and 4 give 3. Entry
        // i is (1/(i+1), 1, 1), so all entries differ and Show can look each one up.
        colours = Enumerable.Range(0, 1 + _players / 2).Select(i => new Color(1f / (i + 1), 1, 1)).ToArray();
        // Machines join Machine.All in order, so player i is Machine.All[i - 1], the index Command
        // uses. Run makes the new machine current, so the menu is built into it.
        for (int i = 1; i <= _players; i++) { new Machine("Spieler " + i).Run(() => SceneManager.LoadScene("Menu")); }
    }

    // Runs one typed command, then delivers the network messages it caused; returns what it prints.
    public static string Command(string _line) {
        // Splitting into at most three parts keeps the argument's inner and edge spaces: "2 submit
        // haus " gives "2", "submit" and " haus ".
        string[] w = _line.Split(' ', 3);
        string result = "";
        try {
            Machine m = Machine.All[int.Parse(w[0]) - 1];
            m.Run(() => result = Do(m, w.Length > 1 ? w[1] : "", w.Length > 2 ? w[2] : ""));
        } catch (Exception e) {
            // GetBaseException reaches the innermost exception, so a failure inside a reflected
            // call shows its own message.
            result = e.GetBaseException().Message + "\n";
        } finally {
            // Pump sits in finally so that messages queued before a failure still arrive. It also
            // ends the frame, carrying out pending Destroy calls, so every machine is settled
            // before the next command.
            Network.Pump();
        }
        return result;
    }

    static string Do(Machine _m, string _command, string _arg) {
        // Lobby and Game are null in the menu scene. They are used only inside Use, which returns
        // early when the control, and so that scene, is absent. SteamLobby sits on the kept
        // NetworkManager object, so it is found in both scenes.
        Lobby lobby = _m.Find<Lobby>();
        Game game = _m.Find<Game>();
        SteamLobby steamLobby = _m.Find<SteamLobby>();
        switch (_command) {
            // BuildMenu gives this field no listener, so the name handler is called by hand after
            // the text is set.
            case "name": return Use(_m, "playerNameInput", g => {
                g.GetComponent<TMP_InputField>().text = _arg;
                _m.Find<MainMenue>().PlayerNameChanged(_arg);
            });
            case "host": return Use(_m, "hostBtn", g => _m.Find<MainMenue>().StartHost());
            case "invite":
                // Not a control, so no Use check applies. It needs a current lobby and a valid
                // player number, or it throws and Command prints the message. The invitee's
                // machine receives the join request as a callback.
                SteamMatchmaking.InviteUserToLobby(new CSteamID(steamLobby.CurrentLobbyID), new CSteamID(Machine.All[int.Parse(_arg) - 1].SteamID));
                return "";
            case "lobbies":
                steamLobby.GetLobbiesList();
                // The index printed before each lobby name is the argument that "join" takes.
                return string.Concat(steamLobby.lobbyIDs.Select((id, i) => i + ": " + SteamMatchmaking.GetLobbyData(id, "name") + "\n"));
            case "join":
                steamLobby.JoinLobby(steamLobby.lobbyIDs[int.Parse(_arg)]);
                return "";
            // 0 presses teamBtn and 1 presses vsBtn, in GameMode's order Team, Vs. Any other
            // number throws on the array index.
            case "mode": return Use(_m, new[] { "teamBtn", "vsBtn" }[int.Parse(_arg)], g => lobby.SelectMode(int.Parse(_arg)));
            // The control's name is the command plus "Toggle", and any argument but "on" means
            // off. Setting a toggle to the value it already has fires no listener.
            case "subs": case "verbs": case "adjs": case "rounds": return Use(_m, _command + "Toggle", g => g.GetComponent<Toggle>().isOn = _arg == "on");
            // Setting the text fires onValueChanged, which BuildGame wires to the lobby's
            // InputRundenChanged.
            case "runden": return Use(_m, "anzRundenInp", g => g.GetComponent<TMP_InputField>().text = _arg);
            case "start": return Use(_m, "startGameBtn", g => lobby.StartGame());
            case "submit": return Use(_m, "submitBtn", g => {
                Named(_m, "guessInput").GetComponent<TMP_InputField>().text = _arg;
                game.Submit();
            });
            case "next": return Use(_m, "nextBtn", g => game.NextWord());
            case "end": return Use(_m, "endGameBtn", g => game.EndGame());
            case "lobby": return Use(_m, "lobbyBtn", g => game.Reload());
            case "show": return Show(_m.Objects.Where(g => g.transform.parent == null), "");
            default: return "unknown command: " + _command + "\n";
        }
    }

    /// <summary>
    /// Returns the first object with the name, or null. Instantiated copies share names, so only
    /// the first of them can be reached.
    /// </summary>
    static GameObject Named(Machine _m, string _name) => _m.Objects.FirstOrDefault(g => g.name == _name);

    // A control that is not shown, or lies under the lobby's input-blocking overlay, can't be used.
    static string Use(Machine _m, string _control, Action<GameObject> _action) {
        GameObject control = Named(_m, _control), overlay = Named(_m, "noInputFilter");
        if (control == null || !control.activeInHierarchy) { return _control + " is not shown\n"; }
        // The overlay blocks exactly the controls that share its parent. In the Game scene that is
        // every control on lobbyPanel, the start button included. The menu has no overlay, so the
        // null check lets every control pass.
        if (overlay?.activeInHierarchy == true && control.transform.parent == overlay.transform.parent) { return _control + " lies under the overlay\n"; }
        _action(control);
        return "";
    }

    // The player's screen: each shown object with its texts, fields, toggles and colours.
    static string Show(IEnumerable<GameObject> _objects, string _indent) {
        string screen = "";
        // An inactive object hides its whole subtree, since its children are never visited.
        foreach (GameObject g in _objects.Where(g => g.activeSelf)) {
            // Each component gives at most one part, and empty parts are dropped, so Transforms
            // and scripts print nothing. A colour prints as its index in colours, or -1 if it is
            // none of them.
            string parts = string.Join(" ", g.GetComponents<Component>().Select(c => c switch {
                TMP_Text t => t.text,
                TMP_InputField f => "[" + f.text + "]",
                Toggle t => t.isOn ? "on" : "off",
                Image i => "colour " + Array.IndexOf(colours, i.color),
                _ => ""
            }).Where(p => p != ""));
            string children = Show(Enumerable.Range(0, g.transform.childCount).Select(i => g.transform.GetChild(i).gameObject), _indent + "  ");
            // An object with no parts of its own prints only as a heading for printed children, as
            // theirInputHolder does above the answers. Otherwise it is left out.
            if (parts != "" || children != "") { screen += _indent + g.name + (parts == "" ? "" : ": " + parts) + "\n" + children; }
        }
        return screen;
    }

    static void BuildMenu() {
        GameObject net = Obj("NetworkManager");
        // Kept across scene loads, so the NetworkManager and its SteamLobby survive when hosting
        // or joining loads "Game".
        UnityEngine.Object.DontDestroyOnLoad(net);
        Set(net.AddComponent<NetworkManager>(), "onlineScene", "Game", "maxConnections", maxConnections);
        GameObject manager = Obj("Manager");
        manager.tag = "Manager";
        GameObject loadingScreen = Text("loadingScreen", manager, "Lädt...").gameObject;
        loadingScreen.SetActive(false);
        Set(manager.AddComponent<MainMenue>(), "steamLobby", net.AddComponent<SteamLobby>(), "loadingScreen", loadingScreen,
            "playerNameInput", Field("playerNameInput", manager), "versionTxt", Text("versionTxt", manager));
        // Only a label: the "host" command calls StartHost itself once Use finds this object
        // shown.
        Text("hostBtn", manager, "Lobby erstellen");
    }

    static void BuildGame() {
        GameObject lobbyPanel = Obj("lobbyPanel"), gamePanel = Obj("gamePanel"), endPanel = Obj("endPanel");
        gamePanel.SetActive(false);
        endPanel.SetActive(false);
        TMP_Text wort = Text("wort", gamePanel), rundenText = Text("rundenText", gamePanel);
        GameObject punkteTeam = Obj("punkteTeam", gamePanel), punkteEinzeln = Obj("punkteEinzeln", gamePanel), inputPanel = Obj("inputPanel", gamePanel), revealPanel = Obj("revealPanel", gamePanel);
        // correctnessColors is the same array Show looks colours up in, so Game's correctness
        // colours print as their index. The field names must match Game's fields, as Set requires.
        Game game = Set(Obj("Game").AddComponent<Game>(), "lobbyPanel", lobbyPanel, "gamePanel", gamePanel, "endPanel", endPanel,
            "substantiveTxt", words[0], "verbenTxt", words[1], "adjektiveTxt", words[2], "correctnessColors", colours,
            "theirInputPrefab", submitPrefab, "playerPunktePrefab", playerPunktePrefab, "wort", wort, "rundenText", rundenText,
            "points", Text("points", punkteTeam, "0"), "addPoints", Text("addPoints", punkteTeam), "playerPunkteHolder", Obj("playerPunkteHolder", punkteEinzeln).transform,
            "inputPanel", inputPanel, "revealPanel", revealPanel, "punkteTeam", punkteTeam, "punkteEinzeln", punkteEinzeln,
            "guessInput", Field("guessInput", inputPanel), "submitBtn", Text("submitBtn", inputPanel, "Abgeben").gameObject,
            "yourInput", Submission(Obj("yourInput", revealPanel)), "theirInputHolder", Obj("theirInputHolder", revealPanel).transform,
            "nextBtn", Text("nextBtn", revealPanel, "Weiter").gameObject, "endGameBtn", Text("endGameBtn", gamePanel, "Spiel beenden").gameObject,
            "pointsEnd", Text("pointsEnd", endPanel), "playerPunkteHolderEnd", Obj("playerPunkteHolderEnd", endPanel).transform,
            "rundeEnd", Text("rundeEnd", endPanel), "lobbyBtn", Text("lobbyBtn", endPanel, "Zur Lobby").gameObject);

        // As Setting's defaults: Team marked, toggles on, 20 rounds; the listeners are added after.
        GameObject playerItemHolder = Obj("playerItemHolder", lobbyPanel), noInputFilter = Text("noInputFilter", lobbyPanel, "(nur der Host ändert die Einstellungen)").gameObject;
        GameObject startGameBtn = Text("startGameBtn", lobbyPanel, "Spiel starten").gameObject;
        Text("teamBtn", lobbyPanel, "Team");
        GameObject teamActive = Text("teamActive", lobbyPanel, "gewählt").gameObject;
        Text("vsBtn", lobbyPanel, "Vs");
        GameObject vsActive = Text("vsActive", lobbyPanel, "gewählt").gameObject;
        vsActive.SetActive(false);
        // New toggles start on, which matches the lobby's defaults.
        Toggle subs = Toggle("subsToggle", lobbyPanel), verbs = Toggle("verbsToggle", lobbyPanel), adjs = Toggle("adjsToggle", lobbyPanel), rounds = Toggle("roundsToggle", lobbyPanel);
        TMP_InputField anzRundenInp = Field("anzRundenInp", lobbyPanel, "20");
        Lobby lobby = Set(Obj("Lobby").AddComponent<Lobby>(), "gameScr", game, "playerItemHolder", playerItemHolder.transform, "playerItemPrefab", playerItemPrefab,
            "noInputFilter", noInputFilter, "startGameBtn", startGameBtn, "gameModeActives", new[] { teamActive, vsActive },
            "subsToggle", subs, "verbToggle", verbs, "adjToggle", adjs, "rundenToggle", rounds, "anzRundenInp", anzRundenInp);
        // The listeners are added only after all values are set. The round field already got its
        // "20" at creation, and with a listener attached that would have called InputRundenChanged
        // while the scene was half built.
        subs.onValueChanged.AddListener(lobby.SubsToggle);
        verbs.onValueChanged.AddListener(lobby.VerbToggle);
        adjs.onValueChanged.AddListener(lobby.AdjToggle);
        rounds.onValueChanged.AddListener(lobby.RundenToggle);
        anzRundenInp.onValueChanged.AddListener(lobby.InputRundenChanged);
    }

    /// <summary>
    /// Takes pairs of field name and value. A name the runtime type doesn't have, or a private
    /// field of a base class (which GetField doesn't return), gives a null FieldInfo and a
    /// NullReferenceException. A value of the wrong type throws ArgumentException.
    /// </summary>
    static T Set<T>(T _obj, params object[] _fields) {
        for (int i = 0; i < _fields.Length; i += 2) {
            _obj.GetType().GetField((string)_fields[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(_obj, _fields[i + 1]);
        }
        return _obj;
    }

    static GameObject Obj(string _name, GameObject _parent = null) {
        var g = new GameObject(_name);
        g.transform.SetParent(_parent?.transform);
        return g;
    }

    static TMP_Text Text(string _name, GameObject _parent, string _text = "") {
        TMP_Text t = Obj(_name, _parent).AddComponent<TMP_Text>();
        t.text = _text;
        return t;
    }

    static TMP_InputField Field(string _name, GameObject _parent, string _text = "") {
        TMP_InputField f = Obj(_name, _parent).AddComponent<TMP_InputField>();
        f.text = _text;
        return f;
    }

    static Toggle Toggle(string _name, GameObject _parent) => Obj(_name, _parent).AddComponent<Toggle>();

    // Script T with its named TMP_Text fields as texts on the same object.
    static T Script<T>(GameObject _obj, params string[] _texts) where T : MonoBehaviour, new() {
        T script = _obj.AddComponent<T>();
        // Each named field gets its own text on the object, in the order given. Show prints
        // components in that order, so a PlayerPunkteObj reads name, points, points added, as
        // "Anna 1 +1".
        foreach (string t in _texts) { Set(script, t, _obj.AddComponent<TMP_Text>()); }
        return script;
    }

    /// <summary>
    /// Besides its answer text, a SubmitObj gets an Image for correctImage. Show prints that
    /// colour's index after the answer, as in "SubmitObj: haus colour 1".
    /// </summary>
    static SubmitObj Submission(GameObject _obj) => Set(Script<SubmitObj>(_obj, "submit"), "correctImage", _obj.AddComponent<Image>());
}
