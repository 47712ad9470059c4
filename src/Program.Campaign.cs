using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using MphRead.Entities;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Frontend;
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
    /// `Select` opens the pause map (the star map, when the settings choose it) and `Start` the ship's logbook, each
    /// taking the lines until closed. At the story's end the save is written and the menus show the credits and the
    /// ending with its results.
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
            if (pick.Key.Split(' ') is ["export", string from] && int.TryParse(from, out slot) && slot is >= 1 and <= 3)
                ExportToDs(saves, slot, window, output);
            if (!int.TryParse(pick.Key, out slot) || slot is < 1 or > 3)
                continue;
            try
            {
                if ((saves.Load(slot) ?? (settings.ImportSavesOnNewFile ? FromDsSave(slot, output) : new CampaignSaveFile())) is not { } picked)
                    continue;
                save = picked;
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
        var gyro = (Paced: new PacedSum(), Clock: new SensorClock(), Options: GyroOptions(settings));
        var slowMove = new HoldToggle();
        WindowInput? lastTouch = null;
        EntityBase? enemy = null;
        AreaMapIndex areas = AreaMapIndex.Build(dataDir);
        uint[] connectors = save.MapConnectors ?? new uint[8];
        areas.Seed(connectors, MphRead.GameState.StorySave.CheckVisitedRoom);
        PrimeMap? map = settings.MapPrime ? StarMap(dataDir, settings, output) : null;
        LogCategory? logbook = null;
        string Screen() => $"campaign: file {slot}, " + (logbook is { } page ? Logbook(page, settings.LogbookAllScans)
            : map is { IsOpen: true } ? $"map: {map.Title}" : $"room {host.Scene.RoomId}"
                + (PlayerEntity.Main is { } aim && (aim.Yaw, aim.Pitch) != (0, 0) ? FormattableString.Invariant($", aim {aim.Yaw:0.##} {aim.Pitch:0.##}") : ""));
        EndingResults? ending = null;
        using (host)
        {
            while (!host.Ended && window.Next(out WindowInput key))
            {
                if (logbook != null || map is { IsOpen: true } || key.Key == "Start" || key.Key == "Select" && map != null)
                {
                    if (logbook is { } page)
                        logbook = key.Key switch
                        {
                            "Start" or "B" => null,
                            "Left" => (LogCategory)(((int)page + 2) % 3),
                            "Right" => (LogCategory)(((int)page + 1) % 3),
                            _ => page,
                        };
                    else if (map is { IsOpen: true })
                        MapFrames(map, key);
                    else if (key.Key == "Start")
                        logbook = LogCategory.Lore;
                    else
                    {
                        map!.Open(MapInfo(host.Scene.RoomId, connectors, save.KnownAreas));
                        MapFrames(map, new WindowInput(""));
                    }
                    window.Show(Screen());
                    continue;
                }
                if (settings.DeveloperMode && key.Key.StartsWith("enemy ", StringComparison.Ordinal))
                {
                    window.Show($"campaign: file {slot}, enemy " + EnemyEdit(key.Key[6..], ref enemy));
                    continue;
                }
                CampaignInput input = CampaignInputOf(key, lastTouch, raw, ring, stylus, settings, gyro, ref slowMove, host.Frame);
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
                            output.WriteLine(Split(mark));
                        splits.Clear();
                    }
                }
                if (MphRead.Metadata.GetRoomById(host.Scene.RoomId) is { } here && PlayerEntity.Main is { } at
                    && areas.ConnectorAt(here.Name, at.Position) is { } passed)
                    AreaMapIndex.Set(connectors, passed.Pair, passed.Number);
                window.Show(Screen());
            }
            save.Story = MphRead.GameState.StorySave;
            save.PlaySeconds += (long)(host.Frame * host.Scene.FrameTime);
            save.MapConnectors = connectors;
            save.KnownAreas = (save.KnownAreas ?? 0) | save.Story.Areas;
            if (host.Ended)
            {
                GameEnding.Pending = ending = GameEnding.From(save.Story, host.Scene.RoomId, save.PlaySeconds);
                if (run != null)
                {
                    SpeedrunMark credits = timer!.Finish();
                    if (settings.SpeedrunSplits)
                        output.WriteLine(Split(credits));
                }
            }
        }
        save.SavedAtUtc = DateTime.UtcNow;
        save.Started = true;
        saves.Save(slot, save);
        timer?.Save(timerPath);
        output.WriteLine($"file {slot} saved");
        return ending != null ? RunFrontend(dataDir, settings, window, output) : 0;
    }

    /// <summary>A split as it is told: its name and time, the delta against the best run, and a best segment.</summary>
    private static string Split(SpeedrunMark mark) => $"split {mark.Name} {SpeedrunSplits.Clock(mark.Igt)}"
        + (mark.Delta is { } delta ? " " + SpeedrunSplits.Delta(delta) : "") + (mark.BestSegment ? " best segment" : "");

    /// <summary>A new file started from a DS save the player picks: the cart's file of the same number, in the
    /// campaign's own format; null when nothing is picked, or, told to the output, when the file isn't a DS save or
    /// that file of the cart is empty.</summary>
    private static CampaignSaveFile? FromDsSave(int slot, TextWriter output)
    {
        CampaignSaveFile? file = null;
        ImportHost.Pick?.Invoke(new ImportPickRequest(ImportPickKind.DsSave, "mph", "DS SAVE", [".sav", ".dsv", ".bin"]), picked =>
        {
            if (picked == null)
                return;
            string? error = "that file can't be opened.";
            try
            {
                using Stream? stream = ImportHost.Open(picked.Token);
                var bytes = new MemoryStream();
                stream?.CopyTo(bytes);
                if (stream != null && CartSave.TryParse(bytes.ToArray(), out error) is { } cart)
                    file = cart.ToCampaign(slot - 1);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                error = e.Message;
            }
            output.WriteLine(file != null ? $"file {slot} starts from {picked.Name}" : $"{picked.Name}: {error!.Replace('\n', ' ')}");
        });
        return file;
    }

    /// <summary>Writes a file of the campaign into the cart's file of the same number of a DS save whose path is the
    /// window's next line, on top of that save when there is one, and says what it did.</summary>
    private static void ExportToDs(CampaignSaves saves, int slot, HeadlessWindow window, TextWriter output)
    {
        window.Show($"export file {slot}: type the DS save's path");
        if (!window.Next(out WindowInput line))
            return;
        try
        {
            CampaignSaveFile file = saves.Load(slot) is { Story: not null } f ? f : throw new InvalidDataException("no save to export");
            File.WriteAllBytes(line.Key, CartSave.Export(file, File.Exists(line.Key) ? File.ReadAllBytes(line.Key) : null, slot - 1));
            output.WriteLine($"file {slot} exported to {line.Key}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException)
        {
            output.WriteLine($"file {slot} not exported: {e.Message.Replace('\n', ' ')}");
        }
    }

    /// <summary>
    /// A line of the enemy placement editor (developer mode): `place <catalogue id>` places that enemy at the player's
    /// spot and facing, `pick` picks the nearest enemy spawner of the room, `adjust <FIELD> +` or `-` steps a field of
    /// the picked one, `delete` deletes it, `save` writes the room's file in enemy_placements/. It says what the
    /// picked one is now, or why nothing is.
    /// </summary>
    private static string EnemyEdit(string line, ref EntityBase? picked)
    {
        PlayerEntity me = PlayerEntity.Main!;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words)
        {
            case ["place", string id]:
                if (EnemyCatalogue.Find(id) is not { } entry)
                    return $"{id} isn't in the catalogue";
                picked = EnemyPlacement.Place(entry, me.Position, MathF.Atan2(me.FacingVector.X, me.FacingVector.Z) * 180 / MathF.PI);
                break;
            case ["pick"]:
                picked = EnemyPlacement.Nearest(me.Position, float.MaxValue)?.Spawner;
                break;
            case ["adjust", string field, "+" or "-"] when picked != null:
                picked = EnemyPlacement.Adjust(picked, Array.IndexOf(EnemyPlacement.FieldsOf(picked), field.ToUpperInvariant()), words[2] == "+" ? 1 : -1);
                break;
            case ["delete"] when picked != null:
                string deleted = EnemyPlacement.EntryOf(picked)?.Label ?? "";
                if (!EnemyPlacement.Delete(picked))
                    return $"{deleted} can't be deleted";
                picked = null;
                return $"{deleted} deleted";
            case ["save"]:
                return EnemyPlacement.Save() ? $"saved {EnemyPlacement.Current!.Room}" : EnemyPlacement.LastError ?? "no room to save";
        }
        return picked is { } on
            ? EnemyPlacement.EntryOf(on)?.Label + ": " + string.Join(", ", EnemyPlacement.FieldsOf(on).Select((f, i) => $"{f} {EnemyPlacement.FieldValue(on, i)}"))
            : EnemyPlacement.LastError ?? "none picked";
    }

    /// <summary>The star map for the pause, with the look the settings keep (Y in the map switches it); null, told to
    /// the output, when the game's files lack the map's pictures.</summary>
    private static PrimeMap? StarMap(string dataDir, RecompSettings settings, TextWriter output)
    {
        try
        {
            var map = new PrimeMap(dataDir, new UiTextureCache()) { Log = Console.Error.WriteLine, DetailedChanged = on => settings.MapDetailed = on };
            map.SetDetailed(settings.MapDetailed);
            return map;
        }
        catch (IOException e)
        {
            output.WriteLine($"no pause map: {e.Message}");
            return null;
        }
    }

    /// <summary>What the map shows of the player and the story: the player's room and place, the story save's beams,
    /// planets (with the areas the save's map knows), bosses, artifacts, octoliths, visited rooms and room states, and
    /// the connectors passed through.</summary>
    private static PauseMap.Info MapInfo(int roomId, uint[] connectors, int? knownAreas)
    {
        MphRead.StorySave story = MphRead.GameState.StorySave;
        PlayerEntity? me = PlayerEntity.Main;
        return new PauseMap.Info
        {
            Room = MphRead.Metadata.GetRoomById(roomId)?.Name ?? "",
            Position = me?.Position ?? default,
            Facing = me?.FacingVector ?? -OpenTK.Mathematics.Vector3.UnitZ,
            Weapons = story.Weapons,
            Areas = (knownAreas ?? 0) | story.Areas,
            BossFlags = (int)story.BossFlags,
            Connectors = connectors,
            Artifacts = story.Artifacts,
            FoundOctoliths = story.FoundOctoliths,
            LostOctoliths = story.LostOctoliths,
            Visited = story.CheckVisitedRoom,
            RoomState = story.GetRoomState,
        };
    }

    /// <summary>
    /// A line in the open map, then <see cref="RecompMenus.FramesPerInput"/> of its frames: a movement key pushes the
    /// stick (held through the frames), `L`/`R` zoom out/in (held), `Select` or `B` closes, `A` goes to the system
    /// view and back, `X` steps the legend, `Y` switches the look; a touch taps.
    /// </summary>
    private static void MapFrames(PrimeMap map, WindowInput key)
    {
        PrimeMap.Input press = key.Key switch
        {
            "Up" => new() { MoveY = 1 },
            "Down" => new() { MoveY = -1 },
            "Left" => new() { MoveX = -1 },
            "Right" => new() { MoveX = 1 },
            "L" => new() { ZoomOut = true },
            "R" => new() { ZoomIn = true },
            "Select" or "B" => new() { Close = true },
            "A" => new() { World = true },
            "X" => new() { Legend = true },
            "Y" => new() { ToggleLook = true },
            _ => default,
        };
        if (key.IsTouch)
        {
            map.Touch(key.X, key.Y, 0);
            map.Touch(key.X, key.Y, 2);
        }
        for (int i = 0; i < RecompMenus.FramesPerInput && map.IsOpen; i++)
            map.Tick(i == 0 ? press : new PrimeMap.Input { MoveX = press.MoveX, MoveY = press.MoveY, ZoomIn = press.ZoomIn, ZoomOut = press.ZoomOut });
        map.Build(ViewWidth, ViewHeight);
    }

    /// <summary>A page of the ship's logbook: its category's share scanned, and its scans by name (??? for one not
    /// scanned yet), from the story save.</summary>
    private static string Logbook(LogCategory page, bool allScans)
    {
        MphRead.StorySave story = MphRead.GameState.StorySave;
        try
        {
            return $"logbook {page} {ShipLogbook.Percent(story, page)}%: "
                + string.Join(", ", ShipLogbook.Entries(story, page, allScans).Select(e => e.Scanned ? e.Name : "???"));
        }
        catch (IOException e)
        {
            return $"logbook: {e.Message}";
        }
    }

    /// <summary>
    /// A frame's input from the window's line through the input parts: the line sets the pad (a button by its name,
    /// a movement key as the left stick), the sticks take their dead zones and curves, the slow move key (the left
    /// stick's click, held or toggled as the settings say) slows the movement, the held ring picks a weapon, a touch
    /// dragged on from the last frame's aims like the stylus, scaled as zoomed when the zoom is held. A line
    /// `mouse DX DY` (counts right and up) turns the aim by the mouse sensitivity; a line `gyro YAW PITCH ROLL [MS]`
    /// (degrees the device turned right, tilted up and rolled right, stamped by its own clock in milliseconds) is
    /// paced on this frame's clock and turns the aim by the gyro settings when gyro aim is on.
    /// </summary>
    private static CampaignInput CampaignInputOf(WindowInput key, WindowInput? lastTouch, RawInput raw, WeaponRingInput ring,
        StylusAim stylus, RecompSettings settings, (PacedSum Paced, SensorClock Clock, GyroAimOptions Options) gyro,
        ref HoldToggle slowMove, long frame)
    {
        raw.Clear();
        // the inputs held together, joined by '+': a direction of the left stick, an axis by name and value, a button
        foreach (string held in key.Key.Split('+', StringSplitOptions.TrimEntries))
        {
            (RawAxis axis, float value)? stick = held switch
            {
                "Up" => (RawAxis.LeftY, 1f),
                "Down" => (RawAxis.LeftY, -1f),
                "Left" => (RawAxis.LeftX, -1f),
                "Right" => (RawAxis.LeftX, 1f),
                _ => null,
            };
            string[] named = held.Split(' ');
            if (named is [_, _] && Enum.TryParse(named[0], ignoreCase: true, out RawAxis axis) && Enum.IsDefined(axis)
                && float.TryParse(named[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                stick = (axis, value);
            if (stick is { } set)
                raw.Set(set.axis, set.value);
            else if (Enum.TryParse(held, ignoreCase: true, out RawButton button))
                raw.Set(button, true);
        }
        var input = new CampaignInput { Move = new(StickShape.Left(raw.Axis(RawAxis.LeftX)), StickShape.Left(raw.Axis(RawAxis.LeftY))) };
        if (slowMove.Next(raw.Down(RawButton.LeftStick), settings.SlowMoveToggle) && settings.SlowMovePercent > 0)
            input.Move *= settings.SlowMovePercent / 100f;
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
        string[] words = key.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float[] motion = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f).ToArray();
        if (words is ["mouse", _, _])
            input.AimDelta += new System.Numerics.Vector2(motion[0], motion[1])
                * ZoomAim.MouseScaleNow(MouseScale.UnitsPerCount(settings.MouseSens), zoomed);
        long now = (frame + 1) * 1_000_000_000L / 60;
        if (words is ["gyro", _, _, _, ..])
        {
            float turn = gyro.Options.TurnAxis switch { GyroTurnAxis.Roll => motion[2], GyroTurnAxis.YawRoll => motion[0] + motion[2], _ => motion[0] };
            gyro.Paced.Add(new(turn, motion[1]), motion.Length > 3 ? gyro.Clock.ToLocal((long)(motion[3] * 1_000_000), now) : now);
        }
        System.Numerics.Vector2 turned = gyro.Paced.TakePaced(now, 0);
        if (settings.Gyro == "on" || settings.Gyro == "zoom" && zoomed)
            input.AimDelta += new System.Numerics.Vector2(turned.X * gyro.Options.Sensitivity * (gyro.Options.InvertYaw ? -1 : 1),
                turned.Y * (gyro.Options.PitchSensitivity ?? gyro.Options.Sensitivity) * (gyro.Options.InvertPitch ? -1 : 1))
                * ZoomAim.GyroScale(zoomed) * (PlayerEntity.Main is { } aiming ? GyroMph.ZoomScale(aiming) : 1f);
        StickCurve.Apply(ref input);
        return input;
    }

    /// <summary>The gyro settings as the gyro aim takes them: speeds in percent, the inverts and the turn axis.</summary>
    private static GyroAimOptions GyroOptions(RecompSettings settings) => new()
    {
        Sensitivity = settings.GyroSensitivity / 100f,
        PitchSensitivity = settings.GyroPitchSensitivity / 100f,
        InvertPitch = settings.GyroInvertPitch,
        InvertYaw = settings.GyroInvertYaw,
        TurnAxis = settings.GyroAxis switch { "player" => GyroTurnAxis.Player, "roll" => GyroTurnAxis.Roll, "yaw+roll" => GyroTurnAxis.YawRoll, _ => GyroTurnAxis.Yaw },
    };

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
