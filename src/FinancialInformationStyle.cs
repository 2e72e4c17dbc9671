using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Recolours the figures inside the summary texts and draws them in the number font,
// and styles the separate amount texts by their sign.
internal sealed class FinancialInformationStyle
{
    // `raw` is the plain text last written into the label; `rendered` is the markup built from it,
    // so the markup is only rebuilt when the label shows something new or the palette changed.
    private readonly Summary[] summaries;
    private readonly TextMeshProUGUI[] amounts;
    private readonly TMP_FontAsset labelFont;
    private readonly TMP_FontAsset numberFont;
    private static readonly Regex Numbers = new Regex(
        @"(?<![\p{L}\d])[-+−]?\$?\d+(?:[.,]\d+)*(?:/\d+(?:[.,]\d+)*)?(?: Orc)?",
        RegexOptions.CultureInvariant);

    public FinancialInformationStyle(TextMeshProUGUI overview, TextMeshProUGUI detail, TextMeshProUGUI[] amounts)
    {
        summaries = new[] { new Summary { text = overview }, new Summary { text = detail } };
        this.amounts = amounts;
        labelFont = detail.font;
        // The number font is taken from the first amount text, so the array must not be empty.
        numberFont = amounts[0].font;
        // Registered so the font tag in the markup can find the number font by name.
        MaterialReferenceManager.AddFontAsset(numberFont);
    }

    private sealed class Summary
    {
        public TextMeshProUGUI text;
        public string raw;
        public string rendered;
        public string palette;
    }

    public void Apply(FinancialInformationColors colors)
    {
        string neutral = ColorUtility.ToHtmlStringRGBA(colors.numbers),
            positive = ColorUtility.ToHtmlStringRGBA(colors.positiveAmounts),
            negative = ColorUtility.ToHtmlStringRGBA(colors.negativeAmounts),
            palette = neutral + positive + negative;

        foreach (Summary summary in summaries)
        {
            // Only text that differs from our own markup counts as new plain text; otherwise the
            // markup would be coloured again.
            if (summary.text.text != summary.rendered)
                summary.raw = summary.text.text;
            summary.text.font = labelFont;
            summary.text.fontSharedMaterial = labelFont.material;
            summary.text.color = colors.labels;
            summary.text.richText = true;
            summary.text.overrideColorTags = false;
            // Skips rebuilding when neither the shown text nor the palette changed since the last
            // pass.
            if (summary.rendered != null && summary.palette == palette && summary.text.text == summary.rendered)
                continue;
            summary.rendered = Numbers.Replace(summary.raw ?? string.Empty, match =>
            {
                string value = SelectColor(match.Value, neutral, positive, negative);
                return "<font=\"" + numberFont.name + "\"><color=#" + value + ">" + match.Value + "</color></font>";
            });
            summary.palette = palette;
            summary.text.text = summary.rendered;
        }

        foreach (TextMeshProUGUI text in amounts)
        {
            text.font = numberFont;
            text.fontSharedMaterial = numberFont.material;
            string hex = SelectColor(text.text, neutral, positive, negative);
            // Compares the chosen hex back to the palette strings; if two palette colours are
            // equal the earlier branch wins.
            text.color = hex == positive ? colors.positiveAmounts :
                hex == negative ? colors.negativeAmounts : colors.numbers;
        }
    }

    // Values without a non-zero digit stay neutral; a leading plus is positive, a leading minus negative.
    private static string SelectColor(string value, string neutral, string positive, string negative)
    {
        bool digit = false;
        foreach (char c in value)
            if (c >= '1' && c <= '9')
            {
                digit = true;
                break;
            }
        // "-0" or "+0.00" have no non-zero digit and so stay neutral.
        if (!digit || string.IsNullOrEmpty(value))
            return neutral;
        if (value[0] == '+')
            return positive;
        if (value[0] == '-' || value[0] == '−')
            return negative;
        return neutral;
    }
}
