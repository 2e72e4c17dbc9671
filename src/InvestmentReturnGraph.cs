/*
 * Draws a line chart of investment samples as a custom UI mesh. SetHistory copies the samples that
 * fall inside the requested day window and carry a value for the chosen metric, then fixes the day
 * and value ranges that map data onto the rect; it marks the vertices dirty so Unity later calls
 * OnPopulateMesh. That method rebuilds every quad from scratch in back-to-front order: collapse
 * shading, grid, axes, dashed collapse marker, then the data line and point markers. Values below
 * zero, and samples flagged as collapsed once the scam is revealed, use the loss colour; other
 * data uses the graphic's own color.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Unity UI graphic that plots investment performance samples over a window of days.
///
/// Install on a RectTransform with <see cref="CanvasRenderer"/>. Supply investment
/// sample history and optionally reveal a collapse day.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class InvestmentReturnGraph : MaskableGraphic
{
    /// <summary>
    /// Filled only by SetHistory, in the order of the input history; OnPopulateMesh joins
    /// neighbouring entries, so the list should not be edited between calls.
    /// </summary>
    public readonly List<InvestmentPerformanceSample> Samples = new List<InvestmentPerformanceSample>();

    public int MinDay { get; private set; }

    public int MaxDay { get; private set; }

    public float MinReturn { get; private set; }

    public float MaxReturn { get; private set; } = 5f;

    /// <summary>
    /// -1 means no collapse day; the shading and dashed marker are drawn only when ScamRevealed is
    /// also set.
    /// </summary>
    public int CollapseDay { get; private set; } = -1;
    public InvestmentGraphMetric Metric { get; private set; }
    public bool ScamRevealed { get; private set; }

    private static readonly Color LossColor = new Color(1f, .40f, .30f);

    public void SetHistory(
        IReadOnlyList<InvestmentPerformanceSample> history,
        int windowDays,
        InvestmentGraphMetric metric = InvestmentGraphMetric.TotalReturn,
        int collapseDay = -1,
        bool scamRevealed = false)
    {
        Metric = metric;
        CollapseDay = collapseDay;
        ScamRevealed = scamRevealed;
        Samples.Clear();

        // Treats the last entry as the newest day, so history is expected in ascending day order.
        // Example: a last day of 30 with windowDays 7 gives first = 24; a window of zero or less
        // keeps everything from day 0.
        int last = history != null && history.Count > 0 ? history[history.Count - 1].day : 0;
        int first = windowDays > 0 ? Mathf.Max(0, last - windowDays + 1) : 0;
        // Both extremes start at zero, so the value range always includes zero and the zero axis
        // stays inside the rect.
        float observedMinimum = 0f;
        float observedMaximum = 0f;

        if (history != null)
        {
            foreach (var sample in history)
            {
                if (sample.day < first || !sample.HasValue(metric))
                {
                    continue;
                }

                Samples.Add(sample);
                observedMinimum = Mathf.Min(observedMinimum, sample.Value(metric));
                observedMaximum = Mathf.Max(observedMaximum, sample.Value(metric));
            }
        }

        MinDay = Samples.Count > 0 ? Samples[0].day : first;
        // Keeps MaxDay at least one past MinDay, so DayX and Position never divide by zero, even
        // with a single sample.
        MaxDay = Mathf.Max(MinDay + 1, last);

        // Payout and sale-gain metrics get a step scaled to their magnitude, and every other
        // metric rounds to multiples of 5. Example with step 5, observed -3 and 12: MinReturn =
        // floor(-0.6) * 5 = -5 and MaxReturn = ceil(2.4) * 5 = 15.
        float step = metric == InvestmentGraphMetric.DailyPayout || metric == InvestmentGraphMetric.SaleGain
            ? NiceStep(Mathf.Max(Mathf.Abs(observedMinimum), Mathf.Abs(observedMaximum)))
            : 5f;
        MinReturn = Mathf.Floor(observedMinimum / step) * step;
        MaxReturn = Mathf.Ceil(observedMaximum / step) * step;

        // With no samples, or only zero values, both bounds are 0, so one step is added to keep
        // ValueY's divisor positive.
        if (MaxReturn <= MinReturn)
        {
            MaxReturn = MinReturn + step;
        }

        // The chart takes no pointer raycasts, so it does not block clicks on UI beneath it.
        raycastTarget = false;
        SetVerticesDirty();
    }

    /// <summary>
    /// Returns half the power of ten at or below the value, never less than 1. Example: 2500 gives
    /// 10^3 / 2 = 500, and 0.4 gives 0.05, which is raised to 1.
    /// </summary>
    private static float NiceStep(float maximum)
    {
        if (maximum <= 0f)
        {
            return 1f;
        }

        float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(maximum)));
        return Mathf.Max(1f, magnitude / 2f);
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = rectTransform.rect;

        // Shades from the collapse day to the right edge; a collapse before the window is clamped
        // to MinDay, so the whole plot is shaded.
        if (ScamRevealed && CollapseDay >= 0 && CollapseDay <= MaxDay)
        {
            float x = DayX(Mathf.Max(CollapseDay, MinDay), r);
            int first = vh.currentVertCount;
            var c = new Color(0.65f, 0.05f, 0.02f, .18f);
            vh.AddVert(new Vector2(x, r.yMin), c, Vector2.zero);
            vh.AddVert(new Vector2(x, r.yMax), c, Vector2.zero);
            vh.AddVert(new Vector2(r.xMax, r.yMax), c, Vector2.zero);
            vh.AddVert(new Vector2(r.xMax, r.yMin), c, Vector2.zero);
            vh.AddTriangle(first, first + 1, first + 2);
            vh.AddTriangle(first, first + 2, first + 3);
        }

        var grid = new Color(.80f, .76f, .50f, .17f);
        // Draws four lines per axis, at 0, 1/3, 2/3 and the full extent of the rect, which splits
        // it into a 3 by 3 grid.
        for (int i = 0; i <= 3; i++)
        {
            float y = Mathf.Lerp(r.yMin, r.yMax, i / 3f);
            Line(vh, new Vector2(r.xMin, y), new Vector2(r.xMax, y), 1f, grid);
            float x = Mathf.Lerp(r.xMin, r.xMax, i / 3f);
            Line(vh, new Vector2(x, r.yMin), new Vector2(x, r.yMax), 1f, grid);
        }

        float zeroY = ValueY(0f, r);
        Line(vh, new Vector2(r.xMin, zeroY), new Vector2(r.xMax, zeroY), 2f, Color.white);
        Line(vh, r.min, new Vector2(r.xMin, r.yMax), 2f, Color.white);

        if (ScamRevealed && CollapseDay >= MinDay && CollapseDay <= MaxDay)
        {
            float collapseX = DayX(CollapseDay, r);
            // Dashes are 10 units long and repeat every 18 units, with the last one clipped at the
            // top edge.
            for (float y = r.yMin; y < r.yMax; y += 18f)
            {
                Line(vh, new Vector2(collapseX, y), new Vector2(collapseX, Mathf.Min(y + 10f, r.yMax)), 3f, LossColor);
            }
        }

        for (int i = 0; i < Samples.Count; i++)
        {
            var point = Position(Samples[i], r);
            float currentValue = Samples[i].Value(Metric);
            // Only samples on consecutive days are joined, so a gap in the days leaves a break in
            // the line.
            if (i > 0 && Samples[i].day == Samples[i - 1].day + 1)
            {
                var previous = Position(Samples[i - 1], r);
                float previousValue = Samples[i - 1].Value(Metric);
                if ((previousValue < 0f && currentValue > 0f) || (previousValue > 0f && currentValue < 0f))
                {
                    // Splits the segment where it crosses zero so each half gets its own colour.
                    // Example: previous -2 and current 6 give t = 2 / 8 = 0.25 along the segment.
                    var zeroCrossing = Vector2.Lerp(previous, point, -previousValue / (currentValue - previousValue));
                    Line(vh, previous, zeroCrossing, 4f, previousValue < 0f ? LossColor : color);
                    Line(vh, zeroCrossing, point, 4f, currentValue < 0f ? LossColor : color);
                }
                else
                {
                    Line(vh, previous, point, 4f, currentValue < 0f || previousValue < 0f || IsAfterCollapse(Samples[i]) ? LossColor : color);
                }
            }
            Line(vh, point - Vector2.right * 3f, point + Vector2.right * 3f, 6f, currentValue < 0f || IsAfterCollapse(Samples[i]) ? LossColor : color);
        }
    }

    private bool IsAfterCollapse(InvestmentPerformanceSample sample) => ScamRevealed && sample.hasScamState && sample.scamCollapsed;

    private float DayX(int day, Rect r)
        => Mathf.Lerp(r.xMin, r.xMax, (day - MinDay) / (float)(MaxDay - MinDay));

    private float ValueY(float value, Rect r)
        => Mathf.Lerp(r.yMin, r.yMax, (value - MinReturn) / (MaxReturn - MinReturn));

    private Vector2 Position(InvestmentPerformanceSample sample, Rect r)
        => new Vector2(
            Mathf.Lerp(r.xMin, r.xMax, (sample.day - MinDay) / (float)(MaxDay - MinDay)),
            ValueY(sample.Value(Metric), r));

    private static void Line(VertexHelper vh, Vector2 a, Vector2 b, float width, Color tint)
    {
        // Offsets both ends by half the width along the segment's normal and joins the four
        // corners as two triangles.
        var half = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
        int first = vh.currentVertCount;
        vh.AddVert(a - half, tint, Vector2.zero);
        vh.AddVert(a + half, tint, Vector2.zero);
        vh.AddVert(b + half, tint, Vector2.zero);
        vh.AddVert(b - half, tint, Vector2.zero);
        vh.AddTriangle(first, first + 1, first + 2);
        vh.AddTriangle(first, first + 2, first + 3);
    }
}
