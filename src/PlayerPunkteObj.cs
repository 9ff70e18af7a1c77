/*
 * Displays one player's name, point total and newly added points; each setter rewrites only its
 * own labels.
 */
using UnityEngine;
using TMPro;

public class PlayerPunkteObj : MonoBehaviour
{
    [SerializeField] private TMP_Text playerName;
    [SerializeField] private TMP_Text playerPunkte;
    [SerializeField] private TMP_Text playerAddPunkte;

    public void SetUp(string _playerName, int _points = 0)
    {
        playerName.text = _playerName;
        playerPunkte.text = _points.ToString();
    }

    public void SetPoints(int _points)
    {
        playerPunkte.text = _points.ToString();
    }

    public void SetAddPoints(int _points)
    {
        // Zero clears the added-points label instead of showing "+0"; e.g. 5 shows "+5".
        if(_points == 0) { playerAddPunkte.text = ""; return; }

        playerAddPunkte.text = "+" + _points.ToString();
    }
}
