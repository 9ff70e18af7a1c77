/*
 * Shows one submitted entry, with its text and a colour on the image beside it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class SubmitObj : MonoBehaviour
{
    [SerializeField] private TMP_Text submit;
    [SerializeField] private Image correctImage;

    public void SetUp(string _text, Color _color)
    {
        submit.text = _text;
        correctImage.color = _color;
    }

    public void ColorPressed()
    {

    }
}
