using MphRecomp.PrimeMusic;

namespace MphRecomp.Frontend;

/// <summary>
/// The multiplayer screens on the frontend: <see cref="MultiplayerMenu"/> bound onto the menu data, told of pages
/// and calls, stepped and drawn over every frame, and offered keys and touches first; the game's own pages
/// (<c>RecompMenus.Story.cs</c>) are told the same.
/// </summary>
public sealed partial class RecompMenus
{
    public MultiplayerMenu Multiplayer { get; private set; }
    private OnlineScreen? _online;

    /// <summary>
    /// After a match: back to the page the match was started for (the results, or the lobby); an online match is
    /// counted now, so it counts even where the menus have no results page.
    /// </summary>
    public void MatchOver()
    {
        if (MultiplayerMenu.OnlineResults)
            Multiplayer.CountMatch();
        Menu.Enter(MultiplayerMenu.PendingReturn >= 0 ? MultiplayerMenu.PendingReturn : StartPage);
    }

    partial void Bind(MenuFile file, string dataDir)
    {
        Multiplayer = new MultiplayerMenu
        {
            ProfileDir = dataDir,
            SavesDir = Path.Combine(dataDir, "saves"),
            ModsDir = Path.Combine(dataDir, "mods"),
            Popup = Popup,
            Log = text => Log?.Invoke(text),
            Request = request => Request?.Invoke(request),
            WorkInProgress = what => Popup.Inform($"{what} isn't in this version."),
            MusicSettings = () => Settings,
            SaveMusicSettings = () => SaveMusic(dataDir),
            OpenSongs = menu => PickSong(dataDir),
            UnlockEverything = () => Settings.UnlockEverything,
            OverGame = () => false,
            OpenReplays = menu => new ReplayScreen(Popup, dataDir, Multiplayer, menu, _online).Open(),
            OpenOnline = menu => (_online ??= new OnlineScreen(Multiplayer, Popup, dataDir, Settings)).Open(menu),
            EndingPercent = () => GameEnding.Pending?.CompletePercent,
        };
        if (!Multiplayer.Bind(file, Strings))
            Log?.Invoke("menus: the multiplayer pages aren't laid out as expected; they run as the game has them");
        BindStory(file, dataDir);
    }

    /// <summary>The music row's choice kept: written to the settings file and handed to the next match.</summary>
    private void SaveMusic(string dataDir)
    {
        Settings.Save(Path.Combine(dataDir, Program.SettingsFile));
        Program.Apply(Settings, dataDir);
    }

    /// <summary>
    /// The song picker on the pop-up: the music row's picks one at a time, from the one chosen (left and right step
    /// through them); YES plays the one shown in the next match, NO keeps the choice.
    /// </summary>
    private void PickSong(string dataDir)
    {
        List<string> picks = Multiplayer.MusicChoices(Settings);
        int at = Math.Max(0, picks.IndexOf(Settings.MatchMusic));
        string Line() => $"music {at + 1} of {picks.Count}: " + (picks[at] switch
        {
            "" => "arena music",
            MultiplayerMenu.ShuffleChoice => MultiplayerMenu.ShuffleChoice,
            string id => MusicLibrary.Find(id) is { } track ? MusicLibrary.PickerTitle(track) : id,
        });
        Popup.Ask(Line(), new MenuPopup.Body { Step = d => { at = (at + d + picks.Count) % picks.Count; Popup.SetText(Line()); } },
            yes => { if (yes) { Settings.MatchMusic = picks[at]; SaveMusic(dataDir); } });
    }

    partial void Entered(int page)
    {
        Multiplayer.OnPageEntered(Menu, page);
        StoryEntered(page);
    }

    partial void Called(MenuAction action, int call, int item, ref bool taken) =>
        taken = Multiplayer.OnCall(Menu, action, call, item) || StoryCalled(call);

    partial void Pressed(MenuKeys keys, ref bool taken)
    {
        (int dx, int dy) = keys switch
        {
            MenuKeys.Left => (-1, 0),
            MenuKeys.Right => (1, 0),
            MenuKeys.Up => (0, 1),
            MenuKeys.Down => (0, -1),
            _ => (0, 0),
        };
        taken = StoryPressed(keys) || (dx != 0 || dy != 0 ? Multiplayer.CaptureNavigate(Menu, dx, dy) : Multiplayer.CapturePress(Menu, keys));
    }

    /// <summary>On a typing page: one character is typed, and Backspace and Enter are the typing keys.</summary>
    partial void Typed(string key, ref bool taken) => taken = key.Length == 1 ? Multiplayer.TypeChar(Menu, key[0])
        : key.ToLowerInvariant() is "backspace" or "enter" && Multiplayer.TypeKey(Menu, key.Equals("backspace", StringComparison.OrdinalIgnoreCase));

    partial void Touched(float x, float y, ref bool taken) => taken = Multiplayer.CaptureTouch(Menu, x, y);

    partial void Ticked()
    {
        Multiplayer.Tick(Menu);
        _online?.Tick(Menu);
        StoryTicked();
        Multiplayer.RuleStepped = Multiplayer.RuleMoved = false;
    }

    partial void Drawn(List<WidgetTri> tris)
    {
        Multiplayer.ReplacePreview(Menu, tris, 0);
        Multiplayer.FitAdvancedBox(Menu, tris);
        Multiplayer.DrawValueEdit(Menu, tris);
        Multiplayer.DrawTryPicker(Menu, tris);
    }
}
