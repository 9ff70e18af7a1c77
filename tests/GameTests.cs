/*
 * xUnit tests that play whole games through the example program's typed commands and check the
 * text screens its show command prints. Each test begins with Program.Setup, which clears every
 * machine, lobby and queued message, so no state carries over from an earlier test. This relies on
 * the tests running one at a time, as xUnit does within one class, since everything lives in
 * statics. Run, Screen and Players turn command output into strings the asserts search.
 */
using System.Text.RegularExpressions;
using Steamworks;
using Xunit;

// Each job runs through the start as a user plays it: Program.Setup builds the players' machines and
// Program.Command runs one typed command.
public class GameTests {
    /// <summary>
    /// Failures come back as printed text rather than exceptions, so an assert can compare them
    /// like any output.
    /// </summary>
    static string Run(params string[] _lines) => string.Concat(_lines.Select(Program.Command));
    /// <summary>
    /// Drops the indent Show adds at each level (multiline ^), so one expected string can span
    /// parents and children.
    /// </summary>
    static string Screen(int _player) => Regex.Replace(Run(_player + " show"), "(?m)^ +", "");
    /// <summary>
    /// Joins the names from the PlayerItem lines in screen order, giving for example "Anna,Ben".
    /// </summary>
    static string Players(string _screen) => string.Join(",", Regex.Matches(_screen, "PlayerItem: (.*)").Select(m => m.Groups[1].Value));

    // Player 1 hosts, the others join by invite.
    static void Lobby(params string[] _names) {
        Program.Setup(_names.Length);
        for (int i = 0; i < _names.Length; i++) { Run($"{i + 1} name {_names[i]}"); }
        Run("1 host");
        // Each invite is its own command, so its messages are delivered before the next player is
        // invited.
        for (int i = 2; i <= _names.Length; i++) { Run("1 invite " + i); }
    }

    [Fact]
    public void MenuShowsNameWithUserNameFallbackAndVersion() {
        Program.Setup(1);
        Assert.Contains("playerNameInput: [Anna]", Run("1 name Anna", "1 show"));
        // The argument here is empty, so the field falls back to the account's user name.
        string screen = Run("1 name ", "1 show");
        Assert.Contains("playerNameInput: [" + Environment.UserName + "]", screen);
        Assert.Contains("versionTxt: v1.0.0", screen);
    }

    [Fact]
    public void HostingOpensLobbyAndPublishesAddressAndName() {
        Lobby("Anna");
        string screen = Screen(1);
        Assert.Equal("Anna", Players(screen));
        Assert.Contains("startGameBtn", screen);
        Machine host = Machine.All[0];
        var lobby = new CSteamID(host.Find<SteamLobby>().CurrentLobbyID);
        Assert.Equal(host.SteamID.ToString(), SteamMatchmaking.GetLobbyData(lobby, "HostAddress"));
        // The lobby data names "Spieler 1", the Steam persona Setup gave, not the typed name Anna.
        Assert.Equal("Spieler 1's Lobby", SteamMatchmaking.GetLobbyData(lobby, "name"));
        Assert.Equal("Spieler 1", SteamMatchmaking.GetLobbyData(lobby, "hostName"));
    }

    [Fact]
    public void InvitedPlayersAreListedOnceOnEveryMachine() {
        Lobby("Anna", "Ben", "Cem");
        for (int i = 1; i <= 3; i++) {
            string screen = Screen(i);
            Assert.Equal("Anna,Ben,Cem", Players(screen));
            // Only the host sees the start button, and only clients see the blocking overlay.
            Assert.Equal(i == 1, screen.Contains("startGameBtn"));
            Assert.Equal(i != 1, screen.Contains("noInputFilter"));
        }
    }

    [Fact]
    public void PlayerJoinsFromLobbyListUnlessItIsFull() {
        // A maxConnections of 2 makes the lobby hold two: Anna hosts, Ben fills the second place,
        // and Cem is refused.
        Program.Setup(3, 2);
        Run("1 name Anna", "2 name Ben", "3 name Cem", "1 host");
        Assert.Equal("0: Spieler 1's Lobby\n", Run("2 lobbies"));
        Assert.Equal("Anna,Ben", Players(Run("2 join 0", "2 show")));
        Run("3 lobbies", "3 join 0");
        string screen = Screen(3);
        // The refused player stays in the menu, with the loading screen hidden again.
        Assert.Contains("hostBtn", screen);
        Assert.DoesNotContain("loadingScreen", screen);
        Assert.Equal("Anna,Ben", Players(Screen(1)));
    }

    [Fact]
    public void HostSettingsReachClientsAndLateJoinerButClientCannotChangeThem() {
        Program.Setup(3);
        // Player 3 is invited only after every change, so the checks below show the settings reach
        // a late joiner too.
        Run("1 host", "1 invite 2", "1 mode 1", "1 subs off", "1 verbs off", "1 adjs off", "1 rounds off", "1 runden 7", "1 invite 3");
        for (int i = 1; i <= 3; i++) {
            string screen = Screen(i);
            Assert.DoesNotContain("teamActive", screen);
            Assert.Contains("vsActive", screen);
            Assert.Contains("subsToggle: on\nverbsToggle: off\nadjsToggle: off\nroundsToggle: off\n", screen);
        }
        Assert.Contains("anzRundenInp: [7]", Screen(2));
        // The client's attempts are blocked by the overlay, each reported on its own line.
        Assert.Equal("vsBtn lies under the overlay\nsubsToggle lies under the overlay\nanzRundenInp lies under the overlay\n", Run("2 mode 1", "2 subs off", "2 runden 3"));
    }

    [Theory]
    [InlineData("verbs", "adjs", "subs", "subsToggle: off\nverbsToggle: on\nadjsToggle: off")]
    [InlineData("subs", "adjs", "verbs", "subsToggle: on\nverbsToggle: off\nadjsToggle: off")]
    public void LastAllowedWordTypeStaysOn(string _first, string _second, string _last, string _toggles) {
        Lobby("Anna", "Ben");
        Run($"1 {_first} off", $"1 {_second} off", $"1 {_last} off");
        // Both machines are checked, so whatever the host's toggles end at also reaches the
        // client.
        Assert.Contains(_toggles, Screen(1));
        Assert.Contains(_toggles, Screen(2));
    }

    [Theory]
    [InlineData("3", "on", "Runde: 1/3\n")]
    [InlineData("abc", "on", "Runde: 1/1\n")]
    [InlineData("-2", "on", "Runde: 1/2\n")]
    [InlineData("3", "off", "Runde: 1\n")]
    public void RoundsFieldSetsRoundCount(string _runden, string _rounds, string _rundenText) {
        Lobby("Anna", "Ben");
        Assert.Contains("rundenText: " + _rundenText, Run("1 runden " + _runden, "1 rounds " + _rounds, "1 start", "2 show"));
    }

    [Fact]
    public void HostsNextBringsNewRoundWithAllowedWordAndClearsAnswers() {
        Lobby("Anna", "Ben", "Cem");
        string[] adjektive = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Words", "adjektive.txt")).Split('\n');
        Run("1 subs off", "1 verbs off", "1 runden 3", "1 start");
        // With nouns and verbs off, the word shown must come from the adjective list.
        Assert.Contains(Regex.Match(Screen(2), "wort: (.*)").Groups[1].Value, adjektive);
        // Next stays hidden until all answers are in, and afterwards it is shown only to the host.
        Assert.Equal("nextBtn is not shown\n", Run("1 next"));
        Run("1 submit a", "2 submit b", "3 submit c");
        Assert.Equal("nextBtn is not shown\n", Run("2 next"));
        string screen = Run("1 next", "2 show");
        Assert.Contains("Runde: 2/3", screen);
        Assert.Contains("guessInput: []", screen);
        Assert.Contains(Regex.Match(screen, "wort: (.*)").Groups[1].Value, adjektive);
        Run("1 submit d", "2 submit e", "3 submit f");
        // The new round shows only the new answers, d and f, so the earlier round's were cleared.
        // Being all different, each has colour 0.
        Assert.EndsWith("theirInputHolder\nSubmitObj: d colour 0\nSubmitObj: f colour 0\n", Screen(2));
    }

    [Fact]
    public void RevealColoursMatchingAnswersAndAddsTeamPoints() {
        Lobby("Anna", "Ben", "Cem");
        // A second submit fails because the button is gone after the first.
        Assert.Equal("submitBtn is not shown\n", Run("1 start", "1 submit Haus", "1 submit Baum"));
        // " haus " matches "Haus", so answers are compared without edge spaces or case. The pair
        // share colour 1 and add one team point.
        Run("2 submit  haus ", "3 submit Baum");
        string screen = Screen(1);
        Assert.Contains("yourInput: Haus colour 1\ntheirInputHolder\nSubmitObj: haus colour 1\nSubmitObj: Baum colour 0\n", screen);
        Assert.Contains("points: 1\naddPoints: +1\n", screen);
    }

    /// <summary>
    /// Each group of k equal answers scores k(k-1)/2: three a's give 3, two pairs give 1 + 1 = 2,
    /// and eight a's give 28.
    /// </summary>
    [Theory]
    [InlineData("a a a b", "+3")]
    [InlineData("a a b b", "+2")]
    [InlineData("a b c d", "+0")]
    [InlineData("a a a a a a a a", "+28")]
    public void TeamPointsSumOverGroups(string _answers, string _addPoints) {
        string[] answers = _answers.Split(' ');
        Lobby(answers.Select((a, i) => "P" + i).ToArray());
        Run("1 start");
        for (int i = 0; i < answers.Length; i++) { Run($"{i + 1} submit {answers[i]}"); }
        // Read on the last player's screen, after the final answer has triggered the reveal.
        Assert.Contains("addPoints: " + _addPoints + "\n", Screen(answers.Length));
    }

    [Fact]
    public void VsModeScoresGroupSizeMinusOneAndLastNextEndsGame() {
        Lobby("Anna", "Ben", "Cem");
        Run("1 mode 1", "1 runden 1", "1 start", "1 submit Haus", "2 submit haus", "3 submit Baum");
        // In Vs, each member of a group of two gets 2 - 1 = 1 point, and Cem, alone, gets none.
        Assert.Contains("PlayerPunkteObj: Anna 1 +1\nPlayerPunkteObj: Ben 1 +1\nPlayerPunkteObj: Cem 0\n", Screen(3));
        Run("1 next");
        string screen = Screen(2);
        Assert.StartsWith("endPanel\nplayerPunkteHolderEnd\nPlayerPunkteObj: Anna 1\nPlayerPunkteObj: Ben 1\nPlayerPunkteObj: Cem 0\nrundeEnd: Runde: 1/1\n", screen);
        // The end screen's lobby button is the host's only.
        Assert.DoesNotContain("lobbyBtn", screen);
    }

    [Fact]
    public void WithoutRoundCountGameGoesOnUntilHostEndsIt() {
        Lobby("Anna", "Ben");
        // With the round toggle off, the host's next continues to round 2 instead of ending the
        // one-round game.
        Run("1 rounds off", "1 runden 1", "1 start", "1 submit a", "2 submit a", "1 next");
        Assert.Equal("endGameBtn is not shown\n", Run("2 end"));
        Run("1 end");
        // pointsEnd is 1, from the matching pair in round 1.
        Assert.StartsWith("endPanel\npointsEnd: 1\nrundeEnd: Runde: 2\n", Screen(2));
        Assert.Contains("lobbyBtn", Screen(1));
    }

    [Fact]
    public void BackToLobbyListsEachPlayerOnceWithDefaultsAndNewGameStarts() {
        Lobby("Anna", "Ben", "Cem");
        Run("1 mode 1", "1 subs off", "1 runden 3", "1 start", "1 end", "1 lobby");
        for (int i = 1; i <= 3; i++) {
            string screen = Screen(i);
            Assert.Equal("Anna,Ben,Cem", Players(screen));
            Assert.Contains("teamActive", screen);
            Assert.DoesNotContain("vsActive", screen);
            Assert.Contains("subsToggle: on", screen);
            // Returning to the lobby restores the defaults on every machine and lists each player
            // once.
            Assert.Contains("anzRundenInp: [20]", screen);
        }
        Assert.Contains("Runde: 1/20", Run("1 start", "3 show"));
    }
}
