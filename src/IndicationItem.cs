/*
 * Inspector-editable pair of a UI Image and the sprites it may display.
 */
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class IndicationItem
{
    public Image indicationImage;
    public Sprite[] indicationSprites;
}
