/*
 * Keeps a running mission list in a TMP text. Each AppendText rebuilds the whole string, with
 * every earlier entry struck through and the new one left plain, so "A" then "B" gives
 * "<s>A</s>\nB\n".
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

public class MissionLog : MonoBehaviour
{
    [SerializeField] private TMP_Text missionsLog;
    private StringBuilder myStringBuilder = new StringBuilder();
    private List<string> previousTexts  = new List<string>();
    
    public void AppendText(string newText)
    {
        myStringBuilder.Clear();
        foreach (var t in previousTexts)
        {
            myStringBuilder.Append("<s>").Append(t).Append("</s>\n");
        }
        myStringBuilder.Append(newText).Append("\n");
        previousTexts.Add(newText);
        missionsLog.text = myStringBuilder.ToString();
    }
}
