using MphRead;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>The calls that step the arena (113 also opens the arena list), the rules tab's call and the radar switch's.</summary>
    private const int NextArenaCall = 113, PrevArenaCall = 114, OpenSpecificPageCall = 1, SetRadarCall = 118;

    /// <summary>A mode: its id, the call that picks it, its rules page, name, solo and team modes, rules, and the
    /// indexes of its default goal and time limit.</summary>
    private sealed record ModeInfo(int Id, int Call, int Page, string Name, GameMode Solo, GameMode Teams, Rule[] Rules,
        int GoalDefault, int TimeLimitDefault);

    /// <summary>The match being set up: mode, rules, arena, the player's own choices and the eight seats.</summary>
    private sealed class Setup
    {
        public int Mode = 2;
        public bool ModeChosen, RulesSeen, TeamPlay, AutoReset, Radar, Affinity, FriendlyFire;
        public string? ModMode;
        public int Goal, TimeLimit, TimeGoal, Damage = 1, Arena;
        public Hunter MyHunter = Hunter.Samus;
        public string? MySkin, MyCharacter;
        public int MyColour = -1;
        public string Nickname = DefaultNickname;
        public int Rank;
        /// <summary>Seat 0 is the player's own.</summary>
        public Seat[] Seats = Enumerable.Range(0, 8).Select(i => new Seat { Used = i == 0, Ready = i == 0 }).ToArray();
    }

    /// <summary>A lobby seat: who sits there (the player, a bot or someone who joined) and how.</summary>
    private sealed class Seat
    {
        public bool Used, Ready, Bot, Remote;
        public Hunter Hunter = Hunter.Samus;
        public int Level, Team, Rank, JoinerId;
        public string? Name, Skin, Character;
        public int ColourPick = -1;
    }

    /// <summary>A lobby seat's items on the page (-1: not there).</summary>
    private sealed class SeatItems
    {
        public Dictionary<Hunter, int> Portrait = new();
        public int Name = -1, Left = -1, Right = -1, ArrowFrame = -1, TeamA = -1, TeamB = -1, Check = -1, Remove = -1, Spot = -1, Grid = -1;
        public int[] Stars = [-1, -1, -1];
    }

    /// <summary>The hunter picker's items per slot on a hunter page (icon, highlight, closed piece, big portrait), and the layer its pictures are drawn on.</summary>
    private sealed class PickerItems
    {
        public int[] Icon = Enumerable.Repeat(-1, PickerSlots).ToArray();
        public int[] Highlight = Enumerable.Repeat(-1, PickerSlots).ToArray();
        public int[] Off = Enumerable.Repeat(-1, PickerSlots).ToArray();
        public int[] Portrait = Enumerable.Repeat(-1, PickerSlots).ToArray();
        public int Layer = -1;
    }

    /// <summary>An open skin grid: whose pick it is, its skins and their centres, its layout and focus.</summary>
    private sealed class Chooser
    {
        public int Page, Layer = -1, Seat, Slot, Focus, PerRow = 1, Tick;
        public Character Character;
        public string Title = "";
        public List<string> Skins = new();
        public (float, float)[] Centres = [];
        public float X0, X1, Y0, Y1, Gap, Diameter;
        public bool Hint;
        public Action<string>? OnPick;
    }

    /// <summary>The open try controls sheet.</summary>
    private sealed class TryPicker
    {
        public int Page, Layer, Rows, Focus, LastIcon, Tick;
        public List<int> Slots = new();
        public (float X, float Y)[] Centres = [];
        public Func<bool> Active;
        public Action<bool> SetActive;
        public Action<(Hunter Hunter, string? Skin, string Id)> Pick;
    }

    /// <summary>A rule's value being typed, inline or in the keypad pop-up.</summary>
    private sealed class ValueEdit
    {
        public Rule Rule;
        public int Page, Layer, Lit = -1, LitTicks, Tick;
        public float RowY;
        public string Text = "";
        public bool Fresh, InPopup;
    }

    /// <summary>A key of the value keypad: its label, its sprite and text items and how far they are moved.</summary>
    private sealed class PadKey
    {
        public char Label;
        public MenuItem Key;
        public MenuItem? Text;
        public float Dy, TextDy;
        /// <summary>Where its sprite is, in the pad's own page coordinates.</summary>
        public (float MinX, float MinY, float MaxX, float MaxY) Rect;
    }

    /// <summary>The lobby portraits' looks: the last one per seat, a fading one per seat, the skin shown per item.</summary>
    private sealed class LobbyLooks
    {
        public int Page = -1;
        public (Hunter, string?)?[] Last = new (Hunter, string?)?[8];
        public (int, string?, int)?[] Ghost = new (int, string?, int)?[8];
        public Dictionary<int, string?> Shown = new();
    }

    /// <summary>The extra rules' strings on a menu file: its three values and the ADVANCED summary line (-1: none).</summary>
    private sealed class ExtraRulesBound
    {
        public int PickupsValue = -1, CharactersValue = -1, ArenasValue = -1, Summary = -1;
    }

    /// <summary>The match music row's items per page and its value string.</summary>
    private sealed class MatchMusicBound
    {
        public Dictionary<int, int[]> Items = new();
        public int Value = -1;
    }

    /// <summary>The mod mode row on the mode page: its items, strings and description item.</summary>
    private sealed class ModModesBound
    {
        public int[] Items = [];
        public int Label = -1, Name = -1, Desc = -1, DescItem = -1;
    }

    /// <summary>The results page's rows 5 to 8: their name and value items and strings.</summary>
    private sealed class ResultsCopies
    {
        public int[][] Name = [], Value = [], ValueString = [];
        public int[] NameString = [];
    }

    /// <summary>The lobby's seats 5 to 8 per page, their name strings and the settings panel's two columns per page.</summary>
    private sealed class Seats8Bound
    {
        public Dictionary<int, SeatItems[]> Seats = new();
        public Dictionary<int, (int[], int[])> Panel = new();
        public int[] Strings = [];
    }

    /// <summary>The side view row on the mode page.</summary>
    private sealed class SideViewBound
    {
        public int[] Items = [];
        public int Box = -1, Label = -1, Name = -1, Desc = -1, DescItem = -1;
    }

    /// <summary>BinColour's points: those of bin k (its hue bins' centre at k * 10 + 5 degrees).</summary>
    private sealed class HueBin
    {
        public int k;
        public int centre;
        public List<(float angleDeg, float share, float radius, int bin)> mine;

        internal bool InHueBin((float, float, float, int Bin) pt) => pt.Bin == k;

        /// <summary>The mean of a value over the bin's points; fallback when it has none.</summary>
        internal float MeanOverBin(Func<(float angleDeg, float share, float radius, int bin), float> of, float fallback) =>
            mine.Count == 0 ? fallback : mine.Average(of);
    }
}
