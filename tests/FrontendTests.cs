/*
 * Checks the game's front end by building its data in memory and driving the real menu, map,
 * license, replay and campaign code with scripted keys and touches. The tests then assert on the
 * text the code prints or the files it saves. MenuData packs menu pages into the binary layout
 * MenuFile reads, and the door and local-play builders place their items so the tests' touch
 * coordinates land on them. MapFiles fills a temporary folder with sprites and strings and answers
 * model loads through a hook, so the map, minimap and campaign tests share one small area of three
 * parts. Tests that change process-wide hooks or settings put them back in finally blocks or
 * Dispose, so each test leaves that static state as it found it.
 */
using MphRead;
using MphRead.Entities;
using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Frontend.Redraw;
using MphRecomp.Multiplayer;
using MphRecomp.Replay;
using OpenTK.Mathematics;
using Xunit;

namespace MphRecomp.Tests;

/// <summary>
/// Tests that save licenses, settings, replays or campaign files make their own temporary folder,
/// so nothing they write reaches another test.
/// </summary>
public class FrontendTests
{
    [Fact]
    public void ControlCaptionPrefersTheKeyboardWordingWhenAsked()
    {
        // The same key gives the keyboard caption when keys is true and the controller caption by
        // default.
        Assert.Equal("move the mouse forward to look up.", ControlHints.For("lookinvert.off", keys: true));
        Assert.Equal("push the right stick up to look up.", ControlHints.For("lookinvert.off"));
        // Where a hint has only one wording, asking for keys falls back to that wording rather
        // than failing.
        Assert.Equal(ControlHints.All["sensitivity"], ControlHints.For("sensitivity", keys: true));   // no keyboard wording
        // Lookup is case-sensitive: a key that differs only in its capital letter finds nothing.
        Assert.Equal("", ControlHints.For("Lookinvert.off"));
    }

    [Fact]
    public void SettingHintTriesTheValueThenTheLabelWithBuildVariantsFirst()
    {
        // The keys are label.value for one value, label.public and label.desktop for the build
        // variants, and the bare label; log has only a desktop entry.
        var table = new Dictionary<string, string>
        {
            ["scale.100%"] = "full", ["scale"] = "bare", ["scale.public"] = "pub", ["scale.desktop"] = "desk", ["log.desktop"] = "folder",
        };
        // A match on the value key wins even when both build variants would also match.
        Assert.Equal("full", SettingHints.For(table, "scale", "100%", publicBuild: true, desktop: true));
        Assert.Equal("bare", SettingHints.For(table, "scale", "50%", false, false));
        // With both flags set and no value match, the public variant is chosen over the desktop
        // one.
        Assert.Equal("pub", SettingHints.For(table, "scale", "50%", true, true));
        Assert.Equal("desk", SettingHints.For(table, "scale", "50%", false, true));
        // The value On has no entry, so the label is tried; log has no public variant, so the
        // desktop one answers.
        Assert.Equal("folder", SettingHints.For(table, "log", "On", true, true));
        // With neither build flag set, log has no bare entry to fall back on, so the result is
        // null.
        Assert.Null(SettingHints.For(table, "log", "on", false, false));
        // Label lookup is case-sensitive as well.
        Assert.Null(SettingHints.For(table, "Scale", "50%", false, false));
        // Online drops the spaces from the label to build an online key with the value; when that
        // key exists it wins, and when the label's case differs, as on the next line, the fallback
        // passed in comes back.
        Assert.Equal(SettingHints.All["online.voicechat.on"], SettingHints.Online("voice chat", "on", "own"));
        Assert.Equal("own", SettingHints.Online("Voice Chat", "on", "own"));
    }

    [Fact]
    public void DiscordWordmarkIsWhiteWithCoverageInAlpha()
    {
        // Draw returns the width, the height and the RGBA bytes at four per pixel, so the buffer
        // holds w × h × 4 bytes.
        var (w, h, px) = DiscordLogo.Draw(DiscordLogo.TexelsHigh);
        Assert.Equal((267, 42), (w, h));
        Assert.Equal(w * h * 4, px.Length);
        // Offset 1 of each pixel, the green byte, is full everywhere, whatever that pixel's
        // coverage.
        Assert.All(Enumerable.Range(0, w * h), i => Assert.Equal(255, px[i * 4 + 1]));
        // At least one pixel is fully covered, so the wordmark is not blank.
        Assert.Contains(Enumerable.Range(0, w * h), i => px[i * 4 + 3] == 255);
        // Offset y × w × 4 + 3 is the alpha of the pixel at x = 0 in row y.
        Assert.All(Enumerable.Range(0, h), y => Assert.Equal(0, px[y * w * 4 + 3]));   // the margin column
    }

    [Fact]
    public void SaveDataButtonIsAnOrangeRingWithArrowsOnBlack()
    {
        var (w, h, px) = SaveDataPicture.Draw();
        Assert.Equal((32, 32), (w, h));
        // Pixel (x, y) starts at byte (y × 32 + x) × 4 of the RGBA buffer.
        byte[] At(int x, int y) => px.AsSpan((y * 32 + x) * 4, 4).ToArray();
        Assert.Equal([0xE6, 0x63, 0x08, 255], At(11, 15));   // the up arrow's shaft
        Assert.Equal([0, 0, 0, 255], At(16, 16));            // the black disc
        // Transparent pixels still carry the orange colour bytes; only their alpha is zero.
        Assert.Equal([0xE6, 0x63, 0x08, 0], At(0, 0));       // outside: orange, transparent
    }

    [Fact]
    public void ImportCardPictureDrawsItsLayersAndGreysWhenOff()
    {
        // The width comes back from Draw, so At steps through the rows at the drawn width.
        var (w, _, px) = ImportCardPictures.Draw(ImportCardPictures.Alert, 64, 2);
        byte[] At(byte[] p, int x, int y) => p.AsSpan((y * w + x) * 4, 4).ToArray();
        Assert.Equal([255, 255, 255, 255], At(px, 32, 20));   // the exclamation mark
        Assert.Equal([220, 24, 24, 255], At(px, 10, 32));     // the red plate
        Assert.Equal([0, 0, 0, 0], At(px, 0, 0));
        // The off picture keeps the same layout: the red plate's pixel turns grey 35 and stays
        // opaque.
        var (_, _, off) = ImportCardPictures.Draw(ImportCardPictures.Alert, 64, 2, off: true);
        Assert.Equal([35, 35, 35, 255], At(off, 10, 32));
        // Both medal buffers are all zero bytes, so neither has an opaque pixel, and each call
        // gives null.
        Assert.Null(ImportCardPictures.SuitFromMedal(40, 40, new byte[40 * 40 * 4]));
        Assert.Null(ImportCardPictures.SuitFromMedal(100, 100, new byte[100 * 100 * 4]));   // nothing opaque to trace
    }

    [Fact]
    public void MatchSetupLineRoundTripsAndBecomesLaunchArguments()
    {
        // The arena name contains the setup line's own separator, so the round trip below shows
        // that Read recovers it intact; LocalSeat 1 points at the second player added below.
        var s = new MatchSettings { Mode = GameMode.BountyTeams, Arena = "Combat Hall; 2", LocalSeat = 1, TimeLimitSeconds = 90.5f, FriendlyFire = false };
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Kanden, Team = 1, Bot = true, BotLevel = 3 });
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Spire, Nickname = "Sam", ColourPick = 3 });
        // TryPart, joined on after a semicolon, marks the line as a try, which LaunchArgs turns
        // into try=1.
        string line = MatchSetupText.Write(s) + ";" + MatchSetupText.TryPart;
        MatchSettings back = MatchSetupText.Read(line);
        // Writing what was read gives back the identical line, so nothing is lost or reordered on
        // the way.
        Assert.Equal(line, MatchSetupText.Write(back) + ";" + MatchSetupText.TryPart);
        // PointGoal was never set and comes back null, while the fractional time limit and the
        // false friendly fire both survive.
        Assert.Equal((GameMode.BountyTeams, "Combat Hall; 2", 90.5f, false, (int?)null), (back.Mode, back.Arena, back.TimeLimitSeconds, back.FriendlyFire, back.PointGoal));
        Assert.Equal((Hunter.Spire, "Sam", (string?)null, 3), (back.Players[1].Hunter, back.Players[1].Nickname, back.Players[1].Skin, back.Players[1].ColourPick));
        var args = MatchSetupText.LaunchArgs(line);
        // The hunter argument is the local seat's hunter, so seat 1 gives the second player's; the
        // whole line is passed on under ArgName.
        Assert.Equal(("Spire", "1", line), (args["hunter"], args["try"], args[MatchSetupText.ArgName]));
        // Written with host, the line turns into network arguments that open the menu, and no
        // setup line is passed on.
        args = MatchSetupText.LaunchArgs(MatchSetupText.Write(s, "host"));
        Assert.Equal(("host", "1", false), (args["net"], args["menu"], args.ContainsKey(MatchSetupText.ArgName)));
    }

    /// <summary>
    /// Each line breaks one rule: a key with no value, a player of three fields where a full one
    /// has seven, an unknown mode, and local=3 with only one player listed.
    /// </summary>
    [Theory]
    [InlineData("mode=Battle;arena")]
    [InlineData("mode=Battle;p=Samus,0,0")]
    [InlineData("mode=Nope")]
    [InlineData("mode=Battle;p=Samus,0,0,0,0,0,;local=3")]
    public void MalformedSetupLineIsRefused(string line)
    {
        // Any exception type passes; the test only needs the line to be refused before any
        // arguments are built.
        Assert.ThrowsAny<Exception>(() => MatchSetupText.LaunchArgs(line));
    }

    // --- hunter license ---

    private static string LicenseFile(string dir) => Path.Combine(dir, HunterLicense.FileName);

    [Fact]
    public void SignedLicenseLoadsAndAnEditedOneIsSetAsideForTheSignedCopy()
    {
        // A fresh temporary folder keeps this license apart from every other test's.
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Save writes the license together with a .bak copy, which Load falls back on below.
        new HunterLicense { Name = "SAMUS", LocalMatches = 5 }.Save(dir);
        Assert.Equal(("SAMUS", 5), (HunterLicense.Load(dir).Name, HunterLicense.Load(dir).LocalMatches));
        // The edit depends on the saved JSON writing the field as "LocalMatches": 5 with a space;
        // afterwards the contents no longer match the signature.
        string edited = File.ReadAllText(LicenseFile(dir)).Replace("\"LocalMatches\": 5", "\"LocalMatches\": 500");
        File.WriteAllText(LicenseFile(dir), edited);
        // Check finds a signature that no longer fits the contents.
        Assert.Equal(HunterLicense.FileCheck.Edited, HunterLicense.Check(edited));

        // Loading the edited file moves it aside under an .edited- name and restores the signed
        // copy, as the asserts after it show.
        HunterLicense loaded = HunterLicense.Load(dir);

        Assert.Equal(5, loaded.LocalMatches);   // from the signed .bak
        // Exactly one set-aside file exists, and it holds the edited text byte for byte.
        Assert.Equal(edited, File.ReadAllText(Directory.GetFiles(dir, HunterLicense.FileName + ".edited-*").Single()));
        Assert.Equal(HunterLicense.FileCheck.Signed, HunterLicense.Check(File.ReadAllText(LicenseFile(dir))));
    }

    [Fact]
    public void EditedLicenseWithoutAGoodCopyKeepsOnlyTheProfile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Hunters 127 is a profile field that has to survive, unlike the match counts.
        new HunterLicense { Name = "SAMUS", LocalMatches = 5, Hunters = 127 }.Save(dir);
        // With the .bak gone there is no signed copy to fall back on.
        File.Delete(LicenseFile(dir) + ".bak");
        File.WriteAllText(LicenseFile(dir), File.ReadAllText(LicenseFile(dir)).Replace("\"LocalMatches\": 5", "\"LocalMatches\": 500"));

        HunterLicense loaded = HunterLicense.Load(dir);

        // The name and Hunters are kept, while LocalMatches resets to 0 rather than becoming 500
        // or 5.
        Assert.Equal(("SAMUS", 127, 0), (loaded.Name, loaded.Hunters, loaded.LocalMatches));
        // Text that is not JSON counts as Unreadable; valid JSON with no signature counts as
        // Unsigned.
        Assert.Equal(HunterLicense.FileCheck.Unreadable, HunterLicense.Check("{ not json"));
        Assert.Equal(HunterLicense.FileCheck.Unsigned, HunterLicense.Check("{}"));
    }

    [Fact]
    public void AfterMatchCountsAWinAsAnExtraCharacterIntoTheLicense()
    {
        var license = new HunterLicense();
        // The played hunter counts under index 6 and the arena under 104; the one opponent is the
        // hunter the win opens, and the match is played as the Trooper character in a named skin.
        var record = new HunterLicense.MatchRecord(false, GameMode.Battle, 104, 300, Hunter.Weavel, 0, false, 0,
            [new HunterLicense.Opponent(Hunter.Trace, 1, false, 0, 2)], Characters.Trooper.Name, "MP1IceTrooper");
        var kills = new HunterLicense.MatchKills();
        // One kill, a headshot in normal form with beam 3, which makes HeadshotKills 1.
        kills.Kill(altForm: false, headshot: true, beam: 3);

        // AfterMatch updates every counter and returns the name of the character this match
        // opened.
        string opened = license.AfterMatch(record, kills);

        Assert.Equal("Trace", opened);
        // A single won match counts once each as a local match, a wireless win, an arena win and a
        // match for hunter 6.
        Assert.Equal((1, 1, 1, 1, 1), (license.LocalMatches, license.WirelessWins, license.ArenaWins[104], license.HunterMatches[6], license.HeadshotKills));
        // Rank points for a win depend on both levels: level 0 beating level 2 is worth 7.
        Assert.Equal(7, license.RankPoints);   // level 0 beating level 2
        // Character counts are keyed by the character's name, and skin counts by name/skin.
        Assert.Equal((1, 1), (license.CharacterMatches["Trooper"], license.SkinMatches["Trooper/MP1IceTrooper"]));
        Assert.Equal("MP1IceTrooper", license.SkinOf("Trooper"));
        Assert.Equal((6, "Trooper"), license.HunterOfChoice());
        // OwnMatches takes the matches played as a character away from the hunter's total, so 1 −
        // 1 = 0.
        Assert.Equal(0, license.OwnMatches(6, null));   // Weavel's own matches less the Trooper's
    }

    // --- menus ---

    /// <summary>An item to write: its place, first state, looks, links and actions.</summary>
    private sealed record MenuSpec(float X, float Y, MenuState State, MenuItemState[] Looks, MenuLink[]? Links = null, MenuAction[]? Actions = null)
    {
        /// <summary>
        /// Written as the item's kind byte near the end of its record.
        /// </summary>
        public byte Kind { get; init; }
        /// <summary>
        /// Written as the last field of the item's record.
        /// </summary>
        public ushort Jump { get; init; }
    }

    /// <summary>
    /// An idle look that shows string stringId, with the same start and end colour.
    /// </summary>
    private static MenuItemState TextLook(int stringId) => new() { Code = MenuStateCode.Idle, Text = new() { StringId = stringId, StartColor = 0x1F1F1F1F, EndColor = 0x1F1F1F1F } };

    /// <summary>
    /// A look that draws widget index widget while the item's state code is code.
    /// </summary>
    private static MenuItemState WidgetLook(int code, int widget) => new() { Code = code, WidgetIndex = widget };

    /// <summary>
    /// A link with event 0, followed from the Focused state to item target when the condition key
    /// is pressed.
    /// </summary>
    private static MenuLink Way(MenuCondition key, int target) => new(0, MenuState.Focused, target) { Condition = key };

    /// <summary>Menu data as MenuFile reads it: strings, widgets (with their boxes) and pages of items.</summary>
    private static byte[] MenuData(string[] strings, MenuWidget[] widgets, params MenuSpec[][] pages)
    {
        // The whole file is built in memory, and offsets are stream positions, so every block is
        // written before anything that points to it.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The magic comes first, then four 16-bit counts (pages, widgets, strings and a zero),
        // which ends at byte 12.
        w.Write("MENU"u8);
        foreach (int n in new[] { pages.Length, widgets.Length, strings.Length, 0 })
            w.Write((ushort)n);
        // Twelve bytes are held for the page, widget and string table offsets, which are filled in
        // at the end once those tables exist.
        w.Write(new byte[12]);
        // At gives the current stream position, which becomes the offset that later records store.
        uint At() => (uint)ms.Position;
        // List writes a 16-bit count, two padding bytes and the entries, and returns where the
        // count starts; an empty list writes nothing and returns 0, so an offset of 0 means there
        // is no list.
        uint List(int count, Action<int> each)
        {
            if (count == 0)
                return 0;
            uint at = At();
            w.Write((ushort)count);
            w.Write((ushort)0);
            for (int i = 0; i < count; i++)
                each(i);
            return at;
        }
        // A string is its 16-bit length followed by its UTF-8 bytes, with no terminator.
        void Text(string text)
        {
            w.Write((ushort)text.Length);
            w.Write(System.Text.Encoding.UTF8.GetBytes(text));
        }
        // The string table is just the strings back to back, and its offset is where the first one
        // starts.
        uint stringTable = At();
        Array.ForEach(strings, Text);
        // The model paths are written before the widget table, so each widget record can point
        // back at its path.
        uint[] paths = widgets.Select(x => { uint at = At(); Text(x.ModelPath); return at; }).ToArray();
        uint widgetTable = At();
        for (int i = 0; i < widgets.Length; i++)
        {
            // A widget record holds the path offset, a zero word, the frame count and padding,
            // then the box corners as four floats; the door's frame widget, for example, writes
            // one frame and a box from (0, 0) to (50, 20).
            w.Write(paths[i]);
            w.Write(0u);
            w.Write((ushort)widgets[i].Frames);
            w.Write((ushort)0);
            foreach (float f in new[] { widgets[i].X0, widgets[i].Y0, widgets[i].X1, widgets[i].Y1 })
                w.Write(f);
        }
        // Each action's call list, a delay and a call per entry, is written first, and the action
        // list then points at it through calls[i]; an action with no calls stores 0.
        uint Actions(IReadOnlyList<MenuAction> actions)
        {
            uint[] calls = actions.Select(a => List(a.Calls.Count, i => { w.Write((ushort)a.Calls[i].Delay); w.Write((ushort)a.Calls[i].Call); })).ToArray();
            return List(actions.Count, i =>
            {
                MenuAction a = actions[i];
                // The four rectangle fields are the box that a touch action answers to.
                w.Write((ushort)a.Kind); w.Write(a.Field2); w.Write(a.Flags); w.Write(a.Field4);
                w.Write(a.RectX); w.Write(a.RectY); w.Write(a.RectW); w.Write(a.RectH); w.Write((ushort)0);
                w.Write(calls[i]); w.Write(a.Item); w.Write(a.TargetPage); w.Write(a.Field17);
            });
        }
        // For each page, the texts, looks, links and actions come before the item list, and the
        // item list comes before the page record, so every offset is known by the time it is
        // written.
        var pageAt = new List<uint>();
        foreach (MenuSpec[] page in pages)
        {
            var blocks = page.Select(it =>
            {
                uint[] texts = it.Looks.Select(l =>
                {
                    // A look with no text stores 0 as its text pointer.
                    if (l.Text is not { } t)
                        return 0u;
                    uint at = At();
                    // A text record holds the string id, padding, the start and end colours, the
                    // wrap width and the duration, then the size and alignment inside an
                    // eight-byte block.
                    w.Write((ushort)t.StringId); w.Write((ushort)0); w.Write(t.StartColor); w.Write(t.EndColor);
                    w.Write((ushort)t.WrapWidth); w.Write((ushort)t.Duration); w.Write(new byte[] { (byte)t.Size, 0, 0, (byte)t.Align, 0, 0, 0, 0 });
                    return at;
                }).ToArray();
                uint looks = List(it.Looks.Length, i =>
                {
                    // A look record holds the state code byte, padding, the widget index as a
                    // signed short, more padding and the text record's offset.
                    w.Write((byte)it.Looks[i].Code); w.Write((byte)0); w.Write((ushort)0); w.Write((short)it.Looks[i].WidgetIndex); w.Write((ushort)0); w.Write(texts[i]);
                });
                MenuLink[] links = it.Links ?? [];
                uint linkList = List(links.Length, i =>
                {
                    // A link record holds the event, the condition, the target state, the target
                    // item and padding.
                    w.Write((ushort)links[i].Event); w.Write((byte)links[i].Condition); w.Write((byte)links[i].State); w.Write((short)links[i].Target); w.Write((ushort)0);
                });
                // In this tuple Item3 is the actions offset, which the item record reads below.
                return (looks, linkList, Actions(it.Actions ?? []));
            }).ToArray();
            uint items = List(page.Length, i =>
            {
                MenuSpec it = page[i];
                // An item record holds its index, the three offsets, 10 + i, the item's x and y,
                // its state, and finally Kind and Jump from the spec.
                w.Write((ushort)i); w.Write((ushort)0); w.Write(blocks[i].looks); w.Write(blocks[i].linkList); w.Write(blocks[i].Item3);
                w.Write((ushort)(10 + i)); w.Write((ushort)0); w.Write(0f); w.Write(0u); w.Write(0u); w.Write(it.X); w.Write(it.Y);
                w.Write((short)0); w.Write((short)0); w.Write(0u); w.Write(100u); w.Write((byte)it.State); w.Write((byte)1);
                w.Write((ushort)0); w.Write((byte)0); w.Write(it.Kind); w.Write(it.Jump);
            });
            // The page record's offset is kept for the page table, and the record stores the item
            // list's offset in its second word.
            pageAt.Add(At());
            w.Write(0u); w.Write(items); w.Write(0u); w.Write(0u); w.Write(0u);
            w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(new byte[4]);
        }
        // The page table lists each page record's offset in order, so a page's number is its place
        // in pages.
        uint pageTable = At();
        pageAt.ForEach(w.Write);
        // The writer goes back to byte 12 to fill in the three offsets held earlier, which makes
        // the header 24 bytes long.
        ms.Position = 12;
        w.Write(pageTable); w.Write(widgetTable); w.Write(stringTable);
        return ms.ToArray();
    }

    private static MenuFile DoorMenu() => MenuFile.Read(DoorMenuData());

    /// <summary>The door page 25 (LOCAL PLAY over REPLAYS, with a frame widget that takes touches) and page 26.</summary>
    internal static byte[] DoorMenuData()
    {
        // A hidden, empty page that fills pages 0 to 24, so the door lands at index 25 and CREATE
        // at 26.
        var none = new MenuSpec(0, 0, MenuState.Hidden, []);
        var door = new[]
        {
            new MenuSpec(40, 250, MenuState.Focused, [TextLook(0)], [Way(MenuCondition.Down, 1)],
                [new MenuAction { Kind = MenuAction.KeyKind, Field4 = (ushort)MenuKeys.A, TargetPage = 26 }]),
            new MenuSpec(40, 280, MenuState.Idle, [TextLook(1)], [Way(MenuCondition.Up, 0)],
                [new MenuAction { Kind = MenuAction.KeyKind, Field4 = (ushort)MenuKeys.A, Calls = [(0, 93)] }]),
            new MenuSpec(100, 300, MenuState.Idle, [WidgetLook(MenuStateCode.Idle, 0)], null,
                [new MenuAction { Kind = MenuAction.TouchKind, RectX = 0, RectY = 0, RectW = 50, RectH = 20, TargetPage = 26 }]),
        };
        var create = new[] { new MenuSpec(40, 250, MenuState.Idle, [TextLook(2)]) };
        // Repeat shares one array across all 25 fillers, which works because MenuData only reads
        // it.
        MenuSpec[][] pages = Enumerable.Repeat(new[] { none }, 25).Append(door).Append(create).ToArray();
        // The widget's box is 50 × 20 from the origin, the same size as the touch action on item
        // 2.
        return MenuData(["LOCAL PLAY", "REPLAYS", "CREATE"], [new MenuWidget(@"menus\frame_Model.bin", null, 1, 0, 0, 50, 20)], pages);
    }

    [Fact]
    public void MenuDataRunsFromTheDoorByKeysAndTouches()
    {
        var menus = new RecompMenus(DoorMenu(), Directory.CreateTempSubdirectory().FullName, new RecompSettings());
        // Screen sums up the page number and the focused item's text.
        Assert.Equal("page 25 | focus: LOCAL PLAY", menus.Screen);

        // Down follows item 0's link to item 1, and Up follows the link back.
        menus.Input("Down");
        Assert.Equal("page 25 | focus: REPLAYS", menus.Screen);
        menus.Input("Up");
        // A on LOCAL PLAY fires its key action, whose target is page 26, and that page has no
        // focused item.
        menus.Input("A");
        Assert.Equal("page 26 | focus: none", menus.Screen);

        // Entering page 25 again puts the door back on screen before its triangles are drawn.
        menus.Menu.Enter(25);
        menus.Frame();
        // The frame widget's box, placed at its item: its triangles come after the two texts' glyphs.
        WidgetTri frame = menus.Triangles.Last();
        // The frame's first corner sits at its item's place, (100, 300).
        Assert.Equal((2, 100f, 300f), (frame.Item, frame.A.X, frame.A.Y));
        // Each glyph of the two texts takes two triangles, with LOCAL PLAY counted one short of
        // its length, and the box adds two: (9 + 7) × 2 + 2 = 34.
        Assert.Equal(("LOCAL PLAY".Length - 1 + "REPLAYS".Length) * 2 + 2, menus.Triangles.Count);
        // Relative to item 2 at (100, 300), the touch falls at (20, 10), inside its 50 × 20 touch
        // box, so the jump to page 26 is taken.
        menus.Input("touch", 120, 310);
        Assert.Equal("page 26 | focus: none", menus.Screen);
    }

    [Fact]
    public void PopupShowsItsTextAndTakesTheAnswer()
    {
        var menus = new RecompMenus(DoorMenu(), Directory.CreateTempSubdirectory().FullName, new RecompSettings());
        bool? answer = null;
        // Ask shows the question and later hands the answer to the callback.
        menus.Popup.Ask("end the session?", yes => answer = yes);
        // The pop-up shows up in Screen only after a frame has run.
        menus.Frame();
        Assert.Equal("page 25 | focus: LOCAL PLAY | popup: end the session? [YES NO]", menus.Screen);

        menus.Input("Down");   // the pop-up takes every key
        // The touch at (150, 340) answers no, and the pop-up then closes, leaving the door
        // showing.
        menus.Input("touch", 150, 340);

        Assert.Equal(false, answer);
        Assert.Equal("page 25 | focus: LOCAL PLAY", menus.Screen);
    }

    [Fact]
    public void StateChangePlaysItsLookAndPassesThroughLinks()
    {
        // The look code for moving from Idle to Hidden; the box has a look for this code and a
        // link that fires on it.
        int fade = MenuStateCode.Transition(MenuState.Idle, MenuState.Hidden);
        // The box's link turns item 1, the row, Hidden as soon as the fade code starts.
        var box = new MenuSpec(0, 200, MenuState.Idle, [WidgetLook(MenuStateCode.Idle, 0), WidgetLook(fade, 1)], [new MenuLink(fade, MenuState.Hidden, 1)]);
        var row = new MenuSpec(10, 210, MenuState.Idle, [TextLook(0)]);
        var file = MenuFile.Read(MenuData(["row"], [new MenuWidget(@"m\box_Model.bin", null, 1, 0, 0, 9, 9), new MenuWidget(@"m\fade_Model.bin", null, 3, 0, 0, 9, 9)], [box, row]));
        // Page 0 holds the box as item 0 and the row as item 1.
        var menu = new MenuEngine(file, new MenuStrings(file.Strings), new UiTextureCache());
        menu.Enter(0);

        // The new state first plays its transition look instead of jumping straight to Hidden.
        menu.SetState(0, MenuState.Hidden);

        Assert.Equal((fade, MenuState.Hidden), (menu.ItemCode(0), menu.ItemState(1)));
        var tris = new List<WidgetTri>();
        menu.Draw(tris);
        Assert.All(tris, t => Assert.Equal(0, t.Item));   // the fade still plays; the row is gone
        // The fade widget has three frames, so after three ticks the box settles on the Hidden
        // code.
        for (int i = 0; i < 3; i++)
            menu.Tick();
        Assert.Equal(MenuStateCode.Hidden, menu.ItemCode(0));
    }

    [Fact]
    public void MenuDataWithBadMagicOrCutShortIsRefused()
    {
        // The smallest valid file: one page with one item and one string.
        byte[] good = MenuData(["a"], [], [new MenuSpec(0, 0, MenuState.Idle, [TextLook(0)])]);
        byte[] bad = (byte[])good.Clone();
        bad[0] = (byte)'X';

        Assert.Contains("magic", Assert.Throws<InvalidDataException>(() => MenuFile.Read(bad)).Message);
        // Dropping the last six bytes cuts into the data the tables point at, and keeping only ten
        // cuts into the header itself; both are reported as short.
        Assert.Contains("short", Assert.Throws<InvalidDataException>(() => MenuFile.Read(good[..^6])).Message);
        Assert.Contains("short", Assert.Throws<InvalidDataException>(() => MenuFile.Read(good[..10])).Message);
    }

    // --- maps ---

    // A vertex in 4.12 fixed point, so each coordinate below 8.
    private static RenderInstruction Vtx(Vector3 v) => new(InstructionCode.VTX_16,
        (uint)(ushort)(short)(v.X * 4096) | (uint)(ushort)(short)(v.Y * 4096) << 16, (uint)(ushort)(short)(v.Z * 4096));

    // A model whose root holds the named parts, each one mesh of white triangles, three corners each, at a scale (the
    // corners are given at full size).
    private static Model PartsModel(string name, int scale, params (string Node, Vector3[] Corners)[] parts)
    {
        // Every node gets a scale of 4096 on each axis, which is 1.0 in 4.12.
        var one = new Vector3Fx(4096, 4096, 4096);
        // Node 0 is the root, with the parts as its children; part i links on to part i + 1, and
        // the last part ends the chain with -1.
        RawNode Node(int i) => i == 0
            ? new() { Name = "root", ParentIndex = -1, ChildIndex = (short)(parts.Length > 0 ? 1 : -1), NextIndex = -1, Enabled = 1, Scale = one }
            : new() { Name = parts[i - 1].Node, ParentIndex = 0, ChildIndex = -1, NextIndex = (short)(i < parts.Length ? i + 1 : -1),
                Enabled = 1, MeshCount = 1, MeshId = (ushort)((i - 1) * 2), Scale = one };
        // Each display list begins its vertices, sets a colour, gives the corners divided by scale
        // and ends. For example, at scale 4 a corner at x = 12 is written as 3 (12288), and the
        // header's scale of 4 × 4096 brings it back to 12.
        IReadOnlyList<RenderInstruction> List(Vector3[] corners)
            => [new(InstructionCode.BEGIN_VTXS, 0u), new(InstructionCode.COLOR, 0x7FFFu), .. corners.Select(c => Vtx(c / scale)), new(InstructionCode.END_VTXS)];
        return new Model(name, false, new Header { Scale = 4096 * scale }, [.. Enumerable.Range(0, parts.Length + 1).Select(Node)],
            [.. parts.Select((_, i) => new RawMesh { DlistId = (ushort)i })],
            [new RawMaterial { Name = "m", Alpha = 31, TextureId = -1, PaletteId = -1, Culling = CullingMode.Neither }],
            [.. parts.Select(_ => new DisplayList())], [.. parts.Select(p => List(p.Corners))], new AnimationResults(), [], [], [0], [], [], [], []);
    }

    // A square floor of two triangles, side 2 × half, at height y around the centre.
    private static Vector3[] Floor(Vector3 centre, float half) =>
    [
        centre + new Vector3(-half, 0, -half), centre + new Vector3(half, 0, -half), centre + new Vector3(half, 0, half),
        centre + new Vector3(-half, 0, -half), centre + new Vector3(half, 0, half), centre + new Vector3(-half, 0, half),
    ];

    /// <summary>
    /// A small triangle pointing along +Z, used for both the door marker and the player marker.
    /// </summary>
    private static readonly Vector3[] Marker = [new(0, 0, 1), new(0.5f, 0, -0.5f), new(-0.5f, 0, -0.5f)];

    // The game files a map reads, in a temporary folder made the file system: the level's map (the landing room, a
    // corridor room and the connector between them, built by the models hook), the door and player marker models,
    // the map's sprites and HUD strings, and the landing room's entity file. Dispose restores the hook and the folder.
    private sealed class MapFiles : IDisposable
    {
        /// <summary>
        /// The hook that was in place before this folder was set up; Dispose puts it back.
        /// </summary>
        private readonly Func<string, Model?>? _previous = Read.HostBuildModel;
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;

        public MapFiles(byte[]? entities = null)
        {
            // The area map is built at scale 4, with the landing room around the origin, Con01 at
            // x 12 and ROOM28 at x 24. Con01's floor runs from x 10 to 14, so it meets the landing
            // room's edge at 10 and ROOM28's at 14.
            Model map = PartsModel("UNIT1_AREA_MAP", 4, ("UNIT1_LAND", Floor(Vector3.Zero, 10)), ("Con01", Floor(new(12, 0, 0), 2)),
                ("ROOM28", Floor(new(24, 0, 0), 10)));
            // Models are looked up by name here first, and any other name is passed to the
            // previous hook.
            Read.HostBuildModel = name => name switch
            {
                "UNIT1_AREA_MAP" => map,
                "Door_NAV_Model" or "PlayerPos_NAV_Model" => PartsModel(name, 1, ("m", Marker)),
                _ => _previous?.Invoke(name),
            };
            // Game data paths resolve inside this folder until Dispose.
            Paths.FileSystem = Root;
            // The area map's file exists on disk but is empty, and its model comes from the hook.
            File.WriteAllBytes(Path.Combine(Root, "UNIT1_AREA_MAP.bin"), []);
            // every sprite 8 × 8, nine images of colour 1
            byte[] sprite = [8, 0, 8, 0, 2, 0, 0, 0, 0, 0, 200, 100, 50, 255, .. Enumerable.Repeat((byte)1, 9 * 64)];
            // The map sprites, the hunter marker images and the planet zoom images all get the
            // same sprite bytes.
            string[] names = ["spSamus/map_legendDoors", "spSamus/map_legendOthers", "spSamus/map_portal", "spSamus/map_crystalbig",
                "spSamus/map_crystalred", .. Enumerable.Range(1, 8).Select(i => $"spSamus/map_art_{i}"),
                .. new[] { "samus", "kanden", "trace", "sylux", "noxus", "spyre", "weavel" }.Select(h => $"common/enemy_{h}"),
                .. new[] { "alinos", "archives", "outpost", "murk", "prison" }.Select(p => $"shipSpace/zoom_{p}")];
            foreach (string name in names)
                Write($"_archives/{name}.bin", sprite);
            Write("strings/HudMessagesSP.json", "[]"u8.ToArray());
            // By default the landing room holds one door, id 5, at x 10 on the room's edge.
            Write("entities/UNIT1_LAND.bin", entities ?? Door(5, new(10, 0, 0)));
        }

        public void Write(string path, byte[] bytes)
        {
            string full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }

        public void Dispose()
        {
            Read.HostBuildModel = _previous;
            Paths.FileSystem = "";
        }
    }

    // An entity file of one locked door record at a place, facing +Z.
    private static byte[] Door(short id, Vector3 at)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // The record starts with 48 and the door type, followed by the id.
        w.Write((ushort)48);
        w.Write((ushort)EntityType.Door);
        w.Write(id);
        // Position, up and facing are written in turn, each axis scaled by 4096 into a 32-bit
        // integer.
        foreach (Vector3 v in new[] { at, Vector3.UnitY, Vector3.UnitZ })
        {
            w.Write((int)(v.X * 4096));
            w.Write((int)(v.Y * 4096));
            w.Write((int)(v.Z * 4096));
        }
        w.Write(1u);
        w.Write(1);
        return stream.ToArray();
    }

    // The star map opened on a room and run past its opening, with what it logged.
    private static PrimeMap OpenMap(MapFiles files, string room, List<string> log)
    {
        // Log collects every line the map writes, so the tests can read them in order.
        var map = new PrimeMap(files.Root, new UiTextureCache()) { Log = log.Add };
        map.Open(new PauseMap.Info { Room = room, Title = "Landing Site" });
        // Forty ticks with empty input run the map past its opening before it is laid out.
        for (int i = 0; i < 40; i++)
            map.Tick(default);
        // Build lays the map out for a 1280 × 720 screen, filling DrawList and Overlay.
        map.Build(1280, 720);
        return map;
    }

    [Fact]
    public void PauseMapOpensOnThePlayersRoomWithItsDoorAndDrawsIt()
    {
        using var files = new MapFiles();
        var log = new List<string>();

        PrimeMap map = OpenMap(files, "UNIT1_LAND", log);

        // The landing room is part 0 of the pair, it is the only part shown, and its one door is
        // found.
        Assert.Equal("primemap: UNIT1_LAND -> pair 0, 1 parts shown, 1 doors", log[0]);
        Assert.True(map.IsOpen);
        // Items that use a texture other than the blur one show that the geometry and markers were
        // drawn, not just the backdrop.
        Assert.Contains(map.DrawList.Items, t => t.TextureId != map.BlurTexture);   // the room's faces and the markers
        Assert.NotEmpty(map.Overlay.Items);                                          // the title and the panes
    }

    [Fact]
    public void PauseMapReportOnTheSelectedRoomIsSavedAsJson()
    {
        using var files = new MapFiles();
        PrimeMap map = OpenMap(files, "UNIT1_LAND", []);
        map.ReportPath = Path.Combine(files.Root, "reports", "map_reports.json");

        // Report opens the report rows, and World picks the first one.
        map.Tick(new PrimeMap.Input { Report = true });
        map.Tick(new PrimeMap.Input { World = true });   // the first row: the split is right

        // The report file holds a JSON array with one entry: the verdict, the room and the title
        // shown in capitals.
        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(map.ReportPath));
        System.Text.Json.JsonElement report = Assert.Single(json.RootElement.EnumerateArray().ToList());
        Assert.Equal(("right", "UNIT1_LAND", "LANDING SITE"),
            (report.GetProperty("Verdict").GetString(), report.GetProperty("Room").GetString(), report.GetProperty("Shown").GetString()));
    }

    [Fact]
    public void PauseMapOfARoomNoMapHoldsOpensOnItsPlanetAndAnUnreadableEntityFileLeavesNoDoors()
    {
        using (var files = new MapFiles())
        {
            var log = new List<string>();
            PrimeMap map = OpenMap(files, "ROOM50", log);
            // A room the map does not hold has no pair (-1) and shows no parts, yet the map still
            // opens.
            Assert.Equal("primemap: ROOM50 -> pair -1, 0 parts shown, 0 doors", log[0]);
            Assert.True(map.IsOpen);
        }
        // Only two 16-bit fields are present, so the record runs past the end of the file.
        using (var files = new MapFiles(entities: [40, 0, 2, 0]))   // a record longer than the file
        {
            var log = new List<string>();
            OpenMap(files, "UNIT1_LAND", log);
            // An unreadable entity file logs a line of its own first; the map still opens on the
            // room, with no doors.
            Assert.StartsWith("primemap: entities of UNIT1_LAND:", log[0]);
            Assert.Equal("primemap: UNIT1_LAND -> pair 0, 1 parts shown, 0 doors", log[1]);
        }
    }

    [Fact]
    public void MinimapPaintsTheRoomItsLoadBroughtInAndRefusesARoomWithoutAMap()
    {
        using var files = new MapFiles();
        // Install connects the minimap to PlayerEntity.HostPrimeMap for this folder.
        HudMiniMap.Install(files.Root);
        var pixels = new ColorRgba[64 * 64];
        // Paints a 64 × 64 panel, retrying every 5 ms up to 400 times while the call reports
        // success but nothing has been painted yet; a false result ends the loop at once.
        bool Paint(string room, out Vector2 player)
        {
            bool drawn = true;
            player = default;
            // the room's map loads on a worker: until it is in, the panel is blank and the paint asks again
            for (int i = 0; i < 400 && drawn && !pixels.Any(p => p.Alpha > 0); i++, Thread.Sleep(5))
                drawn = PlayerEntity.HostPrimeMap!(room, "", Vector3.Zero, -Vector3.UnitZ, 0, true, pixels, 64, out player, out _);
            return drawn;
        }

        // A room with no map is refused outright.
        Assert.False(Paint("ROOM60", out _));
        Assert.True(Paint("UNIT1_LAND", out Vector2 player));
        Assert.Contains(pixels, p => p.Alpha > 0);
        // The panel's middle is 64 / 2 = 32, checked to one decimal place.
        Assert.Equal(32, player.X, 1);   // the player stands at the room's centre, in the middle of the panel
    }

    [Fact]
    public void AreaMapIndexFindsTheConnectorAndSeedsItOnceBothRoomsAreVisited()
    {
        using var files = new MapFiles();
        // Build indexes the area maps found under the folder.
        AreaMapIndex index = AreaMapIndex.Build(files.Root);
        // Eight 32-bit words hold the seeded connector bits.
        uint[] bits = new uint[8];

        // (12, 0, 1) lies on Con01's floor, which spans x 10 to 14, so it finds the connector
        // between parts 0 and 1; the origin is inside the landing room and is not on a connector.
        Assert.Equal((0, 1), index.ConnectorAt("UNIT1_LAND", new Vector3(12, 0, 1)));
        Assert.Null(index.ConnectorAt("UNIT1_LAND", new Vector3(0, 0, 0)));
        // Seeding with only room 27 visited leaves the connector unknown, while having both 27 and
        // 28 visited sets its bit.
        index.Seed(bits, id => id == 27);
        Assert.False(AreaMapIndex.Has(bits, 0, 1));
        index.Seed(bits, id => id is 27 or 28);
        Assert.True(AreaMapIndex.Has(bits, 0, 1));
    }

    // --- the logbook ---

    // The scan log's table: three lore scans, a bioform and a door (one of the other scans).
    private static readonly byte[] ScanLog = """
        [{"Id": 0, "Category": "L", "Value1": "Vesper", "Value2": "a"}, {"Id": 1, "Category": "B", "Value1": "Zoomer", "Value2": "b"},
         {"Id": 2, "Category": "L", "Value1": "alimbic", "Value2": "c"}, {"Id": 3, "Category": "X", "Value1": "Door", "Value2": "d"},
         {"Id": 9, "Category": "L", "Value1": "Oubliette", "Value2": "e"}]
        """u8.ToArray();

    [Fact]
    public void LogbookListsACategorysScansByNameWithTheSavesFlags()
    {
        using var files = new MapFiles();
        files.Write("strings/ScanLog.json", ScanLog);
        var save = new StorySave();
        save.Logbook[1] = 1 << 1;   // scan 9

        // Entries lists one category's scans from the scan log table, each marked with the save's
        // flag.
        List<LogEntry> lore = ShipLogbook.Entries(save, LogCategory.Lore);

        // The names are sorted without regard to case; an ordinal sort would put the capitalised
        // names first.
        Assert.Equal(["alimbic", "Oubliette", "Vesper"], lore.Select(e => e.Name));
        Assert.Equal([false, true, false], lore.Select(e => e.Scanned));
        // One of the three lore scans is flagged, which gives 33 percent.
        Assert.Equal(33, ShipLogbook.Percent(save, LogCategory.Lore, LogCategory.Lore));
        // With allScans set, the object category lists the door entry from category X.
        Assert.Equal(["Door"], ShipLogbook.Entries(save, LogCategory.Object, allScans: true).Select(e => e.Name));
    }

    // --- pictures ---

    [Fact]
    public void StandinPortraitIsQueuedThenDrawnAndWrittenByTheHostRenderer()
    {
        // The previous model hook, put back in finally.
        Func<string, Model?>? previous = Read.HostBuildModel;
        // Only the model named here is built, as one triangle 1.8 high; any other name goes to the
        // previous hook.
        Read.HostBuildModel = name => name == "Weavel_lod0"
            ? PartsModel(name, 1, ("body", [new(-0.5f, 0, 0), new(0.5f, 0, 0), new(0, 1.8f, 0)]))
            : previous?.Invoke(name);
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Invalidate drops the cached pictures, so the first For call below finds none.
        CharacterPictures.Invalidate();
        // With host rendering on, a missing picture is queued rather than drawn on the spot.
        CharacterPictures.HostRenders = true;
        try
        {
            // The first request returns null and leaves the character pending.
            Assert.Null(CharacterPictures.For(dir, dir, "MP1PowerTrooper"));
            Assert.True(CharacterPictures.Pending("MP1PowerTrooper"));

            // RenderQueued draws the one queued picture and returns how many it drew.
            Assert.Equal(1, StandinPictures.RenderQueued());

            (string full, string head) = CharacterPictures.For(dir, dir, "MP1PowerTrooper")!.Value;
            // The second request returns the full and head picture paths; the full one is a PNG of
            // the expected size with at least one visible pixel.
            byte[] rgba = MphRecomp.Import.PngOut.Read(full, out int w, out int h);
            Assert.Equal((CharacterPictures.FullW, CharacterPictures.FullH), (w, h));
            Assert.Contains(Enumerable.Range(0, w * h), i => rgba[i * 4 + 3] > 0);
            Assert.True(File.Exists(head));
        }
        finally
        {
            CharacterPictures.HostRenders = false;
            Read.HostBuildModel = previous;
        }
    }

    // --- the vectoriser's pieces ---

    [Fact]
    public void RedrawThinsABarToItsSkeletonAndKeepsItsOutlineAsAShape()
    {
        // a bar three pixels high and seven long in a 9 × 5 mask
        const int w = 9, h = 5;
        // labels marks the bar's pixels with component id 1, and pixels lists their indices as y ×
        // w + x.
        var labels = new int[w * h];
        var pixels = new List<int>();
        for (int y = 1; y <= 3; y++)
            for (int x = 1; x <= 7; x++)
            {
                labels[y * w + x] = 1;
                pixels.Add(y * w + x);
            }
        var bar = new Component(labels, 1, w, h, pixels);

        // The bounds are inclusive: x from 1 to 7 and y from 1 to 3.
        Assert.Equal((1, 1, 7, 3), (bar.X0, bar.Y0, bar.X1, bar.Y1));
        // At takes the row first and then the column: (2, 4) is inside, row 0 lies above the bar,
        // and column -1 reads as outside without failing.
        Assert.True(bar.At(2, 4) && !bar.At(0, 4) && !bar.At(2, -1));
        Assert.Equal(4, Thinning.Count(bar));   // a line along the middle row, its ends worn back
        var drawing = new Drawing();
        // The outline follows pixel edges, so its right and bottom sides sit one past the last
        // pixel: X1 + 1 = 8 and Y1 + 1 = 4.
        Shape shape = Shape.Polygon([new(bar.X0, bar.Y0), new(bar.X1 + 1, bar.Y0), new(bar.X1 + 1, bar.Y1 + 1)], drawing.ColourIndex(0xE66308));
        // The points come out flattened as x, y pairs.
        Assert.Equal([1, 1, 8, 1, 8, 4], shape.Pts);
        // ColourIndex hands out indices in order of first use starting from 1, and asking again
        // for a colour it already has returns that colour's index.
        Assert.Equal((1, 1, 2), (shape.Colour, drawing.ColourIndex(0xE66308), drawing.ColourIndex(0)));
    }

    // --- multiplayer menu ---

    /// <summary>
    /// The game's multiplayer pages as MultiplayerMenu finds them, cut down to what a local match goes through: the
    /// door (25, LOCAL PLAY over ONLINE, REPLAYS and LICENSE pressed by touch), create (26, JOIN by touch), the mode page (27), the seven modes' rule pages (28-34, their value rows at x 222.4,
    /// battle's ARENA row with its arrows tapped), SELECT HUNTER (35), the lobby (38, pressed by touch), the address keypad (61) and the
    /// name keyboard (62, its keys touched), each with the calls Bind looks for.
    /// </summary>
    internal static MenuFile LocalPlayMenu() => MenuFile.Read(LocalPlayMenuData());

    internal static byte[] LocalPlayMenuData()
    {
        // strings collects the texts in order; Text adds one and returns a look that points at its
        // index.
        var strings = new List<string>();
        MenuItemState Text(string text)
        {
            strings.Add(text);
            return TextLook(strings.Count - 1);
        }
        MenuSpec At(float x, float y, string text = "") => new(x, y, MenuState.Idle, [Text(text)]);
        // Press makes the focused item at (40, 250), whose A key runs the given calls and goes to
        // page, or stays put when page is NoPage.
        MenuSpec Press(string text, int page, params int[] calls) => new(40, 250, MenuState.Focused, [Text(text)], null,
            [new MenuAction { Kind = MenuAction.KeyKind, Field4 = (ushort)MenuKeys.A, Calls = calls.Select(c => (0, c)).ToList(), TargetPage = (byte)page }]);
        // Holds makes a hidden item whose single action carries only calls, so those calls are
        // present on the page with nothing drawn.
        MenuSpec Holds(params int[] calls) => new(0, 0, MenuState.Hidden, [], null, [new MenuAction { Calls = calls.Select(c => (0, c)).ToList() }]);
        // Touch makes a touch action on a w × 12 box at its item, 40 wide unless w is given.
        MenuAction Touch(int call, short w = 40, byte page = MenuAction.NoPage) => new() { Kind = MenuAction.TouchKind, RectW = w, RectH = 12, Calls = [(0, call)], TargetPage = page };
        // Tap makes an item at (x, y), y 300 by default, that answers a touch. LICENSE at x 210,
        // for example, takes touches from x 210 to 250 and y 300 to 312, where the test's (215,
        // 305) lands.
        MenuSpec Tap(float x, string text, int call, float y = 300) => new(x, y, MenuState.Idle, [Text(text)], null, [Touch(call)]);
        // Widget makes an item that draws a widget, with a 24-wide touch only when a call is
        // given.
        MenuSpec Widget(float x, float y, int widget, int call = 0) => new(x, y, MenuState.Idle, [WidgetLook(MenuStateCode.Idle, widget)], null, call > 0 ? [Touch(call, 24)] : []);
        var none = new[] { new MenuSpec(0, 0, MenuState.Hidden, []) };
        // LOCAL PLAY stays on its page (NoPage) and runs call 91, and its Down link goes to
        // ONLINE, item 2.
        var door = new[]
        {
            Press("LOCAL PLAY", MenuAction.NoPage, 91) with { Links = [Way(MenuCondition.Down, 2)] }, Tap(210, "LICENSE", 90),
            new MenuSpec(40, 230, MenuState.Idle, [Text("ONLINE")], [Way(MenuCondition.Up, 0)], [RecompMenus.Call(MenuKeys.A, 92)]),
            Tap(160, "REPLAYS", 93),
        };
        var create = new List<MenuSpec>
        {
            new(40, 100, MenuState.Idle, [Text("") with { WidgetIndex = 0 }]),
            Press("CREATE", 27), Holds(94), At(194, 357), At(194, 333), At(194, 325),
        };
        // Pairs of plain text lines at fixed spots, ten apart; they carry no actions.
        foreach (float y in new[] { 359f, 331f, 303f, 275f })
            create.AddRange([At(57, y), At(57, y - 10)]);
        create.AddRange(new[] { 233f, 221f, 210f, 199f }.Select(y => At(57, y)));   // the ADVANCED lines
        create.AddRange(new[] { 226f, 216f, 206f, 196f }.Select(y => At(194, y)));   // the players
        // The hidden item carries Jump 30, and JOIN's touch runs call 98 and goes to page 36.
        create.AddRange([new MenuSpec(0, 0, MenuState.Hidden, []) { Jump = 30 }, Tap(100, "JOIN", 98) with { Actions = [Touch(98, page: 36)] }]);
        create.AddRange(Enumerable.Range(1, 3).SelectMany(r => new[] { new MenuSpec(0, 0, MenuState.Hidden, []) { Jump = 30 }, new(40, 100 - 20 * r, MenuState.Idle, [Text("") with { WidgetIndex = 0 }]) }));   // the three other join rows
        var modes = new[] { Press("BATTLE", 28, 103), Holds(99, 104, 102, 106, 105, 101) };
        // Rules gives GO to page 35 first, then any arena row, then a hidden holder of the rule
        // calls, then the value rows at x 222.4, 20 apart going down from y 150.
        MenuSpec[] Rules(int rows, params MenuSpec[] arena) => [Press("GO", 35), .. arena, Holds(109, 110, 113, 114), .. Enumerable.Range(0, rows).Select(i => At(222.4f, 150 - 20 * i))];
        // The arena row is a hidden holder of call 1, left and right arrows at y 136, a box item
        // whose touch runs the same call as the right arrow, the ARENA label and the value.
        MenuSpec[] arenaRow = [Holds(1), Tap(120, "<", 114, 136), Tap(240, ">", 113, 136), new MenuSpec(167, 136, MenuState.Idle, [], null, [Touch(113)]) { Kind = MenuItem.BoxKind },
            At(84, 141, "ARENA"), At(167, 136)];
        MenuSpec[] battle = [.. Rules(3, arenaRow), At(84, 131), At(100, 60, "rad"), At(100, 50, "dam"), At(100, 40, "gun"), At(100, 30, "ff")];
        var hunter = new[] { Press("SAMUS", MenuAction.NoPage, 132), Holds(133, 134, 135, 136, 137, 138) };
        var lobby = new[] { Tap(10, "ADD BOT", 173), Tap(60, "READY", 182), Tap(110, "START", 146), Holds(176, 179) };
        // the keypad: digits 1-9 in rows of three and 0 under 8, each key with its digit on it, delete, OK and the code lines
        var keypad = new List<MenuSpec>();
        // Keys 1 to 9 sit at x 100 + 30 × (k % 3) and y 200 + 30 × (k / 3), and the tenth key, at
        // (130, 290), shows 0 because (9 + 1) % 10 = 0. Key k = 4, for example, lands at (130,
        // 230), shows 5 and runs call 964.
        for (int k = 0; k < 10; k++)
        {
            (float x, float y) = k < 9 ? (100 + 30 * (k % 3), 200 + 30 * (k / 3)) : (130f, 290f);
            keypad.AddRange([Widget(x, y, 1, 960 + k), At(x, y, ((k + 1) % 10).ToString())]);
        }
        // Delete runs call 970 and OK runs call 971, while the third widget at the OK key's spot
        // has no touch.
        keypad.AddRange([Widget(200, 290, 2, 970), Widget(200, 320, 3, 971), Widget(200, 320, 4), At(20, 20, "enter the code of someone you know."),
            At(20, 40, "ENTER NEW CODE"), At(20, 60, "YOUR CODE"), At(20, 80, "NEW CODE"), At(20, 100, "yourname"), At(20, 120, "xxxxxxxxxx"),
            At(20, 140, "1234"), At(20, 150, "2345"), At(20, 160, "3456"), At(120, 140, "XXXX"), At(120, 150, "XXXX"), At(120, 160, "XXXX")]);
        // the name keyboard: its name and prompt, the three layouts, and a key for each of its calls
        var keyboard = new List<MenuSpec> { At(40, 100, "newname here"), At(40, 80, "enter the new name for you METROID"), Widget(0, 200, 5), Widget(0, 200, 6), Widget(0, 200, 7) };
        // Keys for calls 297 to 346 and then 6 all sit at x 0, y 300; the key for call 5 is at x
        // 100, where the tests touch to cancel.
        keyboard.AddRange(Enumerable.Range(297, 50).Append(6).Append(5).Select(call => Widget(call == 5 ? 100 : 0, 300, 0, call)));   // cancel apart
        // Page indices: 25 is the door, 26 create, 27 modes, 28 battle, 29 to 34 the other rules,
        // 35 the hunter page, 38 the lobby, 61 the keypad and 62 the keyboard; the rest are empty
        // fillers.
        MenuSpec[][] pages = [.. Enumerable.Repeat(none, 25), door, [.. create], modes, battle, Rules(2), Rules(3), Rules(3), Rules(4),
            Rules(3), Rules(3), hunter, none, none, lobby, .. Enumerable.Repeat(none, 22), [.. keypad], [.. keyboard]];
        string[] widgets = ["share_wait_text_s.bin", "numkey_Model.bin", "numback_Model.bin", "small_highlight_Model.bin", "ok_Model.bin",
            "US_lower_Model.bin", "US_caps_Model.bin", "US_upper_Model.bin"];
        // Every widget has a zero box and a single frame.
        return MenuData([.. strings], widgets.Select(w => new MenuWidget(@"menus\" + w, null, 1, 0, 0, 0, 0)).ToArray(), pages);
    }

    [Fact]
    public void LocalPlayFromTheDoorRequestsTheMatchSetUpInTheLobby()
    {
        var menus = new RecompMenus(LocalPlayMenu(), Directory.CreateTempSubdirectory().FullName, new RecompSettings());
        FrontendRequest? request = null;
        // Request collects the front end's request when the match is started.
        menus.Request = r => request = r;

        foreach (string key in new[] { "A", "A", "A", "A", "A" })   // local play, create, battle, its rules, samus
            menus.Input(key);
        Assert.StartsWith("page 38", menus.Screen);
        // The lobby's taps sit at x 10, 60 and 110 with 40-wide boxes, so touches at 15, 65 and
        // 115, y 305, hit ADD BOT, READY and START.
        foreach (int x in new[] { 15, 65, 115 })   // add a bot, ready it, start
            menus.Input("touch", x, 305);
        menus.Input("B");   // the lead-in plays on

        Assert.Equal(FrontendRequestKind.StartMatch, request?.Kind);
        // The request's argument is a setup line, read back here to check the match it describes.
        MatchSettings match = MatchSetupText.Read(request!.Value.Arg!);
        Assert.Equal((GameMode.Battle, "ARENA95", 2), (match.Mode, match.Arena, match.Players.Count));
        Assert.Equal((Hunter.Samus, false, true), (match.Players[0].Hunter, match.Players[0].Bot, match.Players[1].Bot));
    }

    [Fact]
    public void KeyboardLinesTypeTheNameOnItsKeyboardAndTheAddressOnItsKeypad()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var menus = new RecompMenus(LocalPlayMenu(), dir, new RecompSettings());
        menus.Input("touch", 215, 305);   // LICENSE: the name keyboard
        Assert.StartsWith("page 62", menus.Screen);
        // Backspace removes the typed x, so the saved name is the three letters left once m is
        // added.
        foreach (string key in new[] { "S", "a", "x", "Backspace", "m", "Enter" })
            menus.Input(key);
        // Screen[..7] is exactly page 25, which shows that the keyboard returned to the door.
        Assert.Equal(("Sam", "page 25"), (HunterLicense.Load(dir).Name, menus.Screen[..7]));

        // A runs LOCAL PLAY's call, which leads to the create page, where JOIN at x 100 takes the
        // next touch.
        menus.Input("A");
        menus.Input("touch", 105, 305);   // JOIN: the address keypad
        Assert.StartsWith("page 61", menus.Screen);
        try
        {
            // Fifteen backspaces clear whatever the keypad opened with, and the extra one after
            // the typed text drops its last digit before Enter.
            foreach (string key in Enumerable.Repeat("Backspace", 15).Concat("127.0.0.12".Select(c => c.ToString())).Append("Backspace").Append("Enter"))
                menus.Input(key);   // the keypad opens on this machine's network: cleared first
            Assert.Equal("127.0.0.1", HunterLicense.Load(dir).LastAddress);
        }
        finally
        {
            // Ends the current LAN session even when an assert has failed.
            Multiplayer.Net.LanSession.EndCurrent();
        }
    }

    [Fact]
    public void SongPickedOnTheMusicRowIsSavedAndPlaysInTheNextMatch()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // With MusicPicker on, the battle rules page shows the MUSIC row that the touches below
        // use.
        var menus = new RecompMenus(LocalPlayMenu(), dir, new RecompSettings { MusicPicker = true });
        foreach (string key in new[] { "A", "A", "A" })   // local play, create, battle's rules
            menus.Input(key);
        // The songs the picker lists; the first of them is the one picked below.
        List<PrimeMusic.Track> songs = PrimeMusic.MusicLibrary.Shown(dir, null);

        menus.Input("touch", 210, 18);   // the MUSIC row's right arrow: shuffle
        Assert.Equal("shuffle", RecompSettings.Load(Path.Combine(dir, Program.SettingsFile)).MatchMusic);
        menus.Input("touch", 150, 18);   // its box: the song picker
        // The picker lists the songs plus two more entries, and shuffle, the current choice, is
        // the second.
        Assert.EndsWith($"popup: music 2 of {songs.Count + 2}: shuffle [YES NO]", menus.Screen);
        // Right then A moves from shuffle on to the first song and confirms it.
        menus.Input("Right");
        menus.Input("A");

        Assert.Equal(songs[0].Id, RecompSettings.Load(Path.Combine(dir, Program.SettingsFile)).MatchMusic);
        var log = new StringWriter();
        TextWriter error = Console.Error;
        // Console error output is captured so the match's music line can be read afterwards.
        Console.SetError(log);
        try
        {
            // A one-player setup line, run headless with no input.
            Program.RunMatch("mode=Battle;arena=ARENA95;local=0;tl=1;p=Samus,0,0,0,0,0,", dir, new Stubs.HeadlessWindow(new StringReader(""), TextWriter.Null), TextWriter.Null);
        }
        finally
        {
            Console.SetError(error);
            // Default settings are applied again whether or not the match ran cleanly.
            Program.Apply(new RecompSettings(), dir);
        }
        Assert.Contains($"match music: {songs[0].Title} (HUNTERS, {songs[0].Id})", log.ToString());
    }

    // --- replays ---

    /// <summary>The data folder with these recordings of one match saved in its replays, and the menus on its door.</summary>
    private static (string Dir, string[] Saved, RecompMenus Menus) ReplaysSaved(params DateTime[] when)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // The one recording is saved once for each time given, each to its own file whose path
        // comes back in saved.
        ReplayFile file = ReplayTests.Record();
        string[] saved = when.Select(w => ReplayLibrary.Save(dir, file, w)).ToArray();
        return (dir, saved, new RecompMenus(LocalPlayMenu(), dir, new RecompSettings()));
    }

    [Fact]
    public void ReplaysFromTheDoorStepThroughPlayBackExactAndDelete()
    {
        var (dir, saved, menus) = ReplaysSaved(new DateTime(2024, 5, 1, 12, 0, 0), new DateTime(2024, 5, 1, 12, 5, 0));

        // REPLAYS at x 160 takes the touch at 165, and the list opens on the later of the two
        // saves.
        menus.Input("touch", 165, 305);   // REPLAYS
        Assert.Contains("popup: replay 1 of 2: Battle Arena 95 Arena 95, ", menus.Screen);
        Assert.Contains("2024-05-01 12:05 [YES NO]", menus.Screen);
        // Right steps on to the earlier save.
        menus.Input("Right");
        Assert.Contains("replay 2 of 2: Battle Arena 95 Arena 95, ", menus.Screen);
        Assert.Contains("2024-05-01 12:00 [YES NO]", menus.Screen);

        // A on the list asks whether to play, and A again plays the replay back, reporting an
        // exact run and its step count.
        menus.Input("A");
        Assert.EndsWith("popup: Battle Arena 95: play it back? [YES NO]", menus.Screen);
        menus.Input("A");
        Assert.Matches(@"popup: exact, \d+ steps .* \[OK\]$", menus.Screen);

        menus.Input("A");   // back to the list, on the same replay
        menus.Input("A");
        // From the play choice, Left three times wraps round the choices to delete.
        foreach (string key in new[] { "Left", "Left", "Left" })   // wrapping round to delete
            menus.Input(key);
        Assert.EndsWith("popup: Battle Arena 95: delete it? [YES NO]", menus.Screen);
        // Deleting the earlier save, saved[0], leaves only saved[1].
        menus.Input("A");

        Assert.Contains("popup: replay 1 of 1: Battle Arena 95", menus.Screen);
        Assert.Equal(saved[1], Assert.Single(ReplayLibrary.List(dir)).Path);
    }

    [Fact]
    public void ReplayWhoseBytesWereAlteredShowsTheRefusalWhenPlayed()
    {
        var (_, saved, menus) = ReplaysSaved(new DateTime(2024, 5, 1, 12, 0, 0));
        byte[] bytes = File.ReadAllBytes(saved[0]);
        bytes[10] ^= 1;   // the body's checksum
        File.WriteAllBytes(saved[0], bytes);

        // REPLAYS, then A to pick the only replay and A to play it.
        menus.Input("touch", 165, 305);
        menus.Input("A");
        menus.Input("A");

        Assert.EndsWith("popup: REFUSED: damaged replay file (checksum) [OK]", menus.Screen);
    }

    [Fact]
    public void ReplayRenamedFromTheStartOnTheKeyboardListsUnderTheTypedNameAndAnEmptyOneOrACancelKeepsIt()
    {
        var (dir, _, _) = ReplaysSaved(new DateTime(2024, 5, 1, 12, 0, 0));
        // The front end reads its menu data from the data folder, so the test menu is written to
        // where MenuFile.DataFile points.
        Directory.CreateDirectory(Path.Combine(dir, "menus"));
        File.WriteAllBytes(Path.Combine(dir, MenuFile.DataFile), LocalPlayMenuData());
        string Run(string typed)
        {
            var printed = new StringWriter();
            // One Backspace for each character of the 15-character title clears it.
            string erase = string.Concat(Enumerable.Repeat("Backspace\n", "Battle Arena 95".Length));
            // The script opens REPLAYS, picks the replay, moves twice to the rename choice and
            // accepts it, clears the title and then types the rest.
            var window = new Stubs.HeadlessWindow(new StringReader("touch 165 305\nA\nRight\nRight\nA\n" + erase + typed), printed);
            Program.RunFrontend(dir, new RecompSettings(), window, printed);
            return printed.ToString();
        }

        // Enter on the empty name leaves the keyboard open, and the touch at (105, 305) then hits
        // its cancel key at x 100.
        string refused = Run("Enter\ntouch 105 305\n");   // an empty name, then the keyboard's cancel
        Assert.Contains("popup: Battle Arena 95: rename it? [YES NO]\npage 62", refused);
        // The last screen is back on the replay list, with the title unchanged.
        Assert.Matches(@"\npage 25 \| focus: LOCAL PLAY \| popup: replay 1 of 1: Battle Arena 95 Arena 95, .* \[YES NO\]\n$", refused);
        Assert.Equal("Battle Arena 95", Assert.Single(ReplayLibrary.List(dir)).Title);

        // Typing four letters renames the replay, and the list shows the new title before the
        // arena.
        Assert.Contains("popup: replay 1 of 1: Duel Arena 95, ", Run("D\nu\ne\nl\nEnter\n"));
        Assert.Equal("Duel", Assert.Single(ReplayLibrary.List(dir)).Title);
    }

    // --- the campaign's pause screens ---

    /// <summary>The campaign from the start on a data folder, its save 1 holding the story; the screens it printed.</summary>
    private static string[] CampaignScreens(string dir, StorySave story, string lines, RecompSettings settings)
    {
        // Slot 1 is saved with 3725 seconds of play, that is 1 h 2 min 5 s, and a started story.
        new Campaign.CampaignSaves(Path.Combine(dir, "saves")).Save(1, new Campaign.CampaignSaveFile { PlaySeconds = 3725, Started = true, Story = story });
        var printed = new StringWriter();
        // RunCampaign has to exit with 0, and the stub window feeds it the lines as input.
        Assert.Equal(0, Program.RunCampaign(dir, settings, new Stubs.HeadlessWindow(new StringReader(lines), printed), printed));
        // The first four printed lines belong to the file select and are dropped.
        return printed.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)[4..];   // after the file select
    }

    [Fact]
    public void CampaignOpensThePauseMapWithSelectOnThePlayersRoomAndMovesToAVisitedOne()
    {
        using var files = new MapFiles();
        var story = new StorySave { VisitedRooms = [0b11, 0, 0, 0, 0, 0, 0, 0, 0] };   // the landing site and room 28

        // 1 picks the file, Select opens the map on the current room, Right moves to the other
        // visited room and Select closes the map.
        string[] shown = CampaignScreens(files.Root, story, "1\nSelect\nRight\nSelect\n", new RecompSettings { MapPrime = true });

        // Once the map is closed, the campaign is back in room 27 and saves on exit.
        Assert.Equal(["campaign: file 1, map: UNIT1_LAND", "campaign: file 1, map: ROOM28", "campaign: file 1, room 27", "file 1 saved"], shown);
    }

    [Fact]
    public void CampaignSaveKeepsTheMapsConnectorsAndKnownAreasAcrossARestart()
    {
        using var files = new MapFiles();
        var saves = new Campaign.CampaignSaves(Path.Combine(files.Root, "saves"));
        // The save starts with four known areas and both rooms visited.
        saves.Save(1, new Campaign.CampaignSaveFile { Started = true, KnownAreas = 4,
            Story = new StorySave { Areas = 1, VisitedRooms = [0b11, 0, 0, 0, 0, 0, 0, 0, 0] } });   // both rooms beside Con01
        // Each run picks file 1 and presses Up before the input runs out.
        void Play() => Program.RunCampaign(files.Root, new RecompSettings(), new Stubs.HeadlessWindow(new StringReader("1\nUp\n"), TextWriter.Null), TextWriter.Null);

        // The first run saves the connector, seeded from the visited rooms.
        Play();
        Campaign.CampaignSaveFile first = saves.Load(1)!;
        first.Story!.VisitedRooms = new byte[9];   // the rooms forgotten: only the save's connectors tell
        saves.Save(1, first);
        // The second run has only the saved connector bits to go on, and it still keeps them.
        Play();

        Campaign.CampaignSaveFile again = saves.Load(1)!;
        Assert.True(AreaMapIndex.Has(again.MapConnectors!, 0, 1));
        // Starting from 4, KnownAreas ends at 5 after the runs.
        Assert.Equal(5, again.KnownAreas);
    }

    [Fact]
    public void CampaignWithoutTheMapsPicturesSaysSoAndSelectStaysInTheRoom()
    {
        // An empty folder holds none of the map's sprites.
        string[] shown = CampaignScreens(Directory.CreateTempSubdirectory().FullName, new StorySave(), "1\nSelect\n", new RecompSettings { MapPrime = true });

        // The map's refusal is printed first, and Select then leaves the player in room 27.
        Assert.StartsWith("no pause map:", shown[0]);
        Assert.Equal(["campaign: file 1, room 27", "file 1 saved"], shown[1..]);
    }

    [Fact]
    public void CampaignOpensTheLogbookWithStartOnTheSavesScansPageByPage()
    {
        using var files = new MapFiles();
        files.Write("strings/ScanLog.json", ScanLog);
        var story = new StorySave();
        story.Logbook[1] = 1 << 1;   // scan 9

        // Start opens the logbook on Lore, Right turns to the next category and Start closes the
        // logbook.
        string[] shown = CampaignScreens(files.Root, story, "1\nStart\nRight\nStart\n", new RecompSettings());

        // Unscanned entries show as ???, and the bioform page lists its one scan at 0 percent.
        Assert.Equal(["campaign: file 1, logbook Lore 33%: ???, Oubliette, ???", "campaign: file 1, logbook Bioform 0%: ???",
            "campaign: file 1, room 27", "file 1 saved"], shown);
    }

    // --- the game's own pages ---

    [Fact]
    public void GalleryShowsTheMoviesSeenAndFocusesTheFirst()
    {
        var none = new[] { new MenuSpec(0, 0, MenuState.Hidden, []) };
        // Movie items 0 to 2 each link down to the next and run their call on A; the first one
        // starts focused.
        MenuSpec Movie(int index, int call) => new(40, 100 + 30 * index, index == 0 ? MenuState.Focused : MenuState.Idle, [TextLook(index)],
            [Way(MenuCondition.Down, index + 1)], [RecompMenus.Call(MenuKeys.A, call)]);
        MenuSpec[] gallery = [Movie(0, 18), Movie(1, 19), Movie(2, 20)];   // movies 0, 1 and 15
        // The door's A action goes to the gallery's first page.
        MenuSpec[] door = [new(40, 250, MenuState.Focused, [TextLook(3)], null,
            [new MenuAction { Kind = MenuAction.KeyKind, Field4 = (ushort)MenuKeys.A, TargetPage = MovieGallery.FirstPage }])];
        // Nineteen empty pages put the gallery at page 19, and five more put the door at page 25.
        MenuFile file = MenuFile.Read(MenuData(["MOVIE 01", "MOVIE 02", "MOVIE 16", "EXTRAS"], [],
            [.. Enumerable.Repeat(none, 19), gallery, .. Enumerable.Repeat(none, 5), door]));
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Only movies 1 and 15 are marked as seen.
        File.WriteAllText(Path.Combine(dir, MovieGallery.FileName), """{ "Seen": [1, 15] }""");
        var menus = new RecompMenus(file, dir, new RecompSettings());

        menus.Input("A");

        Assert.Equal("page 19 | focus: MOVIE 02", menus.Screen);
        // Item 0's movie has not been seen, so it is hidden and the focus moves to the first movie
        // that has.
        Assert.Equal([MenuState.Hidden, MenuState.Focused, MenuState.Idle], Enumerable.Range(0, 3).Select(menus.Menu.ItemState));
        // Playing a movie missing from the data shows a pop-up instead.
        menus.Input("A");
        Assert.Equal("page 19 | focus: MOVIE 02 | popup: movie 02 isn't in this version. [OK]", menus.Screen);
    }

    [Fact]
    public void StoryEndShowsTheCreditsThenTheEndingPageWithItsResults()
    {
        var none = new[] { new MenuSpec(0, 0, MenuState.Hidden, []) };
        // The ending page has five result lines and an OK that answers a 40 × 16 touch with
        // OkCall.
        MenuSpec[] ending = [new(38, 136, MenuState.Idle, [TextLook(1)]), new(38, 82, MenuState.Idle, [TextLook(2)]),
            new(128, 25, MenuState.Idle, [TextLook(3)]), new(218, 136, MenuState.Idle, [TextLook(4)]), new(218, 82, MenuState.Idle, [TextLook(5)]),
            new(110, 170, MenuState.Idle, [TextLook(6)], null,
                [new MenuAction { Kind = MenuAction.TouchKind, RectW = 40, RectH = 16, Calls = [(0, GameEnding.OkCall)] }])];
        // The credits page's focused item runs CreditsSkippedCall on A.
        MenuSpec[] credits = [new(40, 100, MenuState.Focused, [TextLook(0)], null, [RecompMenus.Call(MenuKeys.A, GameEnding.CreditsSkippedCall)])];
        // Fifty-one empty pages are made, and then the four GameEnding pages are filled in, with
        // good and bad sharing one layout.
        MenuSpec[][] pages = [.. Enumerable.Repeat(none, 51)];
        (pages[GameEnding.AfterPage], pages[GameEnding.CreditsPage], pages[GameEnding.GoodPage], pages[GameEnding.BadPage])
            = ([new(40, 100, MenuState.Focused, [TextLook(7)])], credits, ending, ending);
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "menus"));
        File.WriteAllBytes(Path.Combine(dir, MenuFile.DataFile), MenuData(["SKIP", "t", "g", "p", "d", "k", "OK", "MAIN"], [], pages));
        // Gorea1Time plus Gorea2Time is 100 + 25 = 125 seconds, printed as 2m 05s, while the play
        // time of 3725 s prints as 1h 02m.
        var story = new StorySave { CheckpointRoomId = 92, EquipmentCount = 7, Stats = new() { Deaths = 3, HunterKills = 7, Gorea1Time = 100, Gorea2Time = 25 } };
        // The mode tick ends the story the first time it runs.
        GameState.HostModeTick = _ => GameState.ForceEndGame = true;   // the story ends in its first frame
        try
        {
            // 1 picks the file, and the keys after it carry the run from the credits through the
            // ending page to the page that follows.
            string[] shown = CampaignScreens(dir, story, "1\nUp\nA\nA\n", new RecompSettings());

            Assert.Equal(["campaign: file 1, room 92", "file 1 saved", "page 6 | focus: SKIP", "page 49 | focus: none | 1h 02m 2m 05s 20% 3 7 OK",
                "page 2 | focus: MAIN"], shown);
            // Once the ending has been shown, nothing is left pending.
            Assert.Null(GameEnding.Pending);
            }
        finally
        {
            // The static hooks are put back even when an assert has failed.
            GameState.HostModeTick = null;
            GameEnding.Pending = null;
        }
    }

    [Fact]
    public void ArenaBackdropBehindTheMenusIsSeenFromItsHandPickedShot()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Every arena gets the same picked shot, so whichever arena is chosen logs these same
        // numbers.
        foreach (RoomMetadata arena in MatchArenas.All)
            MenuBackdropShots.SavePicked(dir, arena.Name, new(1, 2, 3), new(4, 5, 6), 50, focus: 20, blur: 2);
        var log = new List<string>();
        try
        {
            var menus = new RecompMenus(DoorMenu(), dir, new RecompSettings { MenuArenaBackdrop = true }) { Log = log.Add };

            menus.Frame();

            // The backdrop arena is named in Screen after the first frame.
            Assert.Matches(@"^page 25 \| focus: LOCAL PLAY \| backdrop ARENA\d+$", menus.Screen);
            // The log line ends with the number of picked shots loaded.
            Assert.Contains(log, l => l.EndsWith($" from (1, 2, 3) to (4, 5, 6), fov 50, focus 20 blur 2 range 0 ({MatchArenas.All.Count()} picked shots)"));
        }
        finally
        {
            // Clears the picked shots loaded for this test.
            MenuBackdropShots.LoadPicked(null);
        }
    }
}
