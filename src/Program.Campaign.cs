using System.Diagnostics;
using System.Text.Json;
using MphRead.Entities;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Input;
using Stubs;

namespace MphRecomp;

// the campaign from the start: the file select, then the story a frame at a time, then its save written back
internal static partial class Program
{
    /// <summary>The pad's buttons as the campaign's: a keyboard line names a pad button, its movement keys are the
    /// left stick. ZL holds the weapon ring.</summary>
    private static readonly (RawButton Raw, CampaignButtons Button)[] PadLayout =
    [
        (RawButton.R, CampaignButtons.Shoot), (RawButton.A, CampaignButtons.Jump), (RawButton.B, CampaignButtons.Morph),
        (RawButton.Y, CampaignButtons.Boost), (RawButton.X, CampaignButtons.AltAttack), (RawButton.L, CampaignButtons.Zoom),
    ];

    /// <summary>
    /// The campaign: the file select shows the data folder's saves 1-3 and a line 1, 2 or 3 picks one (an empty slot
    /// starts a new file); its story starts where it was saved, else where its planet lands, and runs a frame for each
    /// input of the window, with the placed enemies, the imported body of its hunter, the Gorea skip in developer
    /// mode and the speedrun timer and splits the settings turn on; when the window closes the save is written back.
    /// </summary>
    internal static int RunCampaign(string dataDir, RecompSettings settings, HeadlessWindow window, TextWriter output)
    {
        string savesDir = Path.Combine(dataDir, "saves");
        var saves = new CampaignSaves(savesDir);
        window.Show("campaign: pick a file (1, 2, 3)\n" + string.Join("\n", Enumerable.Range(1, 3).Select(slot =>
            saves.Summarize(slot) is { Readable: true } s
                ? $"file {slot}: {s.CompletionPercent}% {s.PlaySeconds / 3600}:{s.PlaySeconds / 60 % 60:00}, saved {s.SavedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}"
                : $"file {slot}: no save")));
        int slot;
        CampaignSaveFile save;
        while (true)
        {
            if (!window.Next(out WindowInput pick))
                return 0;
            if (!int.TryParse(pick.Key, out slot) || slot is < 1 or > 3)
                continue;
            try
            {
                save = saves.Load(slot) ?? new CampaignSaveFile();
                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                output.WriteLine($"file {slot} can't be read: {e.Message}");
            }
        }
        CampaignHost host;
        try
        {
            host = CampaignHost.StartScene(save, collectDrawItems: false, ViewWidth, ViewHeight);
        }
        catch (InvalidOperationException e)
        {
            output.WriteLine(e.Message);
            return 1;
        }
        // the Gorea skip plays the fight for the player: a developer's tool, kept from the public build
        GoreaSkip? gorea = settings.DeveloperMode && !RecompSettings.PublicBuild ? new GoreaSkip() : null;
        NativeBodyAnimator? body = BodyAnimator(dataDir, settings, save.Hunter, output);
        string timerPath = SpeedrunFile.PathFor(savesDir, slot);
        SpeedrunFile? timer = settings.SpeedrunTimer || settings.SpeedrunSplits ? SpeedrunFile.Load(timerPath) : null;
        SpeedrunRun? run = timer == null ? null
            : save.Started && timer.Current is { Finished: false } going ? going : timer.Start(DateTime.UtcNow.ToString("o"));
        double rtaBefore = run?.Rta ?? 0;
        var clock = Stopwatch.StartNew();
        var splits = new List<string>();
        var raw = new RawInput();
        var ring = new WeaponRingInput();
        var stylus = new StylusAim();
        WindowInput? lastTouch = null;
        using (host)
        {
            while (window.Next(out WindowInput key))
            {
                CampaignInput input = CampaignInputOf(key, lastTouch, raw, ring, stylus, settings);
                lastTouch = key.IsTouch ? key : null;
                host.Step(in input);
                EnemyPlacement.Tick(host.Scene);
                gorea?.Step(host.Scene);
                if (body != null && PlayerEntity.Main is { } me)
                {
                    body.Step(me, me.Position, host.Scene.FrameTime);
                    body.Pose(me);
                }
                if (run != null)
                {
                    run.Igt += host.Scene.FrameTime;
                    run.Rta = rtaBefore + clock.Elapsed.TotalSeconds;
                    if (settings.SpeedrunSplits)
                    {
                        if (ShipNavigation.ByLandingRoom(host.Scene.RoomId) is { } planet && SpeedrunSplits.Land(run, planet.Id))
                            splits.Add(SpeedrunSplits.LandingSplit(planet.Id));
                        SpeedrunSplits.BossSplits(run, (int)MphRead.GameState.StorySave.BossFlags, splits);
                        foreach (SpeedrunMark mark in splits.Select(timer!.Split))
                            output.WriteLine($"split {mark.Name} {SpeedrunSplits.Clock(mark.Igt)}"
                                + (mark.Delta is { } delta ? " " + SpeedrunSplits.Delta(delta) : "") + (mark.BestSegment ? " best segment" : ""));
                        splits.Clear();
                    }
                }
                window.Show($"campaign: file {slot}, room {host.Scene.RoomId}");
            }
            save.Story = MphRead.GameState.StorySave;
            save.PlaySeconds += (long)(host.Frame * host.Scene.FrameTime);
        }
        save.SavedAtUtc = DateTime.UtcNow;
        save.Started = true;
        saves.Save(slot, save);
        timer?.Save(timerPath);
        output.WriteLine($"file {slot} saved");
        return 0;
    }

    /// <summary>
    /// A frame's input from the window's line through the input parts: the line sets the pad (a button by its name,
    /// a movement key as the left stick), the sticks take their dead zones and curves, the held ring picks a weapon,
    /// a touch dragged on from the last frame's aims like the stylus, scaled as zoomed when the zoom is held.
    /// </summary>
    private static CampaignInput CampaignInputOf(WindowInput key, WindowInput? lastTouch, RawInput raw, WeaponRingInput ring,
        StylusAim stylus, RecompSettings settings)
    {
        raw.Clear();
        (float x, float y) = key.Key switch
        {
            "Up" => (0f, 1f),
            "Down" => (0f, -1f),
            "Left" => (-1f, 0f),
            "Right" => (1f, 0f),
            _ => (0f, 0f),
        };
        raw.Set(RawAxis.LeftX, x);
        raw.Set(RawAxis.LeftY, y);
        if ((x, y) == (0f, 0f) && Enum.TryParse(key.Key, ignoreCase: true, out RawButton button))
            raw.Set(button, true);
        var input = new CampaignInput { Move = new(StickShape.Left(raw.Axis(RawAxis.LeftX)), StickShape.Left(raw.Axis(RawAxis.LeftY))) };
        foreach ((RawButton pad, CampaignButtons held) in PadLayout)
            if (raw.Down(pad))
                input.Buttons |= held;
        float aimX = StickShape.Right(raw.Axis(RawAxis.RightX)), aimY = StickShape.Right(raw.Axis(RawAxis.RightY));
        StickShape.ShapeAim(ref aimX, ref aimY);
        bool open = false;
        if (PlayerEntity.Main is { } me)
        {
            open = ring.Hold(raw.Down(RawButton.ZL), me, out bool tapZoom);
            input.WeaponWheel = ring.Step(open, new(aimX, aimY), me);
            input.SelectWeapon = ring.CentrePick;
            if (tapZoom)
                input.Buttons |= CampaignButtons.Zoom;
        }
        bool zoomed = (input.Buttons & CampaignButtons.Zoom) != 0;
        System.Numerics.Vector2 dragged = key.IsTouch && lastTouch is { } last ? new(key.X - last.X, key.Y - last.Y) : default;
        input.AimDelta = stylus.Step(key.IsTouch, dragged, ZoomAim.StylusSens(TouchScale.Of(settings), settings.GameSensitivity, zoomed),
            settings.TouchInvertY);
        if (!open)
            input.AimDelta += new System.Numerics.Vector2(aimX, aimY) * ZoomAim.PadScale(ZoomAim.LevelScale(settings.GameSensitivity), zoomed);
        StickCurve.Apply(ref input);
        return input;
    }

    /// <summary>The imported body the campaign's hunter wears (the campaign look the settings name for Samus and
    /// Sylux, from the data folder's imported bodies), animated by its clips; null when it has none.</summary>
    private static NativeBodyAnimator? BodyAnimator(string dataDir, RecompSettings settings, MphRead.Hunter hunter, TextWriter output)
    {
        string? look = hunter switch
        {
            MphRead.Hunter.Samus => settings.SamusSuit,
            MphRead.Hunter.Sylux => settings.SyluxSkin,
            _ => null,
        };
        string dir = Path.Combine(dataDir, "bodies", look ?? "");
        if (look == null || !NativeBody.Exists(dir))
            return null;
        try
        {
            NativeBody body = NativeBody.Load(dir);
            return BodyClips.For(body) is { } clips ? new NativeBodyAnimator(body, clips) : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            output.WriteLine($"body {look} not loaded: {e.Message}");
            return null;
        }
    }
}
