/*
 * Shows one player's name in the lobby list; Lobby sets it through ChangeText.
 */
using UnityEngine;
using TMPro;

public class PlayerItem : MonoBehaviour
{
    [SerializeField] private TMP_Text playerName;

    public void ChangeText(string _name)
    {
        playerName.text = _name;
    }
}
