/*
 * Holds the lobby options the host edits; defaults allow all word kinds and 20 fixed rounds.
 */
using UnityEngine;

public class Setting 
{
    public GameMode gameMode;
    public bool rundenVorgegeben = true;
    public int rundenAnz = 20;

    public bool substantiveErlaubt = true;
    public bool verbenErlaubt = true;
    public bool adjektiveErlaubt = true;
}
