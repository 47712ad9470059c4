/*
 * Lays out and drives the hunter picker on the multiplayer menu pages. Binding finds each hunter's
 * icon, closed piece, highlight and portrait, shifts them onto a nine-slot row, and clones the
 * last hunter's pieces for the Trooper and Dark Samus slots. The resulting item indices are cached
 * per menu file in static tables so a file is bound once. Entering a picker or lobby page
 * refreshes the per-character skin lists, requests character pictures and shows or hides the extra
 * slots. Picker calls then resolve to a slot, which either opens a skin chooser or picks directly.
 * Skin lists live in _skinLists, which SkinsOf refills through RefreshSkins on a miss.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MphRead;
using MphRecomp.Config;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu {
    /// <summary>
    /// Nine slots: the HunterOrder hunters, then Trooper at 7 and Dark Samus at 8; Sylux shares
    /// hunter slot 5 and Samus shares slot 0.
    /// </summary>
    private const int PickerSlots = 9;
    private const int TrooperSlot = 7;
    private const int DarkSamusSlot = 8;
    private const int SyluxSlot = 5;
    /// <summary>
    /// SlotX centres slot 4 on SlotMid, so slot 0 sits at 128 - 4 * 28.4 = 14.4 and slot 8 at
    /// 241.6.
    /// </summary>
    private const float SlotStep = 28.4f;
    private const float SlotMid = 128f;
    private const float IconRowY = 134f;
    /// <summary>
    /// The x the page gives slot 0's icon and the spacing between icons; BindPickerPage subtracts
    /// this layout from SlotX to get each slot's shift.
    /// </summary>
    private const float VanillaFirstX = 26f;
    private const float VanillaStep = 34f;
    private const float IconScale = 0.93f;
    /// <summary>
    /// Pick calls run from 2300 to 2308 and focus calls from 2310 to 2318, so the two ranges never
    /// overlap.
    /// </summary>
    private const int PickCall = 2300;
    private const int PickFocusCall = 2310;
    private bool _coloursBaked;
    private static (List<MatchPlayer> Players, int[] LocalColours, int[] LobbyColours)? _lobbyColours;
    private static long _lobbyColoursAt;
    private ColourPop _colourPop;
    private const int PopW = 108;
    private const int PopH = 140;
    private const int PopArrow = 16;
    private (int, float, float, float, string, Func<(List<MatchPlayer>, int)?>, Action<int>)? _onlineBadge;
    private Chooser _chooser;
    private (byte[] Image, int Width, int Height, float Yaw, float X, float Y, float Z)? _rim, _greyRim;
    public const string ShuffleChoice = "shuffle";
    private bool _rimMissing;
    private (byte[] Image, int Width, int Height, float Yaw, float X, float Y, float Z)? _syluxIcon;
    private const int Hues = 36;
    /// <summary>
    /// These two bins sit just past the 36 hue bins, at indices 36 and 37.
    /// </summary>
    private const int LightBin = 36;
    private const int DarkBin = 37;
    /// <summary>
    /// BindPicker binds pickers on HunterPage and JoinHunterPage, and slot layers on LobbyPage and
    /// JoinLobbyPage.
    /// </summary>
    public const int TypePage = 25;
    public const int CreateJoinPage = 26;
    public const int ModePage = 27;
    public const int HunterPage = 35;
    public const int LobbyPage = 38;
    public const int JoinHunterPage = 36;
    public const int JoinLobbyPage = 39;
    private const int WifiPage = 52;
    public const int ResultsPage = 47;
    public const int LoadingPage = 15;
    public const int IntoGamePage = 17;
    private const int IntoGameTicks = 34;
    private static bool s_onlineHunterOnly;
    private static bool s_onlineEdit;
    private static bool s_onlineRulesEdited;
    private static Action<Hunter, string, string> s_botPick;
    private static (Hunter, string) s_botLook;
    private static bool s_botExtras;
    private static bool s_botPicked;
    const int TimeGoalDefault = 1;
    const int RandomArena = 29;
    public const string DefaultNickname = "HUNTER";
    private static bool _defaultsSet;
    private MenuFile _file;
    private MenuStrings _strings;
    internal static bool HeldRepeat;
    internal bool RuleStepped;
    const int TimeGoalStep = 6;
    internal bool RuleMoved;
    private const int IntoGameHold = 12;
    private const int IntoGameFade = 10;
    private const int VanillaLoadingAt = 4;
    private int _intoExitTicks;
    public Action<string> LeadInSetup;
    public Action LeadInFinish;
    MphRecomp.Multiplayer.MatchSettings _intoSettings;
    public Func<bool> OverGame;
    string _previewPicture, _previewPictureKey;
    private SeatItems[] _seats;
    private const int LightningSound = 16484;
    bool _resultsBound;
    private static int _resultsScroll;
    const float ResultsModeX = 193, ResultsPlaceX = 193;
    private static IDisposable _multicast;
    private static MphRecomp.Multiplayer.Net.LanHostInfo _joinTarget;
    private static volatile int _joinState;
    private static bool _setupFromHost;
    static bool _lastWasJoiner;
    static MphRecomp.Multiplayer.Net.LanHostInfo _lastHost;
    static bool _rejoin;
    bool _joinShown;
    int _joinLobbyVersion;
    int _shareVersion;
    static string _hostMap;
    int _lanTick;
    int _hostRetry;
    public const int AddressPage = 61;
    const int DotCall = 950;
    static bool _keypad;
    static bool _joinFromKeypad;
    string _hintRom, _hintShown, _hintShownFor;
    static string _hintAddress;
    private Action _intoStart;
    public const int NamePage = 62;
    /// <summary>
    /// Both key strings are 45 characters long and line up by position; FirstKeyCall plus 45 equals
    /// CapsCall.
    /// </summary>
    private const int FirstKeyCall = 297, CapsCall = 342, BackspaceCall = 343,
        EnterCall = 344, ShiftCall = 345, SpaceCall = 346, NameOkCall = 6, NameCancelCall = 5;
    private const string KeysLower = "1234567890-=qwertyuiopasdfghjklzxcvbnm,./;'[]";
    private const string KeysShift = "!@#$%^&*()_+QWERTYUIOPASDFGHJKLZXCVBNM<>?:~{}";
    static bool _keyboard;
    bool _cardSnapshot;
    bool _caps, _shift;
    string _profileDir;
    private static string s_profileHd;
    Action<string> _textDone;
    string _textPrompt;
    int _textMax;
    string _promptRom;
    char? _typedChar;
    bool _settleNext;
    public const int LicensePage = 60;
    private const int CardTabCall = 3;
    private const int CardTabNextCall = 4;
    private const int CardBackCall = 17;
    private const int CardNameCall = 255;
    private const int CardEditCall = 281;
    private const int CardTabPickCall = 951;
    private const int CardImportCall = 952;
    internal const float ImportDx = 200f;
    private const string ImportLabel = "import license";
    private const int CardTabSound = 2;
    internal const int CardTabX0 = 38;
    internal const int CardTabWidth = 25;
    internal const int CardTabY0 = 53;
    internal const int CardTabY1 = 72;
    private const double MenuTickSeconds = 0.033430226226176286;
    private static bool _card;
    private int _cardTab;
    private bool _cardKeepTab;
    private const float RankBoxNarrower = 96f;
    private const float RankBoxLower = 11f;
    private double _unsavedSeconds;
    private const float ChoiceInset = 0f;
    private static HunterLicense _unlocks;
    private static MatchResults _counted;
    public const string BeforeImportFile = "hunter_license.before_import.json";
    private static HunterLicense.MatchKills _kills;
    private static bool _lastWifi;
    private static string _lastSkin;
    private const int ExtraPickupsCall = 2340;
    private const int ExtraCharactersCall = 2341;
    private const int ExtraArenasCall = 2342;
    private const float DamageBoxY = 112f;
    private const float FriendlyFireBoxY = 92f;
    private const float PickupsBoxY = 72f;
    private const float CharactersBoxY = 52f;
    private const float RomDamageBoxY = 108.2f;
    private const float RomFriendlyFireBoxY = 82.8f;
    private const float WeaponsLabelDy = -26f;
    private const float WeaponsValueDy = -29f;
    private const float BoxOkDx = 89f;
    private const float BoxOkDy = -3f;
    private const float ArenasLift = 16f;
    private const float RomBoxTitleX = 128f;
    private const float RomBoxTitleY = 150f;
    /// <summary>Where the game's ADVANCED box item stands: under its title, around its rows.</summary>
    private const float RomAdvancedBoxX = 128f;
    private const float RomAdvancedBoxY = 116f;
    private static string s_extraRulesDir;
    private const float BoxPadX = 6f;
    private const float BoxPadBottom = 5f;
    private const float BoxPadTop = 10f;
    private const float BoxTabsY = -23f;
    private const float BoxScreenTop = -1f;
    private MenuPage _fitPage;
    private const int MusicNextCall = 2343;
    private const int MusicPrevCall = 2344;
    private const int MusicOpenCall = 2345;
    private const float MusicDx = -31f;
    private const float MusicDy = -122f;
    private const float MusicStretch = -26f;
    private const float MusicLabelDy = -5f;
    private const float MusicNameWidth = 90f;
    private const float ArenaLabelX = 84f;
    private const float ArenaLabelY = 141f;
    private const float ArenaNameX = 167f;
    private const float ArenaNameY = 136f;
    /// <summary>Where the game's ARENA row box stands (around the arena's name) and the x of the row's label.</summary>
    private const float RomArenaBoxX = 167f;
    private const float RomArenaBoxY = 136f;
    private const float RomArenaLabelX = 44f;
    private MenuFont _musicFont;
    private const float RomDescX = 56f;
    private const float RomDescY = 347f;
    private const float DescX = 128f;
    public const float DescTop = -159f;
    public const float DescPanelBottom = -155f;
    private const int DescWrapGrow = 150;
    private const int ModNextCall = 2350;
    private const int ModPrevCall = 2351;
    private const int ModPickCall = 2352;
    private const float ModDx = -120.75f;
    private const float ModDy = -92f;
    private const float ModStretch = -71.5f;
    private const float ModLabelDy = -13f;
    private const float ModNameWidth = 44f;
    private const float BattleLabelX = 44f;
    private const float BattleLabelY = 74f;
    private const float ModTapLeft = 0f;
    private const float ModTapPick = 24f;
    private const float ModTapRight = 66f;
    private const float ModTapEnd = 86f;
    private MenuFont _modFont;
    private int _modAt;
    private const int ResultsRowsShown = 4;
    private const int ResultsRowsMax = 8;
    private const float CompactScale = 0.8f;
    private const float CompactHalf = 7f;
    private const int Seat8CallBase = 5000;
    private const int Seat8CallStride = 1000;
    private const float Seats8Scale = 0.56f;
    private const float SeatBlockY = 102f;
    private const float Seats8Row1Y = 81f;
    private const float Seats8Row2Y = 129.5f;
    private const float TopBarLift = 22f;
    private const float Panel8Scale = 0.8f;
    private const float Panel8LeftX = 167f;
    private const float Panel8RightX = 221f;
    private const int SideViewPickCall = 2360;
    private const int SideViewRoom = 93;
    private const float SideRowDx = 82f;
    private const float SideRowDy = -33f;
    private const float SideStretch = -31.5f;
    private const int SideLabelWrap = 48;
    private static bool s_sideView;
    private const float TpX0 = 40f;
    private const float TpX1 = 216f;
    private const float TpY0 = 14f;
    private const float TpTitle = 10f;
    private const float TpIconTop = 29f;
    private const float TpGap = 30f;
    private const float TpDiameter = 24f;
    private const int TpPerRow = 5;
    private const float TpValueX0 = 136f;
    private const float TpValueX1 = 206f;
    private const float TpRowH = 12f;
    private const float TpHintWidth = 164f;
    private const int TryZeroSlot = 9;
    private ValueEdit _valEdit;
    private const float VeBoxX0 = 192.5f;
    private const float VeBoxX1 = 227.5f;
    private const float VeBoxHalf = 8.5f;

    /// <summary>
    /// Caches the lookup per skin for 2000 ms of Environment.TickCount64, so a badge drawn every
    /// frame checks the disk at most every two seconds. A null picker root caches false.
    /// </summary>
    private bool TrooperImported(string skin) {
        long now = Environment.TickCount64;
        // Item2 is the tick count when the value was stored and Item1 is the stored answer.
        if (_badgeImported.TryGetValue(skin, out var seen) && now - seen.Item2 < 2000L) {
            return seen.Item1;
        }
        string root = PickerHdRoot;
        bool imported = root != null && Characters.Imported(root, skin);
        _badgeImported[skin] = (imported, now);
        return imported;
    }

    /// <summary>
    /// Returns the two badge colours for a player at a colour index, or null when the look has no
    /// entry or the index is out of range.
    /// </summary>
    private ((byte, byte, byte), (byte, byte, byte))? HandBadge(MatchPlayer p, int colour) {
        string look = Characters.IsOriginal(p.Skin) ? p.Hunter.ToString() : p.Skin;
        if (StandinPictures.Of(look).HasValue && !look.Equals("DarkSamusStandin", StringComparison.OrdinalIgnoreCase) && !TrooperImported(look)) {
            look = "ds_" + look;
        }
        // The table packs two colours per index, so colour 3 reads entries 6 and 7. Any index
        // whose second entry falls past the end returns null.
        if (!s_handBadges.TryGetValue(look, out uint[] colours) || colour < 0 || 2 * colour + 1 >= colours.Length) {
            return null;
        }
        return (ToRgb(colours[2 * colour]), ToRgb(colours[2 * colour + 1]));
    }

    private static float SlotX(int slot) => SlotMid + (slot - 4) * SlotStep;

    public static (float, float) HunterIconTap(int slot) => (SlotX(slot), IconRowY);

    public static (float, float) HunterPortraitTap => (70f, 77f);

    /// <summary>
    /// The y of each chooser centre is negated, as BadgeTap does for badges.
    /// </summary>
    public (string, List<string>, int, (float, float)[])? ChooserProbe => _chooser == null
        ? null
        : (_chooser.Title, _chooser.Skins, _chooser.Focus, _chooser.Centres.Select(c => (c.Item1, -c.Item2)).ToArray());

    public (float, float, float) BadgeTap(int seat) => (_badges[seat].Item1, -_badges[seat].Item2, _badges[seat].Item3);

    public static string CharacterHdRoot { get; set; }
    public static string CharacterPicturesDir { get; set; }

    /// <summary>
    /// Falls back to the profile's "hd" folder and gives null when neither is set; callers check
    /// for null before using it.
    /// </summary>
    string PickerHdRoot => CharacterHdRoot ?? (_profileDir == null ? null : Path.Combine(_profileDir, "hd"));
    string PickerPicturesDir => CharacterPicturesDir ?? (_profileDir == null ? null : CharacterPictures.Dir(_profileDir));

    /// <summary>
    /// Only slots 0, 5, 7 and 8 have a character; every other slot gives null.
    /// </summary>
    private static Character SlotCharacter(int slot) => slot switch {
        0 => Characters.Samus,
        SyluxSlot => Characters.Sylux,
        TrooperSlot => Characters.Trooper,
        DarkSamusSlot => Characters.DarkSamus,
        _ => null,
    };

    /// <summary>
    /// Slots past HunterOrder take their character's base hunter, so this is only valid for such
    /// slots when SlotCharacter returns a character.
    /// </summary>
    private static Hunter SlotHunter(int slot) =>
        slot >= HunterOrder.Length ? SlotCharacter(slot).Base : HunterOrder[slot];

    /// <summary>
    /// Trooper and Dark Samus are recognised by character whatever the hunter is. Any other look
    /// maps to its hunter's position, and a hunter missing from HunterOrder gives -1, which is
    /// clamped to slot 0.
    /// </summary>
    private static int SlotOf(Hunter hunter, string skin) {
        Character character = Characters.Of(hunter, skin);
        if (ReferenceEquals(character, Characters.Trooper)) {
            return TrooperSlot;
        }
        if (ReferenceEquals(character, Characters.DarkSamus)) {
            return DarkSamusSlot;
        }
        return Math.Max(0, Array.IndexOf(HunterOrder, hunter));
    }

    /// <summary>
    /// Rebuilds the list for every character. With no picker root, a character that has an original
    /// gets only "original" and any other gets an empty list, which keeps its slot closed.
    /// </summary>
    private void RefreshSkins() {
        _skinLists.Clear();
        string root = PickerHdRoot;
        foreach (Character c in Characters.All) {
            List<string> skins;
            if (root != null) {
                skins = Characters.Skins(c, root);
            } else if (!c.HasOriginal) {
                skins = new List<string>();
            } else {
                skins = new List<string> { "original" };
            }
            _skinLists[c.Id] = skins;
        }
    }

    private List<string> SkinsOf(Character c) {
        // A miss triggers a full rebuild. After the rebuild every id in Characters.All is present,
        // so the indexer below finds the key.
        if (!_skinLists.ContainsKey(c.Id)) {
            RefreshSkins();
        }
        return _skinLists[c.Id];
    }

    /// <summary>
    /// An extra slot opens when its character has an original or extra characters are shown (the
    /// bot's own flag while a bot picks), and even then only if it has at least one skin.
    /// </summary>
    private bool SlotOpen(int slot) {
        if (slot >= HunterOrder.Length) {
            if (SlotCharacter(slot).HasOriginal || (BotPicking ? s_botExtras : ShownCharacters)) {
                return SkinsOf(SlotCharacter(slot)).Count > 0;
            }
            return false;
        }
        return HunterOpen(HunterOrder[slot]);
    }

    /// <summary>
    /// While a bot picks, the picker shows the bot's look rather than the local player's.
    /// </summary>
    private (Hunter, string) PickerLook => BotPicking ? s_botLook : (_setup.MyHunter, _setup.MySkin);

    /// <summary>
    /// Keeps the current skin when it belongs to this slot's character and is still listed
    /// (case-insensitive), and otherwise shows the first skin. Returns null for slots without a
    /// character or without skins.
    /// </summary>
    private string DisplaySkin(int slot) {
        Character character = SlotCharacter(slot);
        if (character == null) {
            return null;
        }
        List<string> skins = SkinsOf(character);
        if (skins.Count == 0) {
            return null;
        }
        (Hunter hunter, string skin) = PickerLook;
        if (ReferenceEquals(Characters.Of(hunter, skin), character) && skin != null && skins.Contains(skin, StringComparer.OrdinalIgnoreCase)) {
            return skin;
        }
        return skins[0];
    }

    /// <summary>
    /// Reads the item count before AddItem and returns it, so callers get the index the new item
    /// takes.
    /// </summary>
    private static int AddTo(MenuPage page, Func<int, MenuItem> make) {
        int index = page.Items.Count;
        page.AddItem(make);
        return index;
    }

    /// <summary>
    /// Binding adds items to the pages, so binding a file twice would add them again; the static
    /// tables keyed by file prevent that. Both tables must hold the file before the cached values
    /// are reused.
    /// </summary>
    private void BindPicker(MenuFile file, MenuStrings strings) {
        if (s_pickerBound.TryGetValue(file, out var picker) && s_lobbyBound.TryGetValue(file, out var layers)) {
            _picker = picker;
            _lobbyLayers = layers;
            return;
        }
        _picker = new Dictionary<int, PickerItems>();
        _lobbyLayers = new Dictionary<int, int[]>();
        // Only pages the file actually has are bound. A page whose pieces are missing is logged
        // and left out of _picker, so OnPickerCall ignores calls on it.
        foreach (int index in new[] { HunterPage, JoinHunterPage }) {
            if (file.Pages.Count > index) {
                PickerItems items = BindPickerPage(file, strings, file.Pages[index]);
                if (items != null) {
                    _picker[index] = items;
                } else {
                    Log?.Invoke($"multiplayer: page {index}: hunter pieces not found: no TROOPER / DARK SAMUS");
                }
            }
        }
        foreach (int index in new[] { LobbyPage, JoinLobbyPage }) {
            if (file.Pages.Count > index) {
                MenuPage page = file.Pages[index];
                // Each lobby page gets nine blank items, one per slot, and their indices are kept
                // in slot order.
                _lobbyLayers[index] = Enumerable.Range(0, PickerSlots)
                    .Select(_ => AddTo(page, n => new MenuItem { Index = n }))
                    .ToArray();
            }
        }
        // The result is stored even when a page failed, so a later bind of the same file does not
        // retry it.
        s_pickerBound.AddOrUpdate(file, _picker);
        s_lobbyBound.AddOrUpdate(file, _lobbyLayers);
    }

    /// <summary>
    /// Lays a hunter page out for nine slots: each hunter's icon, closed piece and highlight move onto the nine-slot
    /// row, and slots 7 and 8 (TROOPER, DARK SAMUS) get copies of the last hunter's pieces (big portrait, icon, closed
    /// piece, highlight, and the name and alt-form texts its highlight shows on focus, top first), with their own
    /// calls, name and their body's alt form. Null when a hunter's pieces aren't on the page.
    /// </summary>
    private PickerItems BindPickerPage(MenuFile file, MenuStrings strings, MenuPage page) {
        var g = new HunterPickerLookup { file = file, page = page, strings = strings };
        var items = new PickerItems();
        int[][] texts = new int[HunterOrder.Length][];
        for (int slot = 0; slot < HunterOrder.Length; slot++) {
            var h = new HunterSlotLookup { name = HunterOrder[slot].ToString().ToLowerInvariant(), slot = slot, hunterPicker = g };
            items.Icon[slot] = FindItem(page, h.IsPickerIcon);
            items.Off[slot] = FindItem(page, h.IsPickerOff);
            items.Highlight[slot] = FindItem(page, h.IsPickerHighlight);
            items.Portrait[slot] = FindItem(page, h.IsPickerPortrait);
            if (items.Icon[slot] < 0 || items.Off[slot] < 0 || items.Highlight[slot] < 0 || items.Portrait[slot] < 0) {
                return null;
            }
            // Sorting by descending y puts the name at [0] and the alt-form text at [1]. A
            // highlight with fewer than two focus texts fails the whole bind.
            texts[slot] = page.Items[items.Highlight[slot]].Links.Where(g.IsFocusTextLink).Select(l => l.Target).OrderByDescending(g.PickerItemY).ToArray();
            if (texts[slot].Length < 2) {
                return null;
            }
            // Only the icon, closed piece and highlight move; the portrait stays put. For slot 0,
            // dx = 14.4 - 26 = -11.6, and for slot 6, dx = 184.8 - 230 = -45.2.
            var move = new SlotShift { dx = SlotX(slot) - (VanillaFirstX + slot * VanillaStep) };
            foreach (int item in new[] { items.Icon[slot], items.Off[slot], items.Highlight[slot] }) {
                page.ReplaceItem(item, new SlotItemShift { it = page.Items[item], slotOffset = move }.CloneShifted);
            }
        }
        // The last hunter's pieces are the templates for both copied slots.
        int last = HunterOrder.Length - 1;
        g.srcBig = page.Items[items.Portrait[last]];
        g.srcIcon = page.Items[items.Icon[last]];
        g.srcOff = page.Items[items.Off[last]];
        g.srcHi = page.Items[items.Highlight[last]];
        g.srcName = page.Items[texts[last][0]];
        g.srcAlt = page.Items[texts[last][1]];
        foreach (int slot in new[] { TrooperSlot, DarkSamusSlot }) {
            Character character = SlotCharacter(slot);
            // The copy's alt-form text is the alt text of the hunter its character is based on,
            // found by that hunter's position in HunterOrder.
            int body = Array.IndexOf(HunterOrder, character.Base);
            var words = new SlotTextCopy { nameText = character.Name, altText = strings[StringOf(page, texts[body][1])], pickerSources = g };
            // dx places the copied pieces at SlotX(slot) relative to the template icon's x.
            var copy = new SlotPieceCopy { s = slot, dx = SlotX(slot) - g.srcIcon.X, map = new Dictionary<int, int>(), slotTexts = words };
            // The copied highlight's focus links show the copies, not the last hunter's own pieces.
            copy.map[texts[last][0]] = AddTo(page, words.CloneNameText);
            // The map entries for name, alt text and portrait must exist before RemapLink runs,
            // and the highlight is cloned last because it uses copy.links.
            copy.map[texts[last][1]] = AddTo(page, words.CloneAltText);
            copy.map[items.Portrait[last]] = items.Portrait[slot] = AddTo(page, copy.ClonePortrait);
            items.Icon[slot] = AddTo(page, copy.CloneIcon);
            items.Off[slot] = AddTo(page, copy.CloneOff);
            copy.links = g.srcHi.Links.Select(copy.RemapLink).ToList();
            items.Highlight[slot] = AddTo(page, copy.CloneHighlight);
        }
        // One blank item per picker page, kept in items.Layer.
        items.Layer = AddTo(page, n => new MenuItem { Index = n });
        return items;
    }

    /// <summary>
    /// Rewrites call 138 to a pick call and call 145 to a focus call for slot s, leaving every
    /// other call as it is. For s = 7, 138 becomes 2307 and 145 becomes 2317.
    /// </summary>
    private static IReadOnlyList<(int, int)> Recall(IReadOnlyList<(int, int)> calls, int s) =>
        calls.Select(c => c.Item2 == 138 ? (c.Item1, PickCall + s)
            : c.Item2 == 145 ? (c.Item1, PickFocusCall + s)
            : c).ToList();

    /// <summary>
    /// Clears any open chooser on every page change. On picker and lobby pages it refreshes skins
    /// and requests pictures for the four characters with skins. Lobby pages have no _picker entry
    /// and stop there.
    /// </summary>
    private void EnterPicker(MenuEngine menu, int page) {
        _chooser = null;
        if (page is not (HunterPage or JoinHunterPage or LobbyPage or JoinLobbyPage)) {
            return;
        }
        RefreshSkins();
        foreach (Character character in new[] { Characters.Trooper, Characters.DarkSamus, Characters.Samus, Characters.Sylux }) {
            foreach (string skin in SkinsOf(character)) {
                CharacterPictures.For(PickerHdRoot, PickerPicturesDir, skin);
            }
        }
        if (!_picker.TryGetValue(page, out PickerItems items)) {
            return;
        }
        // An open extra slot shows its icon and highlight; a closed one shows only its closed
        // piece.
        foreach (int slot in new[] { TrooperSlot, DarkSamusSlot }) {
            bool open = SlotOpen(slot);
            ShowAtEntry(menu, items.Icon[slot], open, false);
            ShowAtEntry(menu, items.Highlight[slot], open, false);
            ShowAtEntry(menu, items.Off[slot], !open, false);
        }
    }

    private void WarmPictures(MenuEngine menu) {
        // Runs once per CharacterPictures.Generation. The generation is recorded before the root
        // check, so missing folders do not retry on every tick until the generation changes.
        if (!CharacterPictures.HostRenders || menu.Page == null || _picturesWarmed == CharacterPictures.Generation) {
            return;
        }
        _picturesWarmed = CharacterPictures.Generation;
        if (PickerHdRoot == null || PickerPicturesDir == null) {
            return;
        }
        RefreshSkins();
        int queued = 0;
        foreach (Character character in new[] { Characters.Trooper, Characters.DarkSamus, Characters.Samus, Characters.Sylux }) {
            foreach (string skin in SkinsOf(character)) {
                // Counts skins that have no picture yet and are waiting in the queue, for the log
                // line only.
                if (!CharacterPictures.For(PickerHdRoot, PickerPicturesDir, skin).HasValue && CharacterPictures.Pending(skin)) {
                    queued++;
                }
            }
        }
        if (queued > 0) {
            Log?.Invoke($"multiplayer: {queued} character picture(s) queued ahead of SELECT HUNTER");
        }
        BakeAllColours();
    }

    private void BakeAllColours() {
        // Runs once, only outside the public build and only when a "bake_colours" file exists in
        // the pictures folder. WarmPictures has already made sure PickerPicturesDir is not null.
        if (_coloursBaked || RecompSettings.PublicBuild || !File.Exists(Path.Combine(PickerPicturesDir, "bake_colours"))) {
            return;
        }
        _coloursBaked = true;
        var looks = new List<MatchPlayer>();
        // Seven original hunters plus every non-original skin of the four skinned characters. With
        // three such skins that makes 10 looks, and 10 x 8 = 80 picture requests.
        foreach (Hunter hunter in new[] { Hunter.Samus, Hunter.Kanden, Hunter.Trace, Hunter.Sylux, Hunter.Noxus, Hunter.Spire, Hunter.Weavel }) {
            looks.Add(new MatchPlayer { Hunter = hunter });
        }
        foreach (Character character in new[] { Characters.Samus, Characters.Trooper, Characters.DarkSamus, Characters.Sylux }) {
            foreach (string skin in SkinsOf(character).Where(s => !Characters.IsOriginal(s))) {
                looks.Add(new MatchPlayer { Hunter = character.Base, Character = Characters.IdFor(character.Base, skin), Skin = skin });
            }
        }
        foreach (MatchPlayer look in looks) {
            for (int colour = 0; colour < 8; colour++) {
                CharacterPictures.ForColour(PickerHdRoot, PickerPicturesDir, look, colour);
            }
        }
        Log?.Invoke($"multiplayer: bake_colours: {looks.Count} looks x 8 colours queued");
    }

    /// <summary>
    /// Returns true when the call belongs to the picker, even if nothing happens. Focus calls are
    /// taken and ignored.
    /// </summary>
    private bool OnPickerCall(MenuEngine menu, int call) {
        if (!_picker.ContainsKey(menu.Page.Index)) {
            return false;
        }
        if (call >= PickFocusCall && call < PickFocusCall + PickerSlots) {
            return true;
        }
        // Calls 132 to 138 map to slots 0 to 6, so call 135 is slot 3, while the pick calls cover
        // all nine slots, so 2307 is slot 7. Anything else is not a picker call.
        int slot = call >= 132 && call <= 138 ? call - 132
            : call >= PickCall && call < PickCall + PickerSlots ? call - PickCall
            : -1;
        if (slot < 0) {
            return false;
        }
        // A closed slot takes the call without acting on it.
        if (!SlotOpen(slot)) {
            return true;
        }
        Character character = SlotCharacter(slot);
        List<string> skins = character == null ? new List<string>() : SkinsOf(character);
        // Several skins open the chooser. One skin picks it directly, and a slot with no skins or
        // no character picks its hunter with a null skin.
        if (skins.Count > 1) {
            OpenChooser(menu, 0, character, slot);
            return true;
        }
        Pick(menu, SlotHunter(slot), skins.Count == 1 ? skins[0] : null);
        return true;
    }
}
