/*
 * Turns a finished story save into ending statistics and writes them into the text strings of the
 * ending menu page. From builds the results record. Bind must run on the loaded menu file first,
 * to find each result text's string id by its screen position. Fill then formats Current into
 * those strings. TryOkPoint separately finds where the OK button sits.
 */
using System;

namespace MphRecomp.Frontend;

public sealed record EndingResults(
    bool Good,
    int CompletePercent,
    long TotalSeconds,
    long GoreaSeconds,
    uint Deaths,
    uint Defeated)
{
}

public sealed class GameEnding
{
    public const int CreditsPage = 6;
    public const int GoodPage = 49;
    public const int BadPage = 50;
    public const int AfterPage = 2;
    public const int CreditsSkippedCall = 11;
    public const int CreditsOverCall = 12;
    public const int OkCall = 206;

    public static EndingResults? Pending { get; set; }

    /// <summary>
    /// Each holds a string id found by Bind; -1 means unbound or no text item at that position.
    /// </summary>
    private int _total = -1, _gorea = -1, _percent = -1, _deaths = -1, _defeated = -1;
    public EndingResults? Current { get; set; }

    public static EndingResults From(
        MphRead.StorySave story,
        int roomId,
        long playSeconds)
    {
        // Good is true only for room id 92; the Gorea time is the sum of both Gorea time stats.
        return new EndingResults(
            Good: roomId == 92,
            CompletePercent: Math.Clamp(
                story.GetCompletionPercentage(), 0, 100),
            TotalSeconds: playSeconds,
            GoreaSeconds: story.Stats.Gorea1Time
                + story.Stats.Gorea2Time,
            Deaths: story.Stats.Deaths,
            Defeated: story.Stats.HunterKills);
    }

    /// <summary>
    /// The Gorea id is left out, so the page counts as bound without it and Fill writes it only
    /// when found.
    /// </summary>
    public bool Bound => _total >= 0 && _percent >= 0 && _deaths >= 0 && _defeated >= 0;

    /// <summary>Binds the five result strings on the ending page by the arranged
    /// position of each text item.</summary>
    public bool Bind(MenuFile file)
    {
        // Both ending pages must exist, though only the good-ending page is searched.
        if (file.Pages.Count <= BadPage)
        {
            return false;
        }

        var page = file.Pages[GoodPage];

        // Returns the first-state string id of the first text item within 1.5 units of (x, y) on
        // each axis, or -1.
        int TextAt(float x, float y)
        {
            foreach (var item in page.Items)
            {
                if (item.IsText
                    && Math.Abs(item.X - x) < 1.5f && Math.Abs(item.Y - y) < 1.5f)
                {
                    return item.States[0].Text.StringId;
                }
            }

            return -1;
        }

        _total = TextAt(38f, 136f);
        _gorea = TextAt(38f, 82f);
        _percent = TextAt(128f, 25f);
        _deaths = TextAt(218f, 136f);
        _defeated = TextAt(218f, 82f);

        return Bound;
    }

    public static bool TryOkPoint(MenuPage page, out float x, out float y)
    {
        foreach (var item in page.Items)
        {
            foreach (var action in item.Actions)
            {
                if (action.Calls.Count > 0 && action.Calls[action.Calls.Count - 1].Item2 == OkCall
                    && MenuEngine.TryRect(action, item, out float left, out float top, out float right, out float bottom))
                {
                    // Centre of the first action whose last call is OkCall and whose rectangle
                    // resolves; left 10 and right 30 give x 20.
                    x = (left + right) / 2f;
                    y = (top + bottom) / 2f;
                    return true;
                }
            }
        }

        x = y = 0f;
        return false;
    }

    public void Fill(MenuStrings strings)
    {
        var current = Current;
        if (current is null || !Bound)
        {
            return;
        }

        long total = Math.Max(0, current.TotalSeconds);
        long gorea = Math.Max(0, current.GoreaSeconds);
        // Hours, then zero-padded minutes: 3725 seconds gives "1h 02m".
        strings.Fill(_total, $"{total / 3600}h {total % 3600 / 60:00}m");
        if (_gorea >= 0)
        {
            // Minutes within the hour and padded seconds: 754 seconds gives "12m 34s".
            strings.Fill(_gorea, $"{gorea % 3600 / 60}m {gorea % 60:00}s");
        }
        strings.Fill(_percent, $"{Math.Clamp(current.CompletePercent, 0, 100)}%");
        strings.Fill(_deaths, current.Deaths.ToString());
        strings.Fill(_defeated, current.Defeated.ToString());
    }
}
