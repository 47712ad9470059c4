using System.Diagnostics;
using MphRead;
using MphRecomp.FirstHunt;
using MphRecomp.FirstHunt.Movies;
using MphRecomp.Frontend;
using MphRecomp.Import;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using MphRecomp.Profile;
using Stubs;

namespace MphRecomp;

internal static partial class Program
{
    /// <summary>
    /// First Hunt as a game of its own, from the demo imported into the data folder: its menus, laid out in the
    /// window, with its save in the saves folder, run until the window closes or Back on the title leaves them. A key
    /// is a pad button by its name (Confirm, Back, Up, Down, Left, Right), a touch a tap; each is followed by
    /// <see cref="RecompMenus.FramesPerInput"/> frames and what the screen shows. A movie the menus ask for plays to
    /// its end; a training level, or the LAN lobby's match, is played and the menus open on its result. With a cart
    /// (the path of a .nds file), the demo is imported from it into the data folder first; a cart refused ends it.
    /// </summary>
    internal static int RunFirstHunt(string dataDir, HeadlessWindow window, TextWriter output, string cart = "")
    {
        if (cart != "")
        {
            try
            {
                using FileStream file = File.OpenRead(cart);
                if (!FirstHuntGame.Import(dataDir, NdsRom.Read(file), output.WriteLine))
                    return 1;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                output.WriteLine($"no first hunt import: {e.Message}");
                return 1;
            }
        }
        if (!FirstHuntGame.Register(dataDir))
        {
            output.WriteLine($"no first hunt: it isn't imported into {Path.Combine(dataDir, FirstHuntGame.Folder)}");
            return 1;
        }
        FhFrontend fh;
        try
        {
            fh = new FhFrontend(Path.Combine(dataDir, "saves", ProfilePack.FirstHuntFile));
        }
        catch (IOException e)
        {
            output.WriteLine($"no first hunt menus: {e.Message}");
            return 1;
        }
        List<FhMenuScreen> screens = FhMenuData.ReadScreens();
        var layout = new FhScreenLayout();
        layout.Resize(ViewWidth, ViewHeight);
        var tris = new List<WidgetTri>();
        var drawn = new UiDrawList(fh.Textures);
        var clock = Stopwatch.StartNew();
        FhMovie? movie = null;
        FhGameStart? game = null;
        bool exit = false;
        fh.PlayMovie = m => movie = m;
        fh.StartGame = start => game = start;
        fh.Exit = () => exit = true;
        fh.Start();
        WindowInput input = default;
        do
        {
            if (input.IsTouch)
            {
                foreach (bool down in new[] { true, false })
                    if (layout.ToTouch(input.X, input.Y, down, out float x, out float y))
                        fh.Touch(down, x, y);
            }
            else if (Enum.TryParse(input.Key, true, out FhPad pad))
                fh.Pad(pad);
            for (int i = 0; i < RecompMenus.FramesPerInput && !exit; i++)
            {
                fh.Tick();
                tris.Clear();
                drawn.Clear();
                fh.Evaluate(tris);
                layout.Build(fh, tris, drawn, clock.Elapsed.TotalSeconds);
                if (movie is { } playing)
                {
                    movie = null;
                    PlayFhMovie(playing, window, output);
                }
                if (game is { } start)
                {
                    game = null;
                    PlayFhGame(fh, start, dataDir, window, output);
                }
            }
            window.Show(FhScreen(fh, screens));
        }
        while (!exit && window.Next(out input));
        FhLobby.End();
        return 0;
    }

    /// <summary>What the First Hunt menus show: the page, the lit item and a dialog's lines.</summary>
    private static string FhScreen(FhFrontend fh, List<FhMenuScreen> screens)
    {
        FhMenuItem? lit = fh.Highlight >= 0 ? screens[fh.Screen].Items[fh.Highlight] : null;
        string popup = fh.Screen == FhMenuData.Popup
            ? $" | popup: {string.Join(" ", fh.Texts.Values.Select(t => t.Text).Where(t => t.Length > 0))}" : "";
        return $"first hunt: page {fh.PageName} | focus: {(lit == null ? "none" : lit.IsButton ? lit.StateBase : lit.Node)}{popup}";
    }

    /// <summary>A movie from the cart's table, played to its end on the screen, its sound taken by the output.</summary>
    private static void PlayFhMovie(FhMovie movie, HeadlessWindow window, TextWriter output)
    {
        FhMoviePlayer? player = FhMoviePlayer.Open(movie);
        if (player == null)
        {
            output.WriteLine(FhMoviePlayer.OpenError);
            return;
        }
        window.Show($"first hunt: movie {player.Name}, {player.FrameCount} frames");
        var sound = new short[4096];
        long samples = 0;
        while (!player.Finished)
        {
            player.Update(1.0 / 60);
            for (int n; (n = player.ReadAudio(sound)) > 0;)
                samples += n;
        }
        output.WriteLine($"movie {player.Name} over: {player.FrameIndex + 1} frames, {samples / player.AudioChannels} sound frames");
    }

    /// <summary>
    /// A game the menus start: the LAN lobby's match in this device's role, then its scoreboard; or a training level
    /// played as a one-player match in its room, its finish recorded in the save, then its score page.
    /// </summary>
    private static void PlayFhGame(FhFrontend fh, FhGameStart start, string dataDir, HeadlessWindow window, TextWriter output)
    {
        if (start.Net is { } role)
        {
            MatchSettings? lobby = LanSession.Current?.Settings;
            if (RunNetMatch(role, dataDir, window, output) == 0 && lobby != null)
                fh.Start(match: FhMatchResult.Capture(lobby.Players.Count, lobby.LocalSeat, role == "host"));
            else
                fh.Start();
            return;
        }
        MatchSettings level = MatchSettings.Quick(GameMode.SinglePlayer, start.Room, Hunter.Samus);
        level.Players[0].Nickname = fh.Save.Name;
        if (RunMatch(MatchSetupText.Write(level), dataDir, window, output) != 0 || MatchResults.Last?.Local is not { } me)
        {
            fh.Start();
            return;
        }
        // The save's times are in the DS's frames, 30 a second.
        int frames = MatchResults.Last.Seconds * 30;
        (int rank, bool movie, _) = fh.Save.RecordTraining(start.Mode, false, me.Points, frames, me.Kills);
        fh.Save.Save();
        fh.Start(new FhTrainingResult(start.Mode, false, me.Points, frames, me.Kills, rank, movie));
    }
}
