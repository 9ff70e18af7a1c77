/*
 * Runs a networked word-matching round with Mirror: the server picks a random word from three
 * newline-separated lists, each player types a guess, and the server groups equal guesses,
 * ignoring case, to award points. Control goes from StartGame to StartGameRPC on every client,
 * then to the server's NextWord and on to NextWordRPC. Submit sends a guess through SubmitCMD, and
 * once every player index has a guess, RevealRPC colors the guesses by group and adds the points.
 * Each client keeps its own setting, names and scores, changed only by these RPCs. NextWord
 * switches to EndGameRPC when a fixed round count is reached.
 */
using UnityEngine;
using TMPro;
using Mirror;

public class Game : NetworkBehaviour {
    [SerializeField] GameObject lobbyPanel;
    [SerializeField] GameObject gamePanel;
    [SerializeField] GameObject endPanel;

    [Header("Assets")]
    [SerializeField] TextAsset substantiveTxt;
    [SerializeField] TextAsset verbenTxt;
    [SerializeField] TextAsset adjektiveTxt;
    /// <summary>
    /// Group numbers index this array, and playersInGroups is sized from it, so it needs more
    /// entries than the highest group number; six players can form three pairs, which needs at
    /// least four colors.
    /// </summary>
    [SerializeField] Color[] correctnessColors; // farben für richtigkeit ausgabe, an Index 0 Farbe für keine Korrektheit

    [Header("Prefabs")]
    [SerializeField] GameObject theirInputPrefab;
    [SerializeField] GameObject playerPunktePrefab;

    [Header("Referenzen")]
    [SerializeField] TMP_Text wort;
    [SerializeField] TMP_Text points;
    [SerializeField] TMP_Text addPoints;
    [SerializeField] TMP_Text rundenText;
    [SerializeField] Transform playerPunkteHolder;

    [SerializeField] GameObject inputPanel;
    [SerializeField] GameObject revealPanel;
    [SerializeField] GameObject punkteTeam;
    [SerializeField] GameObject punkteEinzeln;

    [SerializeField] GameObject endGameBtn;

    [Header("InputPanel")] 
    [SerializeField] TMP_InputField guessInput;
    [SerializeField] GameObject submitBtn;

    [Header("RevealPanel")]
    [SerializeField] SubmitObj yourInput;
    [SerializeField] Transform theirInputHolder;
    [SerializeField] GameObject nextBtn;

    [Header("EndPanel")]
    [SerializeField] TMP_Text pointsEnd;
    [SerializeField] Transform playerPunkteHolderEnd;
    [SerializeField] TMP_Text rundeEnd;
    [SerializeField] GameObject lobbyBtn;

    /// <summary>
    /// Counts of non-empty lines, computed in Start; GetWord relies on them matching the same split
    /// it repeats.
    /// </summary>
    int substantiveLength;
    int verbenLength;
    int adjektiveLength;
    Setting setting;
    PlayerPunkteObj[] playerPunkteObjects;

    /// <summary>
    /// This client's index into playerNames and into every array sent by RevealRPC, so it must be
    /// set before Submit or a reveal.
    /// </summary>
    int playerID;
    int anzPeople;
    string[] playerNames; // alle
    /// <summary>
    /// Round state used only on the server, reset by NextWord before each word is sent.
    /// </summary>
    int peopleSubmitted;
    string[] submissions;
    int teamPoints;
    /// <summary>
    /// Allocated only in Vs mode; teamPoints is used only in Team mode.
    /// </summary>
    int[] playerPoints; // bei vs

    int runde;

    public void SetPlayerID(int _id) {
        playerID = _id;
    }

    void Start() {
        // RemoveEmptyEntries drops blank lines and the empty piece between '\r' and '\n', so
        // "a\r\nb\r\n" counts 2 words.
        substantiveLength = substantiveTxt.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
        verbenLength = verbenTxt.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
        adjektiveLength = adjektiveTxt.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
        // Only the host gets the buttons that advance or end the game.
        nextBtn.SetActive(isServer);
        endGameBtn.SetActive(isServer);
    }

    /// <summary>
    /// Calling a ClientRpc on the server sends it to all ready clients, including the host, so this
    /// must be called server-side.
    /// </summary>
    public void StartGame(string[] _playerNames, Setting _setting) {
        StartGameRPC(_playerNames, _setting);
    }

    [ClientRpc]
    public void StartGameRPC(string[] _playerNames, Setting _setting) {
        playerNames = _playerNames;
        anzPeople = _playerNames.Length;
        setting = _setting;
        playerPunkteObjects = new PlayerPunkteObj[anzPeople];
        if (setting.gameMode == GameMode.Vs) {
            for (int i = 0; i < anzPeople; i++) {
                GameObject newPunkte = Instantiate(playerPunktePrefab, playerPunkteHolder);
                playerPunkteObjects[i] = newPunkte.GetComponent<PlayerPunkteObj>();
                playerPunkteObjects[i].SetUp(_playerNames[i], 0);
            }
            playerPoints = new int[anzPeople];
            punkteTeam.SetActive(false);
            punkteEinzeln.SetActive(true);
        } else if (setting.gameMode == GameMode.Team) {
            punkteEinzeln.SetActive(false);
            punkteTeam.SetActive(true);
        }
        runde = 0;
        gamePanel.SetActive(true);
        lobbyPanel.SetActive(false);
        // Only the server draws the word, so every client shows the same one.
        if (isServer) {
            NextWord();
        }
    }

    public void NextWord() {
        // runde counts words already shown; with rundenAnz 5, the sixth call ends the game instead
        // of drawing a word.
        if (setting.rundenVorgegeben && runde >= setting.rundenAnz) {
            EndGame();
            return;
        }
        submissions = new string[anzPeople];
        peopleSubmitted = 0;
        string newWord = GetWord();
        NextWordRPC(newWord);
    }

    [ClientRpc]
    void NextWordRPC(string _word) {
        wort.text = _word;
        guessInput.text = "";
        // Destroy is deferred to the end of the frame, so childCount does not shrink inside this
        // loop and every child is visited.
        for (int i = 0; i < theirInputHolder.childCount; i++) { // alle Eingaben der anderen entfernen
            Destroy(theirInputHolder.GetChild(i).gameObject);
        }
        submitBtn.SetActive(true); // kann wieder gedrückt werden
        if (setting.gameMode == GameMode.Team) {
            addPoints.text = "";
        } else {
            for (int i = 0; i < playerPunkteObjects.Length; i++) {
                playerPunkteObjects[i].SetAddPoints(0);
            }
        }
        runde++;
        // Shows e.g. "Runde: 3/10" with a fixed round count, else "Runde: 3".
        rundenText.text = "Runde: " + runde + (setting.rundenVorgegeben ? "/" + setting.rundenAnz : "");
        inputPanel.SetActive(true);
        revealPanel.SetActive(false);
    }

    // zufälliges Wort aus den erlaubten Listen
    string GetWord() {
        // Treats the allowed lists as one joined range: with 100 nouns, 50 verbs and no
        // adjectives, total is 150; idx 120 fails idx < 100, becomes 20, and returns verb 20.
        int total = 0;
        if (setting.substantiveErlaubt) {
            total += substantiveLength;
        }
        if (setting.verbenErlaubt) {
            total += verbenLength;
        }
        if (setting.adjektiveErlaubt) {
            total += adjektiveLength;
        }
        // Random.Range with ints excludes the upper bound, so idx runs from 0 to total - 1.
        int idx = Random.Range(0, total);
        if (setting.substantiveErlaubt) {
            if (idx < substantiveLength) {
                return substantiveTxt.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)[idx];
            }
            idx -= substantiveLength;
        }
        if (setting.verbenErlaubt) {
            if (idx < verbenLength) {
                return verbenTxt.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)[idx];
            }
            idx -= verbenLength;
        }
        return adjektiveTxt.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)[idx];
    }


    // INPUT

    public void Submit() {
        // Hides the button after one press; the server also rejects a second guess from the same
        // index.
        submitBtn.SetActive(false);
        SubmitCMD(playerID, guessInput.text);
    }

    /// <summary>
    /// requiresAuthority = false lets any client call this on a scene object, and the caller names
    /// its own index.
    /// </summary>
    [Command(requiresAuthority = false)]
    void SubmitCMD(int _playerIdx, string _submit) { // starte auf Serverseite
        // Ignores calls before a round exists, out-of-range indexes and repeat guesses, so
        // peopleSubmitted counts each index at most once.
        if (submissions == null || _submit == null || _playerIdx < 0 || _playerIdx >= submissions.Length || submissions[_playerIdx] != null) {
            return; // ungültiger Spieler oder bereits abgegeben
        }
        _submit = _submit.Trim(); // entferne Leerzeichen am Anfang & Ende
        peopleSubmitted++; // um 1 erhöhen
        submissions[_playerIdx] = _submit;

        // Group 0 means no match. Each still-ungrouped player opens a new group at their first
        // later match, and every later equal guess joins it: "Haus", "baum", "haus", "Haus" give
        // groups 1, 0, 1, 1 and playersInGroups[1] = 3.
        if (peopleSubmitted >= anzPeople) { // alle haben abgegeben
            int anzGroups = 0;
            int[] groupByPlayerIdx = new int[anzPeople]; // welches Team
            int[] playersInGroups = new int[correctnessColors.Length]; // wie viele in Team X
            playersInGroups[0] = 0; // 0 = zu keinem Team gehörig
            int[] newPoints = new int[1];
            if (setting.gameMode == GameMode.Team) {
                newPoints = new int[1];
            } else if (setting.gameMode == GameMode.Vs) {
                newPoints = new int[anzPeople];
            }

            for (int i = 0; i < anzPeople; i++) { // für jeden Spieler
                if (groupByPlayerIdx[i] == 0) { // wenn Spieler noch in keinem Team ist
                    for (int j = 0; j < anzPeople; j++) { // j - für jeden weiteren Spieler
                        if (i < j && groupByPlayerIdx[j] == 0 && string.Equals(submissions[i].ToLower(), submissions[j].ToLower())) { // wenn i vor j und j in keinem Team und abgabe i ist gleich abgabe j
                            if (groupByPlayerIdx[i] == 0) {
                                anzGroups++;
                                groupByPlayerIdx[i] = anzGroups; // tue Spieler i in neues Team
                                playersInGroups[anzGroups]++;
                            }
                            groupByPlayerIdx[j] = anzGroups;
                            playersInGroups[anzGroups]++;
                        }
                    }
                }
            }

            // Punkte ausrechnen
            if (setting.gameMode == GameMode.Team) {
                // Groups are numbered in order and each has at least two members, so the first
                // count below 2 marks the end.
                for (int i = 1; i < playersInGroups.Length; i++) { // von i = 1 aus
                    if (playersInGroups[i] < 2) { // keine weiteren Teams
                        break;
                    }
                    newPoints[0] += playersInGroups[i] * (playersInGroups[i] - 1) / 2; // Punkte für n richtige = Anzahl Paare, also 4 richtige = 6 Punkte
                }
            } else {
                for (int i = 0; i < anzPeople; i++) {
                    // In Vs, each matched player scores group size minus one, so each member of a
                    // group of 3 gets 2; unmatched players get 0.
                    newPoints[i] = groupByPlayerIdx[i] == 0 ? 0 : playersInGroups[groupByPlayerIdx[i]] - 1;
                }
            }

            // punkte und submits mitsenden
            RevealRPC(submissions, groupByPlayerIdx, newPoints); // groupByPlayerIdx: 1, 1, 1, 1 - alle im selben team, ohne team: 0,0,0,0
        }
    }


    // REVEAL


    [ClientRpc]
    void RevealRPC(string[] _submits, int[] _correctGroups, int[] _playerPoints) {
        // eigene eingabe darstellen
        yourInput.SetUp(_submits[playerID], correctnessColors[_correctGroups[playerID]]);
        for (int i = 0; i < anzPeople; i++) {
            if (setting.gameMode == GameMode.Vs) {
                // Each client adds the round's points to its own running totals.
                playerPoints[i] += _playerPoints[i];
                playerPunkteObjects[i].SetAddPoints(_playerPoints[i]);
                playerPunkteObjects[i].SetPoints(playerPoints[i]);
            }
            // This client's own guess goes in yourInput, so only the others get new entries.
            if (i != playerID) {
                GameObject newInput = Instantiate(theirInputPrefab, theirInputHolder);
                newInput.GetComponent<SubmitObj>().SetUp(_submits[i], correctnessColors[_correctGroups[i]]);
            }
        }

        if (setting.gameMode == GameMode.Team) {
            // In Team mode only newPoints[0] is used, and it adds to the running team total.
            teamPoints += _playerPoints[0];
            points.text = teamPoints.ToString();
            addPoints.text = "+" + _playerPoints[0].ToString();
        }

        revealPanel.SetActive(true);
        inputPanel.SetActive(false);
    }


    // END


    public void EndGame() {
        EndGameRPC();
    }

    [ClientRpc]
    void EndGameRPC() {
        gamePanel.SetActive(false);
        endPanel.SetActive(true);
        // Only the host can send everyone back to the lobby.
        lobbyBtn.SetActive(isServer);
        if (setting.gameMode == GameMode.Team) {
            pointsEnd.text = teamPoints.ToString();
        } else if (setting.gameMode == GameMode.Vs) {
            pointsEnd.text = "";
            for (int i = 0; i < anzPeople; i++) {
                GameObject newPunkte = Instantiate(playerPunktePrefab, playerPunkteHolderEnd);
                // Builds the final per-player list from the totals this client collected in
                // RevealRPC.
                newPunkte.GetComponent<PlayerPunkteObj>().SetUp(playerNames[i], playerPoints[i]);
            }
        }
        rundeEnd.text = "Runde: " + runde + (setting.rundenVorgegeben ? "/" + setting.rundenAnz : "");
    }


    public void Reload() {
        // Has the server load the "Game" scene again for connected clients, which starts over from
        // the lobby.
        NetworkManager.singleton.ServerChangeScene("Game");
    }
}
