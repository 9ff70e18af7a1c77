/// <summary>
/// Two play modes. The tests score Team with one shared total and Vs with each player's own.
/// </summary>
public enum GameMode { Team, Vs }
