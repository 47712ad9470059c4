using MphRecomp.Config;

namespace MphRecomp.Frontend;

/// <summary>
/// The frontend: the game's menu data run by a <see cref="MenuEngine"/> with the pop-up over it, starting at the
/// multiplayer door (on the credits when a story has just ended). The screens' own code (<c>RecompMenus.Multiplayer.cs</c>,
/// <c>RecompMenus.Story.cs</c>) joins through the partial methods.
/// Each input (a key by name, or a touch) is followed by <see cref="FramesPerInput"/> frames.
/// </summary>
public sealed partial class RecompMenus : IMenuHost
{
    /// <summary>The page the frontend opens on: the multiplayer door.</summary>
    public const int StartPage = 25;
    /// <summary>The pages from here on are multiplayer's; the ones before are the game's section menus.</summary>
    public const int FirstMultiplayerPage = 25;
    public const int FramesPerInput = 60;

    private readonly List<WidgetTri> _tris = new();

    /// <summary>Opens the frontend on the menu data, with the data folder (settings, profile, saves, mods) at dataDir.</summary>
    public RecompMenus(MenuFile file, string dataDir, RecompSettings settings)
    {
        Settings = settings;
        Textures = new UiTextureCache();
        Strings = new MenuStrings(file.Strings);
        Menu = new MenuEngine(file, Strings, Textures) { Host = this };
        Popup = new MenuPopup { Sound = (id, why) => OnSound(Menu, id, why) };
        Bind(file, dataDir);
        Menu.Enter(GameEnding.Pending != null ? GameEnding.CreditsPage : StartPage);
    }

    public RecompSettings Settings { get; }
    public MenuEngine Menu { get; }
    public MenuPopup Popup { get; }
    public MenuStrings Strings { get; }
    public UiTextureCache Textures { get; }
    /// <summary>What the last frame drew.</summary>
    public IReadOnlyList<WidgetTri> Triangles => _tris;
    /// <summary>What the frontend asks of the program, such as a match to start.</summary>
    public Action<FrontendRequest>? Request { get; set; }
    public Action<string>? Log { get; set; }

    /// <summary>
    /// One input: a key by its name (<see cref="MenuKeys"/>), or "touch" at (x, y), or on a typing page a character
    /// or a typing key (Backspace, Enter); then the frames it takes.
    /// </summary>
    public void Input(string key, int x = 0, int y = 0)
    {
        bool taken = false;
        if (key != "touch" && !Popup.IsOpen)
            Typed(key, ref taken);
        if (key == "touch")
        {
            taken = Popup.Touch(x, y);
            if (!taken)
                Touched(x, y, ref taken);
            if (!taken)
                Menu.Touch(x, y);
        }
        else if (!taken && Enum.TryParse(key, true, out MenuKeys keys))
        {
            taken = Popup.Press(keys);
            if (!taken)
                Pressed(keys, ref taken);
            if (!taken)
                Menu.Press(keys);
        }
        for (int i = 0; i < FramesPerInput; i++)
            Frame();
    }

    /// <summary>One frame: the pop-up, the menu and the screens' own code step, then everything is drawn.</summary>
    public void Frame()
    {
        Popup.Tick();
        Menu.Tick();
        Ticked();
        _tris.Clear();
        Menu.Draw(_tris);
        Drawn(_tris);
        Popup.Draw(_tris, Menu.Font);
    }

    /// <summary>What the screen shows, in words: the page, the focused item and the pop-up.</summary>
    public string Screen
    {
        get
        {
            MenuPage? page = Menu.Page;
            if (page == null)
                return "no page";
            int focused = Menu.FocusedItem();
            string focus = focused < 0 ? "none" : Describe(page.Items[focused], focused);
            string popup = Popup.IsOpen ? $" | popup: {Popup.Text!.Replace('\n', ' ')} [{Popup.Buttons}]" : "";
            return $"page {page.Index} | focus: {focus}{StoryScreen()}{popup}";
        }
    }

    private string Describe(MenuItem item, int index)
    {
        if (item.IsText)
            return Strings[item.States[0].Text!.StringId];
        MenuItemState? look = item.States.FirstOrDefault(s => s.WidgetIndex >= 0);
        return look == null ? $"item {index}" : $"item {index} ({Menu.File.WidgetName(look.WidgetIndex)})";
    }

    public void OnPageEntered(MenuEngine menu, int page)
    {
        Log?.Invoke($"menus: page {page}");
        Entered(page);
    }

    public bool OnCall(MenuEngine menu, MenuAction action, int call, int item)
    {
        bool taken = false;
        Called(action, call, item, ref taken);
        if (!taken)
            Log?.Invoke($"menus: page {menu.Page?.Index}: call {call} not taken");
        return taken;
    }

    public void OnSound(MenuEngine menu, int id, string why) => Log?.Invoke($"menus: sound {id} ({why})");

    partial void Bind(MenuFile file, string dataDir);
    partial void Entered(int page);
    partial void Called(MenuAction action, int call, int item, ref bool taken);
    partial void Pressed(MenuKeys keys, ref bool taken);
    partial void Typed(string key, ref bool taken);
    partial void Touched(float x, float y, ref bool taken);
    partial void Ticked();
    partial void Drawn(List<WidgetTri> tris);

    /// <summary>
    /// A copy of an item as item number index: moved by (dx, dy), its texts showing string stringId (-1: theirs),
    /// wrapping wrap further and in colour (null: theirs), starting in state (null: its own), with links and actions
    /// (null: its own), stretched further, and hidden for good if asked.
    /// </summary>
    public static MenuItem Clone(MenuItem source, int index, float dx = 0f, float dy = 0f, int stringId = -1, MenuState? state = null,
        IReadOnlyList<MenuLink>? links = null, IReadOnlyList<MenuAction>? actions = null, float stretchX = 0f, float stretchDown = 0f,
        int wrap = 0, uint? colour = null, bool hidden = false) => source with
    {
        Index = index,
        X = source.X + dx,
        Y = source.Y + dy,
        StretchX = source.StretchX + stretchX,
        StretchDown = source.StretchDown + stretchDown,
        Field34 = state is { } s ? (byte)s : source.Field34,
        Flags = hidden ? source.Flags | MenuFlags.Hidden : source.Flags,
        Links = links ?? source.Links,
        Actions = actions ?? source.Actions,
        States = source.States.Select(st => st.Text is not { } t ? st : st with
        {
            Text = t with
            {
                StringId = stringId >= 0 ? stringId : t.StringId,
                WrapWidth = t.WrapWidth + wrap,
                StartColor = colour ?? t.StartColor,
                EndColor = colour ?? t.EndColor,
            },
        }).ToList(),
    };

    /// <summary>An action that makes the call when the key is pressed on its item.</summary>
    public static MenuAction Call(MenuKeys key, int call) =>
        new() { Kind = MenuAction.KeyKind, Field4 = (ushort)key, Calls = [(0, call)] };

    /// <summary>Whether the page is one of the game's section menus (before the multiplayer pages).</summary>
    public static bool IsSectionMenuPage(MenuPage page) => page.Index < FirstMultiplayerPage;

    /// <summary>The licence as others see it online: packed as for another install.</summary>
    public static string OnlineLicenseJson(HunterLicense license) => license.PackJson();
}
