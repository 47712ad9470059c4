using MphRead;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

/// <summary>
/// The game's own pages on the frontend: the movie gallery (pages 19 and 20), the credits after the story's end and
/// the ending page with the story's results, and the arena the menus show behind them when the settings ask for it.
/// </summary>
public sealed partial class RecompMenus
{
    private readonly GameEnding _ending = new();
    private MovieGallery _gallery = null!;
    private string? _backdrop;

    private void BindStory(MenuFile file, string dataDir)
    {
        _gallery = new MovieGallery
        {
            ProfileDir = dataDir,
            UnlockEverything = () => Settings.UnlockEverything,
            Log = text => Log?.Invoke(text),
            Play = movie => Popup.Inform($"movie {movie} isn't in this version."),
        };
        _ending.Bind(file);
    }

    private void StoryEntered(int page)
    {
        _gallery.OnPageEntered(Menu, page);
        if (page is GameEnding.GoodPage or GameEnding.BadPage)
        {
            _ending.Current = GameEnding.Pending;
            _ending.Fill(Strings);
        }
    }

    private void StoryTicked()
    {
        _gallery.OnMovieDone(Menu);
        if (Settings.MenuArenaBackdrop && _backdrop == null)
            StartBackdrop();
    }

    /// <summary>The credits' end goes to the ending page of the story that ended; its OK goes on past it.</summary>
    private bool StoryCalled(int call)
    {
        int page = Menu.Page?.Index ?? -1;
        if (page == GameEnding.CreditsPage && call is GameEnding.CreditsSkippedCall or GameEnding.CreditsOverCall
            && GameEnding.Pending is { } ending)
            Menu.GoTo(ending.Good ? GameEnding.GoodPage : GameEnding.BadPage);
        else if (page is GameEnding.GoodPage or GameEnding.BadPage && call == GameEnding.OkCall)
        {
            GameEnding.Pending = null;
            Menu.GoTo(GameEnding.AfterPage);
        }
        else
            return _gallery.OnCall(Menu, call);
        return true;
    }

    /// <summary>On the ending page A taps its OK button.</summary>
    private bool StoryPressed(MenuKeys keys) =>
        keys == MenuKeys.A && Menu.Page is { Index: GameEnding.GoodPage or GameEnding.BadPage } page
        && GameEnding.TryOkPoint(page, out float x, out float y) && Menu.Touch(x, y);

    /// <summary>What the screen shows besides the focus: the ending page's texts, or the arena behind the menus.</summary>
    private string StoryScreen() => Menu.Page is { Index: GameEnding.GoodPage or GameEnding.BadPage } page
        ? " | " + string.Join(" ", page.Items.Where(i => i.IsText).Select(i => Strings[i.States[0].Text!.StringId]))
        : _backdrop != null ? $" | backdrop {_backdrop}" : "";

    /// <summary>
    /// The arena behind the menus from their first frame on: one of the match arenas at random, seen from its
    /// hand-picked shot, else from behind one of its spawn points; the shot and its depth of field go to the log.
    /// </summary>
    private void StartBackdrop()
    {
        List<RoomMetadata> arenas = MatchArenas.All.ToList();
        RoomMetadata arena = arenas[Random.Shared.Next(arenas.Count)];
        List<(Vector3, Vector3)> spawns = [];
        try
        {
            spawns = Read.GetEntities(arena.EntityPath!, -1).Where(e => e.Type == EntityType.PlayerSpawn)
                .Select(e => (e.Position, e.FacingVector)).ToList();
        }
        catch (IOException)
        {
            // no entity file: no spawns to look from
        }
        (Vector3 eye, Vector3 target, float fov) = MenuBackdropShots.For(arena.Name, spawns, Random.Shared);
        (float focus, float blur, float range) = MenuBackdropShots.DofFor(arena.Name);
        _backdrop = arena.Name;
        Log?.Invoke($"menus: backdrop {arena.Name} from ({eye.X}, {eye.Y}, {eye.Z}) to ({target.X}, {target.Y}, {target.Z}), fov {fov},"
            + $" focus {focus} blur {blur} range {range} ({MenuBackdropShots.PickedCount} picked shots)");
    }
}
