/*
 * Colours, editable in the Inspector, for financial labels, plain numbers, and positive and
 * negative amounts.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class FinancialInformationColors
{
    public Color labels = Color.black;
    public Color numbers = new Color32(255, 235, 166, 255);
    public Color positiveAmounts = new Color32(190, 255, 199, 255);
    public Color negativeAmounts = new Color32(255, 190, 177, 255);
}
