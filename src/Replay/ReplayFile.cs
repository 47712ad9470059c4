/*
 * Reads and writes a recorded match as one binary file: eight magic bytes, a two-byte format
 * number, a CRC-32 and the uncompressed length, then the deflated record body. Write lays the body
 * out through a BinaryWriter in a fixed order, and ReadBody walks the same order. Each field is
 * read only from the format number that first carried it, so older files still load, with the
 * rules they lack filled in as false or null. SavedFormat picks the number that goes in the header
 * from the match's settings, and that number also decides which optional input and net payload
 * bytes are written. The settings block helpers also back CopySettings, and Crc32 is public so the
 * arena fingerprint can use it too.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Replay
{
    // a finished match, recorded by its fixed steps. what is stored is only what the steps don't carry:
    // who played, on what arena, which rules, who won
    public sealed class ReplayFile
    {
        /// <summary>
        /// The newest body layout this build reads, and the one it writes unless SavedFormat lowers
        /// it. Read refuses any header format above it. Each "format &gt;= N" test in ReadBody
        /// names the number at which a field first appeared.
        /// </summary>
        public const int FormatVersion = 98;
        /// <summary>
        /// The default for a new recording. A loaded file's own value comes back in SimVersion
        /// instead. Its value, 22, is also the format threshold at which ReadBody starts reading
        /// Abilities.
        /// </summary>
        public const int CurrentSimVersion = 22;
        /// <summary>A keyframe every this many steps.</summary>
        public const int KeyframeInterval = ReplayPrep.Every;
        /// <summary>
        /// The eight bytes at the very start of the file, trailing zero included. Read checks them
        /// before anything else.
        /// </summary>
        private static ReadOnlySpan<byte> Magic => "MPHRPLY\0"u8;

        public int SimVersion { get; set; } = CurrentSimVersion;
        public string Build { get; set; } = "";
        /// <summary>
        /// Filled by DescribePlatform when a recording object is created. ReadBody overwrites it,
        /// so a loaded file keeps the recording machine's description rather than the reader's.
        /// </summary>
        public string Platform { get; set; } = DescribePlatform();
        public MatchSettings Settings { get; set; } = new();
        public string Data { get; set; } = "";
        /// <summary>
        /// Ordinal and sorted, so Write emits the options in the same key order every time. Equal
        /// option sets therefore give equal body bytes and an equal CRC.
        /// </summary>
        public SortedDictionary<string, string> Options { get; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// One entry per fixed step: the input applied and a checksum. Only a full Read fills it;
        /// ReadHeader leaves it empty.
        /// </summary>
        public List<ReplayStep> Steps { get; } = new();
        public List<ReplayPlace> Places { get; } = new();
        public List<ReplaySeatIdentity> Identities { get; } = new();
        public List<ReplayMark> Marks { get; } = new();
        /// <summary>
        /// False only for files older than format 18, which carried no marks. This lets an empty
        /// Marks list be told apart from a recording that simply had none.
        /// </summary>
        public bool HasMarks { get; set; } = true;
        public string Net { get; set; } = "";
        /// <summary>
        /// -1 means the net carried no own seat; ViewerSeat then falls back to Settings.LocalSeat.
        /// </summary>
        public int OwnSeat { get; set; } = -1;
        /// <summary>
        /// Write stores each event's step as the difference from the previous event's step, and
        /// ReadBody adds the differences back up.
        /// </summary>
        public List<ReplayNetEvent> NetEvents { get; } = new();
        public List<ReplayShotCheck> ShotChecks { get; } = new();
        public List<ReplayMod> Mods { get; } = new();
        public List<ReplayAttachment> Attachments { get; } = new();
        /// <summary>
        /// ReadBody enforces these bounds on the attachment block: at most 8 entries, each up to 8
        /// MiB (8,388,608 bytes). A larger count or length reads as damage.
        /// </summary>
        public const int MaxAttachments = 8;
        public const int MaxAttachmentBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Marks the start of the optional attachment block. Write emits it only when at least one
        /// attachment exists.
        /// </summary>
        private static readonly byte[] AttachmentTag = "ATT1"u8.ToArray();
        /// <summary>
        /// The 256-entry CRC table. It is built on the first Crc32 call and reused after that.
        /// </summary>
        private static uint[]? _crcTable;

        /// <summary>
        /// Set only while reading: true when the format is below 14 and some player names an
        /// explicit character.
        /// </summary>
        public bool OldTrooper { get; private set; }
        /// <summary>
        /// Set only while reading: true when the format is below 16, Echoes moves are not
        /// explicitly off, and the arena is the M04_Pipeline room.
        /// </summary>
        public bool OldEchoesWater { get; private set; }
        /// <summary>
        /// Set only while reading: true for every file older than format 42.
        /// </summary>
        public bool OldTurretHash { get; private set; }

        // the two rng state words at the start of the run
        public uint Rng1 { get; set; }
        public uint Rng2 { get; set; }
        public float AiAspect { get; set; }
        public bool Complete { get; set; }
        public ulong ModSeed { get; set; }
        /// <summary>
        /// Set while reading when any net event's payload lacks the shape this reader expects for
        /// its kind. The events are still kept.
        /// </summary>
        public bool OldNetInput { get; private set; }

        // the seat the recording person watched from: their own seat when the net carried one, else the local seat
        public int ViewerSeat => OwnSeat < 0 ? Settings.LocalSeat : OwnSeat;

        /// <summary>
        /// An identity whose friend code the device recognises as its own decides the answer
        /// outright, even for a seat other than the viewer's. Without one, only ViewerSeat counts,
        /// and it is refused when the match was a served host that carried no own seat. Example:
        /// ServedHost true, OwnSeat -1, LocalSeat 0 gives false for seat 0; with OwnSeat 2, seat 2
        /// gives true.
        /// </summary>
        public bool IsOwnSeat(int seat)
        {
            // The first matching identity wins; later ones are never looked at.
            foreach (ReplaySeatIdentity identity in Identities)
            {
                if (identity.FriendCode != null && StreamerPrivacy.IsOwnCode(identity.FriendCode))
                {
                    return identity.Seat == seat;
                }
            }
            if (seat == ViewerSeat)
            {
                return !Settings.ServedHost || OwnSeat >= 0;
            }
            return false;
        }

        /// <summary>
        /// Describes the running machine as OS description, process architecture and .NET runtime,
        /// separated by spaces.
        /// </summary>
        public static string DescribePlatform()
        {
            string os = RuntimeInformation.OSDescription.Trim();
            string dotnet = RuntimeInformation.FrameworkDescription;
            return $"{os} {RuntimeInformation.ProcessArchitecture} {dotnet}";
        }

        /// <summary>
        /// The whole body is serialised into memory first, because the header needs its CRC and
        /// length before the compressed bytes follow. ReadBody walks fields in this same order, so
        /// a field added here must be added there at the same position, behind a new format
        /// threshold.
        /// </summary>
        public void Write(Stream stream)
        {
            // deflate the record; the uncompressed size goes in the header
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                w.Write(SimVersion);
                w.Write(Build);
                w.Write(Platform);
                // The core settings block: mode, arena, local seat, client flag, optional goals
                // and rules, then each player's fixed fields.
                WriteSettings(w, Settings);
                w.Write(Rng1);
                w.Write(Rng2);
                w.Write(AiAspect);
                w.Write(Data);
                w.Write(Options.Count);
                foreach (var (key, value) in Options)
                {
                    w.Write(key);
                    w.Write(value);
                }
                w.Write(Complete);
                // Places are written as a count, then one seat, place and points triple per seat.
                w.Write(Places.Count); foreach (var p in Places) { w.Write(p.Seat); w.Write(p.Place); w.Write(p.Points); }
                // Each optional bool is a presence byte followed by the value, so null, false and
                // true all survive the round trip.
                WriteOpt(w, Settings.Crates);
                WriteOpt(w, Settings.Breakables);
                // The player count is written again here, and ReadCharacters drops any names
                // beyond the settings block's players.
                WriteCharacters(w, Settings);
                WriteOpt(w, Settings.EchoesMoves);
                w.Write(Identities.Count);
                foreach (var i in Identities)
                {
                    // The friend code and the licence text each get a presence flag. The tag is
                    // always written, but ReadBody only reads it from format 19.
                    w.Write(i.Seat); w.Write(i.FriendCode != null);
                    if (i.FriendCode != null)
                    {
                        w.Write(i.FriendCode);
                    }
                    w.Write(i.Name); w.Write(i.LicenseJson != null);
                    if (i.LicenseJson != null)
                    {
                        w.Write(i.LicenseJson);
                    }
                    w.Write(i.Tag);
                }
                w.Write(Marks.Count);
                // Each mark is written as its step, a seat byte and a death flag.
                foreach (var mk in Marks) { w.Write(mk.Step); w.Write(mk.Seat); w.Write(mk.Death); }
                w.Write(Net);
                w.Write(OwnSeat);
                w.Write(NetEvents.Count);
                int netAt = 0;   // delta-coded step
                // The payload rule keys on the same number that goes in the header. The reader
                // therefore tests the same thresholds and expects exactly these bytes.
                int netFormat = SavedFormat(Settings);
                foreach (ReplayNetEvent e in NetEvents)
                {
                    // Example: events at steps 10, 12 and 40 are written as 10, 2 and 28, each as
                    // a 7-bit encoded int.
                    w.Write7BitEncodedInt(e.Step - netAt); netAt = e.Step;
                    w.Write(e.Seat);
                    w.Write((byte)e.Kind);
                    // Input, Hit and Position always carry a payload here, because the saved
                    // format is never below 75. Pickup, Shot and AimCam carry one only once the
                    // saved format reaches the number at which ReadBody reads their bytes.
                    if (e.Kind is ReplayNetKind.Input or ReplayNetKind.Hit or ReplayNetKind.Position
                        || (e.Kind == ReplayNetKind.Pickup && netFormat >= 93)
                        || (e.Kind == ReplayNetKind.Shot && netFormat >= 95)
                        || (e.Kind == ReplayNetKind.AimCam && netFormat >= 96))
                    {
                        // A null payload is written as zero bytes. The length goes in a single
                        // byte ahead of the data.
                        byte[] bytes = e.Input ?? [];
                        w.Write((byte)bytes.Length);
                        w.Write(bytes);
                    }
                }
                // Skins are written as a count, then one string per player, empty for none.
                // ReadBody turns an empty string back into null.
                w.Write(Settings.Players.Count);
                foreach (MatchPlayer p in Settings.Players)
                {
                    w.Write(p.Skin ?? "");
                }
                WriteOpt(w, Settings.Abilities);
                WriteOpt(w, Settings.PirateBlaster);
                // An unset hyper ball rule is stored already resolved: on for non-public builds,
                // off for public ones. The file holds a plain bool, so reading never resolves it
                // again.
                w.Write(Settings.HyperBall ?? !RecompSettings.PublicBuild);
                // Stores what Characters.HyperBeamOn decides for these settings, not the raw
                // setting.
                w.Write(Characters.HyperBeamOn(Settings));
                // Each unset bot rule is stored as on. ReadBody reads these as plain bools, so an
                // unset rule replays as on, while files older than a rule's threshold read it as
                // off.
                w.Write(Settings.BotStuckFix ?? true);
                w.Write(Settings.BotSwitchOrder ?? true);
                w.Write(Settings.BotNodeFlat ?? true);
                w.Write(Settings.BotStuckSight ?? true);
                w.Write(Settings.BotBreakWalls ?? true);
                w.Write(Settings.BotStuckVertical ?? true);
                w.Write(Settings.BotEdgeJump ?? true);
                w.Write(Settings.BotEdgePadJump ?? true);
                w.Write(Settings.BotReleaseControls ?? true);
                w.Write(Settings.BotLiftGuard ?? true);
                w.Write(Settings.BotUpLifts ?? true);
                w.Write(Settings.BotArriveTick ?? true);
                w.Write(Settings.BotEdgeHold ?? true);
                // Colour picks have no count of their own: one signed byte per player, clamped to
                // -1..7. They are read back using the settings block's player count.
                foreach (MatchPlayer p in Settings.Players)
                {
                    w.Write((sbyte)Math.Clamp(p.ColourPick, -1, 7));
                }
                // The mod seed goes first. Each mod follows as id, version, hash, a count of
                // settings pairs, the pairs, and its data string.
                w.Write(ModSeed);
                w.Write(Mods.Count);
                foreach (ReplayMod m in Mods)
                {
                    w.Write(m.Id);
                    w.Write(m.Version);
                    w.Write(m.Sha);
                    w.Write(m.Settings.Count);
                    foreach (var (k, v) in m.Settings)
                    {
                        w.Write(k);
                        w.Write(v);
                    }
                    w.Write(m.Data);
                }
                w.Write(Steps.Count);
                // The same value as netFormat. It decides which optional input fields each step
                // carries.
                int format = SavedFormat(Settings);
                foreach (ReplayStep step in Steps)
                {
                    WriteInput(w, in step.Input, format);
                    w.Write(step.Checksum);
                }
                // Each shot check is written as step, seat, kind byte, origin and aim offsets,
                // victim as a signed byte, and its offset. ReadBody reads the block from format
                // 47.
                w.Write(ShotChecks.Count);
                foreach (ReplayShotCheck sc in ShotChecks)
                {
                    w.Write(sc.Step);
                    w.Write(sc.Seat);
                    w.Write((byte)sc.Kind);
                    w.Write(sc.OriginOff);
                    w.Write(sc.AimOff);
                    w.Write(sc.Victim);
                    w.Write(sc.VictimOff);
                }
                // the optional attachments, after every count-led block; the CRC covers them too
                if (Attachments.Count > 0)
                {
                    w.Write(AttachmentTag);
                    w.Write(Attachments.Count);
                    foreach (ReplayAttachment a in Attachments)
                    {
                        w.Write(a.Name);
                        w.Write(a.Bytes.Length);
                        w.Write(a.Bytes);
                    }
                }
            }
            // From here the layout is: magic, format as two bytes, CRC of the uncompressed body,
            // its length, then the deflated body.
            byte[] body = ms.ToArray();
            using var header = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            header.Write(Magic);
            // The header holds the saved format rather than FormatVersion, so a file written with
            // newer rules off reads back under the older rules.
            header.Write((ushort)SavedFormat(Settings));
            header.Write(Crc32(body));
            header.Write(body.Length);
            header.Flush();   // the deflate stream writes to `stream` directly, bypassing this writer's buffer
            using var deflate = new DeflateStream(stream, CompressionLevel.Optimal, leaveOpen: true);
            deflate.Write(body);
        }

        /// <summary>
        /// A full read: the whole body is inflated and CRC-checked before parsing begins.
        /// </summary>
        public static ReplayFile Read(Stream stream)
            => Read(stream, headerOnly: false, out _);
        /// <summary>
        /// Parses the record only up to the step count, which comes back in steps. The returned
        /// file has no steps, shot checks or attachments, and no CRC check is made.
        /// </summary>
        public static ReplayFile ReadHeader(Stream stream, out int steps)
            => Read(stream, headerOnly: true, out steps);

        // NOTE: the steps are not read, so any caller that goes on to use `.Steps` must Load instead
        public static ReplayFile LoadHeader(string path, out int steps)
        {
            using FileStream stream = File.OpenRead(path);
            return ReadHeader(stream, out steps);
        }

        // the four-byte CRC sits after the magic and version; the body that follows is inflated whole and
        // must match it exactly before any of it is trusted
        private static ReplayFile Read(Stream stream, bool headerOnly, out int stepCount)
        {
            using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            if (!r.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            {
                throw new InvalidDataException("not a replay file");
            }
            // Format 0 and anything newer than this build are refused. Every number in between is
            // parsed with its own layout.
            int format = r.ReadUInt16();
            if (format < 1 || format > FormatVersion)
            {
                throw new InvalidDataException(
                    $"replay format {format} (this build reads up to {FormatVersion})");
            }
            uint crc = r.ReadUInt32();
            int length = r.ReadInt32();
            // The stated length is capped at 268,435,456 bytes (256 MiB) before any body is
            // inflated.
            if (length < 0 || length > 268_435_456)
            {
                throw new InvalidDataException("damaged replay file (length)");
            }
            // This path parses straight from the deflate stream without inflating the rest or
            // checking the CRC. A body damaged later on can therefore pass here and still fail a
            // full Read.
            if (headerOnly)
            {
                using var deflate = new DeflateStream(stream, CompressionMode.Decompress, leaveOpen: true);
                using var reader = new BinaryReader(deflate, Encoding.UTF8);
                try
                {
                    return ReadBody(reader, format, headerOnly: true, out stepCount);
                }
                catch (Exception error) when (error is EndOfStreamException
                    or ArgumentException or OverflowException or FormatException or IndexOutOfRangeException)
                {
                    // Reading past the end, a bad string length or an out-of-range value all
                    // surface as this one damage error.
                    throw new InvalidDataException("damaged replay file (cut short)");
                }
            }
            // decompress the whole body first, then check it before parsing
            byte[] whole;
            using (var deflate = new DeflateStream(stream, CompressionMode.Decompress, leaveOpen: true))
            using (var ms = new MemoryStream())
            {
                // The loop inflates until exactly length bytes are held, asking for no more than
                // what is still missing. Anything after length is never inflated.
                byte[] buf = new byte[65536];
                while (ms.Length < length)
                {
                    int n = deflate.Read(buf, 0, (int)Math.Min(buf.Length, length - ms.Length));
                    // Deflate running dry before length is reached means the file was cut short.
                    if (n <= 0)
                    {
                        throw new InvalidDataException("damaged replay file (cut short)");
                    }
                    ms.Write(buf, 0, n);
                }
                whole = ms.ToArray();
            }
            // The CRC of the inflated body is compared with the header's value. Any single damaged
            // byte in the body fails here.
            if (Crc32(whole) != crc)
            {
                throw new InvalidDataException("damaged replay file (checksum)");
            }
            // Parsing from memory makes the stream seekable. ReadBody's step-count and attachment
            // checks need that.
            using var body = new BinaryReader(new MemoryStream(whole), Encoding.UTF8);
            try
            {
                return ReadBody(body, format, headerOnly: false, out stepCount);
            }
            catch (Exception error) when (error is EndOfStreamException
                or ArgumentException or OverflowException or FormatException or IndexOutOfRangeException)
            {
                throw new InvalidDataException("damaged replay file (contents)");
            }
        }

        // the record's parsing, shared by the full read and the headers-only read
        private static ReplayFile ReadBody(BinaryReader r, int format, bool headerOnly, out int steps)
        {
            // Same order as Write: sim version, build, platform, settings block, the two rng words
            // and the aspect.
            var file = new ReplayFile
            {
                SimVersion = r.ReadInt32(),
                Build = r.ReadString(),
                Platform = r.ReadString(),
                Settings = ReadSettings(r),
                Rng1 = r.ReadUInt32(),
                Rng2 = r.ReadUInt32(),
                AiAspect = r.ReadSingle(),
            };
            // Data was not stored before format 2, so it stays empty for those files.
            if (format >= 2)
            {
                file.Data = r.ReadString();
            }
            int options = r.ReadInt32();
            for (int i = 0; i < options; i++)
            {
                string key = r.ReadString();
                file.Options[key] = r.ReadString();
            }
            file.Complete = r.ReadBoolean();
            if (format >= 3)
            {
                // Places exist from format 3 and are read as seat, place and points triples.
                int holders = r.ReadInt32();
                for (int i = 0; i < holders; i++)
                {
                    file.Places.Add(new ReplayPlace(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
                }
            }
            // Rules that the file's format predates read as false, so an old file replays with
            // them off.
            file.Settings.Crates = format >= 4 ? ReadOptBool(r) : false;
            file.Settings.Breakables = format >= 5 ? ReadOptBool(r) : false;
            if (format >= 6)
            {
                ReadCharacters(r, file.Settings);
                // The check can only be true for formats 6 to 13, because characters are read only
                // from 6.
                file.OldTrooper = format < 14
                    && file.Settings.Players.Any(p => p.Character != null);
            }
            file.Settings.EchoesMoves = format >= 13 ? ReadOptBool(r) : false;
            // the rules below are not stored: an old file reads them as off, a newer one as unset
            file.Settings.EchoesLedgeJump = format >= 20 ? null : false;
            file.Settings.EchoesAmmo = format >= 24 ? null : false;
            file.Settings.EchoesPadNoFall = format >= 24 ? null : false;
            file.Settings.WallClingJumpRule = format >= 25 ? null : false;
            file.Settings.DronePadArc = format >= 25 ? null : false;
            file.Settings.HoverWalk = format >= 25 ? null : false;
            file.Settings.PirateBlasterKey = format >= 27 ? null : false;
            file.Settings.EchoesBotMoves = format >= 28 ? null : false;
            file.Settings.PlacedPickups = format >= 29 ? null : false;
            file.Settings.BotTickPace = format >= 30 ? null : false;
            file.Settings.TeamHitsIgnored = format >= 31 ? null : false;
            // Hyper ball is set from the format first. From format 45 on, the stored bool replaces
            // this value.
            file.Settings.HyperBall = format >= 32;
            file.Settings.Paralyzer = format >= 33 ? null : false;
            file.Settings.HyperBallCorruption = format >= 34 ? null : false;
            file.Settings.DroneBodyHeadshots = format >= 35 ? null : false;
            file.Settings.CrateBlaster = format >= 36 ? null : false;
            file.Settings.EchoesTurret = format >= 37 ? null : false;
            file.Settings.ContinuousHeadshots = format >= 38 ? null : false;
            file.Settings.VanillaZoom = format >= 39 ? null : false;
            file.Settings.ShockCoilGrace = format >= 40 ? null : false;
            file.Settings.VanillaHoming = format >= 76 ? null : false;
            file.Settings.BotLedgeLand = format >= 78 ? null : false;
            file.Settings.BotEdgeGuard = format >= 79 ? null : false;
            file.Settings.BotCrateNeed = format >= 79 ? null : false;
            file.Settings.BotItemWalled = format >= 80 ? null : false;
            file.Settings.BotOutOfReach = format >= 81 ? null : false;
            file.Settings.BotUnderGiveUp = format >= 82 ? null : false;
            file.Settings.BotGrateItems = format >= 83 ? null : false;
            file.Settings.BotItemNoGain = format >= 84 ? null : false;
            file.Settings.BotNodeOccupied = format >= 85 ? null : false;
            file.Settings.TurretLeaverFootprint = format >= 86 ? null : false;
            file.Settings.BlasterBuff = format >= 87 ? null : false;
            file.Settings.TurretSeatSafe = format >= 90 ? null : false;
            file.Settings.TurretBotNav = format >= 91 ? null : false;
            file.Settings.PickupEquipRaise = format >= 92 ? null : false;
            file.Settings.PickupOneTaker = format >= 94 ? null : false;
            file.Settings.ZeroSuitCrawl = format >= 97 ? null : false;
            // True only for files under the current format. SavedFormat drops to 97 whenever this
            // rule was off, so a file saved with it off reads it back as false.
            file.Settings.CrateHealthPending = format >= FormatVersion;
            file.Settings.EchoesTurretBots = format >= 41 ? null : false;
            file.Settings.RecolorPerSkin = format >= 43 ? null : false;
            file.Settings.NoBallJump = format >= 44 ? null : false;
            file.Settings.DroneLaserNoPush = format >= 47 ? null : false;
            file.Settings.DroneSwitchRule = format >= 48 ? null : false;
            file.Settings.DroneWaitsOnFoot = format >= 49 ? null : false;
            file.Settings.HitClaims = format >= 50 ? null : false;
            file.Settings.WallClingOnce = format >= 51 ? null : false;
            file.Settings.LighterBlaster = format >= 51 ? null : false;
            file.Settings.DroneBodySplash = format >= 52 ? null : false;
            file.Settings.BodySplashOnce = format >= 53 ? null : false;
            file.Settings.ClaimOneHit = format >= 53 ? null : false;
            file.Settings.ClientPosition = format >= 54 ? null : false;
            file.Settings.WallClingHold = format >= 56 ? null : false;
            file.Settings.BlasterBoltCost = format >= 56 ? null : false;
            file.Settings.LighterBlaster2 = format >= 56 ? null : false;
            file.Settings.BotDropOff = format >= 57 ? null : false;
            // True only for formats 57 and 58. Every other format reads it as false, never as
            // unset.
            file.Settings.BotSteadyAim = format is >= 57 and <= 58;
            file.Settings.BotSwitchFirst = format >= 57 ? null : false;
            file.Settings.BotFireSight = format >= 57 ? null : false;
            file.Settings.BotRoamLook = format >= 57 ? null : false;
            file.Settings.BotWallCling = format >= 58 ? null : false;
            file.Settings.BotCrates = format >= 58 ? null : false;
            file.Settings.BotVanillaParity = format >= 61 ? null : false;
            file.Settings.LagCompFix = format >= 46 ? null : false;
            file.OldTurretHash = format < 42;
            file.OldEchoesWater = format < 16 && file.Settings.EchoesMoves != false
                && file.Settings.Arena == EchoesArena.Find("M04_Pipeline")?.Room;
            // Identities exist from format 17. Each has an optional friend code, a name, optional
            // licence text, and a tag from format 19 (0 before that).
            if (format >= 17)
            {
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int seat = r.ReadInt32();
                    string? code = r.ReadBoolean() ? r.ReadString() : null;
                    string jname = r.ReadString();
                    string? license = r.ReadBoolean() ? r.ReadString() : null;
                    int tag = format >= 19 ? r.ReadInt32() : 0;
                    file.Identities.Add(new ReplaySeatIdentity(seat, code, jname, license, tag));
                }
            }
            file.HasMarks = format >= 18;
            if (format >= 18)
            {
                int marks = r.ReadInt32();
                for (int i = 0; i < marks; i++)
                {
                    file.Marks.Add(new ReplayMark(r.ReadInt32(), r.ReadByte(), r.ReadBoolean()));
                }
            }
            // The net block exists from format 19: net string, own seat, then the count of
            // step-delta events.
            if (format >= 19)
            {
                file.Net = r.ReadString();
                file.OwnSeat = r.ReadInt32();
                int events = r.ReadInt32();
                int netAt = 0;
                for (int i = 0; i < events; i++)
                {
                    netAt += r.Read7BitEncodedInt();   // deltas, accumulated
                    byte seat = r.ReadByte();
                    var kind = (ReplayNetKind)r.ReadByte();
                    // Whether a kind carries a payload depends on the format. Input always does;
                    // Hit, Position, Pickup, Shot and AimCam do from the formats that introduced
                    // their bytes. Every other case reads null.
                    byte[]? bytes = kind == ReplayNetKind.Input
                        || (kind == ReplayNetKind.Hit && format >= 50)
                        || (kind == ReplayNetKind.Position && format >= 54)
                        || (kind == ReplayNetKind.Pickup && format >= 93)
                        || (kind == ReplayNetKind.Shot && format >= 95)
                        || (kind == ReplayNetKind.AimCam && format >= 96)
                        ? r.ReadBytes(r.ReadByte()) : null;
                    // Older 15-byte payloads are converted to the current layout before the shape
                    // checks below run.
                    if (format < 26 && bytes is { Length: 15 })
                    {
                        bytes = NetInput.UpgradeOldRecord(bytes);
                    }
                    // Each kind is held to its expected shape: Hit 18 bytes, Pickup 13, AimCam 2,
                    // and Position and Shot by the host's own record checks. Any other event
                    // counts as odd when it has a payload that is not 18 bytes, or when its kind
                    // byte is above 2. A single mismatch sets OldNetInput for the whole file.
                    if (kind == ReplayNetKind.Hit && format >= 50)
                    {
                        if (bytes.Length != 18)
                        {
                            file.OldNetInput = true;
                        }
                    }
                    else if (kind == ReplayNetKind.Position && format >= 54)
                    {
                        if (!CampaignHost.IsPositionRecord(bytes))
                        {
                            file.OldNetInput = true;
                        }
                    }
                    else if (kind == ReplayNetKind.Pickup && format >= 93)
                    {
                        if (bytes.Length != 13)
                        {
                            file.OldNetInput = true;
                        }
                    }
                    else if (kind == ReplayNetKind.Shot && format >= 95)
                    {
                        if (!CampaignHost.IsShotRecord(bytes))
                        {
                            file.OldNetInput = true;
                        }
                    }
                    else if (kind == ReplayNetKind.AimCam && format >= 96)
                    {
                        if (bytes.Length != 2)
                        {
                            file.OldNetInput = true;
                        }
                    }
                    else if (bytes != null && bytes.Length != 18 || (byte)kind > 2)
                    {
                        file.OldNetInput = true;
                    }
                    file.NetEvents.Add(new ReplayNetEvent(netAt, seat, kind, bytes));
                }
            }
            if (format >= 21)
            {
                // Skins beyond the player count are read and dropped, and an empty string becomes
                // null.
                int skins = r.ReadInt32();
                for (int i = 0; i < skins; i++)
                {
                    string skin = r.ReadString();
                    if (i < file.Settings.Players.Count)
                    {
                        file.Settings.Players[i].Skin = skin.Length == 0 ? null : skin;
                    }
                }
            }
            // Read from format 22. Older files leave Abilities unset rather than off.
            file.Settings.Abilities = format >= CurrentSimVersion ? ReadOptBool(r) : null;
            file.Settings.PirateBlaster = format >= 23 ? ReadOptBool(r) : false;
            // From format 45, the stored, already-resolved bool overrides the format-based value
            // set above.
            if (format >= 45)
            {
                file.Settings.HyperBall = r.ReadBoolean();
            }
            file.Settings.HyperBeam = format >= 60 ? r.ReadBoolean() : false;
            // Each bot rule reads its stored bool from the format that added it and is off for
            // older files. BotUpLifts and BotArriveTick share format 72.
            file.Settings.BotStuckFix = format >= 62 ? r.ReadBoolean() : false;
            file.Settings.BotSwitchOrder = format >= 63 ? r.ReadBoolean() : false;
            file.Settings.BotNodeFlat = format >= 64 ? r.ReadBoolean() : false;
            file.Settings.BotStuckSight = format >= 65 ? r.ReadBoolean() : false;
            file.Settings.BotBreakWalls = format >= 66 ? r.ReadBoolean() : false;
            file.Settings.BotStuckVertical = format >= 67 ? r.ReadBoolean() : false;
            file.Settings.BotEdgeJump = format >= 68 ? r.ReadBoolean() : false;
            file.Settings.BotEdgePadJump = format >= 69 ? r.ReadBoolean() : false;
            file.Settings.BotReleaseControls = format >= 70 ? r.ReadBoolean() : false;
            file.Settings.BotLiftGuard = format >= 71 ? r.ReadBoolean() : false;
            file.Settings.BotUpLifts = format >= 72 ? r.ReadBoolean() : false;
            file.Settings.BotArriveTick = format >= 72 ? r.ReadBoolean() : false;
            file.Settings.BotEdgeHold = format >= 73 ? r.ReadBoolean() : false;
            if (format >= 74)
            {
                foreach (MatchPlayer p in file.Settings.Players)
                {
                    // Stored picks outside 0..7 come back as -1, the same range Write clamps to.
                    int pick = r.ReadSByte();
                    p.ColourPick = pick is >= 0 and < 8 ? pick : -1;
                }
            }
            if (format >= 75)
            {
                file.ModSeed = r.ReadUInt64();
                int mods = r.ReadInt32();
                // Mod and settings-pair counts are bounded before their loops run, so a damaged
                // count fails at once.
                if (mods < 0 || mods > 1000)
                {
                    throw new InvalidDataException("damaged replay file (mods)");
                }
                for (int i = 0; i < mods; i++)
                {
                    var mod = new ReplayMod { Id = r.ReadString(), Version = r.ReadString(), Sha = r.ReadString() };
                    int pairs = r.ReadInt32();
                    if (pairs < 0 || pairs > 10000)
                    {
                        throw new InvalidDataException("damaged replay file (mod settings)");
                    }
                    for (int p = 0; p < pairs; p++)
                    {
                        mod.Settings[r.ReadString()] = r.ReadString();
                    }
                    mod.Data = r.ReadString();
                    file.Mods.Add(mod);
                }
            }

            steps = r.ReadInt32();
            // a step's smallest possible encoding is one four-byte checksum: a count that cannot fit in
            // what remains of the file is damage
            if (steps < 0 || (r.BaseStream.CanSeek && steps > (r.BaseStream.Length - r.BaseStream.Position) / 4))
            {
                throw new InvalidDataException("damaged replay file (steps)");
            }
            // On the header path the stream is the deflate stream, which cannot seek. The count
            // above was therefore only checked for being non-negative before it is returned.
            if (headerOnly)
            {
                return file;
            }
            // The capacity comes from the checked count, so the list is sized once.
            file.Steps.Capacity = steps;
            for (int i = 0; i < steps; i++)
            {
                // Each step is its input fields, in the layout the file's format selects, followed
                // by its checksum.
                var step = new ReplayStep { Input = ReadInput(r, format) };
                step.Checksum = r.ReadUInt32();
                file.Steps.Add(step);
            }
            if (format >= 47)
            {
                // Shot checks exist from format 47 and are read field for field as Write stores
                // them.
                int shotCount = r.ReadInt32();
                for (int i = 0; i < shotCount; i++)
                {
                    file.ShotChecks.Add(new ReplayShotCheck(
                        r.ReadInt32(), r.ReadByte(), (ReplayShotKind)r.ReadByte(),
                        r.ReadSingle(), r.ReadSingle(), r.ReadSByte(), r.ReadSingle()));
                }
            }
            // the optional attachments: a file without the tag reads as having none
            if (r.BaseStream.CanSeek && r.BaseStream.Length - r.BaseStream.Position >= AttachmentTag.Length + 4
                && r.ReadBytes(AttachmentTag.Length).AsSpan().SequenceEqual(AttachmentTag))
            {
                int count = r.ReadInt32();
                if (count < 0 || count > MaxAttachments)
                {
                    throw new InvalidDataException("damaged replay file (attachments)");
                }
                for (int i = 0; i < count; i++)
                {
                    string name = r.ReadString();
                    int length = r.ReadInt32();
                    // An attachment's length must also fit in what remains of the body.
                    // BinaryReader.ReadBytes returns fewer bytes rather than throwing at the end,
                    // so without this a short attachment would go unnoticed.
                    if (length < 0 || length > MaxAttachmentBytes || length > r.BaseStream.Length - r.BaseStream.Position)
                    {
                        throw new InvalidDataException("damaged replay file (attachments)");
                    }
                    file.Attachments.Add(new ReplayAttachment(name, r.ReadBytes(length)));
                }
            }
            return file;
        }

        /// <summary>
        /// Picks the format to save under. Each rule that is explicitly off lowers the result to
        /// the last number before that rule appeared; a null rule changes nothing. The checks run
        /// from newest to oldest, so the lowest number that applies wins. Example: PickupOneTaker
        /// false and BotItemWalled false give 93, then 79. With nothing off the result is
        /// FormatVersion, and the lowest it can return is 75.
        /// </summary>
        private static int SavedFormat(MatchSettings s)
        {
            int format = FormatVersion;
            // An unset crate health rule counts as on, except in public builds, where it counts as
            // off.
            if (!(s.CrateHealthPending ?? !RecompSettings.PublicBuild))
            {
                format = 97;
            }
            if (s.ZeroSuitCrawl == false)
            {
                format = 96;
            }
            if (s.PickupOneTaker == false)
            {
                format = 93;
            }
            if (s.PickupEquipRaise == false)
            {
                format = 91;
            }
            if (s.TurretBotNav == false)
            {
                format = 90;
            }
            if (s.TurretSeatSafe == false)
            {
                format = Math.Min(format, 89);
            }
            if (s.BlasterBuff == false)
            {
                format = 86;
            }
            if (s.TurretLeaverFootprint == false)
            {
                format = Math.Min(format, 85);
            }
            if (s.BotNodeOccupied == false)
            {
                format = Math.Min(format, 84);
            }
            if (s.BotItemNoGain == false)
            {
                format = Math.Min(format, 83);
            }
            if (s.BotGrateItems == false)
            {
                format = Math.Min(format, 82);
            }
            if (s.BotUnderGiveUp == false)
            {
                format = Math.Min(format, 81);
            }
            if (s.BotOutOfReach == false)
            {
                format = Math.Min(format, 80);
            }
            if (s.BotItemWalled == false)
            {
                format = Math.Min(format, 79);
            }
            if (s.BotEdgeGuard == false || s.BotCrateNeed == false)
            {
                format = Math.Min(format, 78);
            }
            if (s.BotLedgeLand == false)
            {
                format = Math.Min(format, 77);
            }
            if (s.VanillaHoming == false)
            {
                format = Math.Min(format, 75);
            }
            return format;
        }

        /// <summary>
        /// File.Create truncates any existing file at the path before the new record is written.
        /// </summary>
        public void Save(string path)
        {
            using FileStream stream = File.Create(path);
            Write(stream);
        }

        /// <summary>
        /// A full read of the file, with the CRC checked before parsing.
        /// </summary>
        public static ReplayFile Load(string path)
        {
            using FileStream stream = File.OpenRead(path);
            return Read(stream);
        }

        // a settings copy by the file's own round trip, with the fields the settings block does not carry
        // assigned directly
        public static MatchSettings CopySettings(MatchSettings s)
        {
            // The copy goes through WriteSettings and ReadSettings, so its players are new objects
            // built from the block's fields. ServedHost is worked out again from them.
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                WriteSettings(w, s);
            }
            ms.Position = 0;
            using var r = new BinaryReader(ms, Encoding.UTF8);
            var copy = ReadSettings(r);
            // Every rule outside the settings block is copied here. A field that is neither in the
            // block nor assigned below keeps the value a new MatchSettings gives it.
            copy.Crates = s.Crates;
            copy.Breakables = s.Breakables;
            copy.EchoesMoves = s.EchoesMoves;
            copy.EchoesLedgeJump = s.EchoesLedgeJump;
            copy.EchoesAmmo = s.EchoesAmmo;
            copy.EchoesPadNoFall = s.EchoesPadNoFall;
            copy.WallClingJumpRule = s.WallClingJumpRule;
            copy.DronePadArc = s.DronePadArc;
            copy.HoverWalk = s.HoverWalk;
            copy.PirateBlasterKey = s.PirateBlasterKey;
            copy.EchoesBotMoves = s.EchoesBotMoves;
            copy.PlacedPickups = s.PlacedPickups;
            copy.BotTickPace = s.BotTickPace;
            copy.TeamHitsIgnored = s.TeamHitsIgnored;
            copy.HyperBall = s.HyperBall;
            copy.Paralyzer = s.Paralyzer;
            copy.HyperBeam = s.HyperBeam;
            copy.BotStuckFix = s.BotStuckFix;
            copy.BotSwitchOrder = s.BotSwitchOrder;
            copy.BotNodeFlat = s.BotNodeFlat;
            copy.BotStuckSight = s.BotStuckSight;
            copy.BotBreakWalls = s.BotBreakWalls;
            copy.BotStuckVertical = s.BotStuckVertical;
            copy.BotEdgeJump = s.BotEdgeJump;
            copy.BotEdgePadJump = s.BotEdgePadJump;
            copy.BotReleaseControls = s.BotReleaseControls;
            copy.BotLiftGuard = s.BotLiftGuard;
            copy.BotUpLifts = s.BotUpLifts;
            copy.BotArriveTick = s.BotArriveTick;
            copy.BotEdgeHold = s.BotEdgeHold;
            copy.HyperBallCorruption = s.HyperBallCorruption;
            copy.DroneBodyHeadshots = s.DroneBodyHeadshots;
            copy.CrateBlaster = s.CrateBlaster;
            copy.EchoesTurret = s.EchoesTurret;
            copy.ContinuousHeadshots = s.ContinuousHeadshots;
            copy.VanillaZoom = s.VanillaZoom;
            copy.ShockCoilGrace = s.ShockCoilGrace;
            copy.VanillaHoming = s.VanillaHoming;
            copy.BotLedgeLand = s.BotLedgeLand;
            copy.BotEdgeGuard = s.BotEdgeGuard;
            copy.BotCrateNeed = s.BotCrateNeed;
            copy.BotItemWalled = s.BotItemWalled;
            copy.BotOutOfReach = s.BotOutOfReach;
            copy.BotUnderGiveUp = s.BotUnderGiveUp;
            copy.BotGrateItems = s.BotGrateItems;
            copy.BotItemNoGain = s.BotItemNoGain;
            copy.BotNodeOccupied = s.BotNodeOccupied;
            copy.TurretLeaverFootprint = s.TurretLeaverFootprint;
            copy.BlasterBuff = s.BlasterBuff;
            copy.TurretSeatSafe = s.TurretSeatSafe;
            copy.TurretBotNav = s.TurretBotNav;
            copy.PickupEquipRaise = s.PickupEquipRaise;
            copy.PickupOneTaker = s.PickupOneTaker;
            copy.ZeroSuitCrawl = s.ZeroSuitCrawl;
            copy.CrateHealthPending = s.CrateHealthPending;
            copy.EchoesTurretBots = s.EchoesTurretBots;
            copy.RecolorPerSkin = s.RecolorPerSkin;
            copy.NoBallJump = s.NoBallJump;
            copy.LagCompFix = s.LagCompFix;
            copy.DroneLaserNoPush = s.DroneLaserNoPush;
            copy.DroneSwitchRule = s.DroneSwitchRule;
            copy.DroneWaitsOnFoot = s.DroneWaitsOnFoot;
            copy.HitClaims = s.HitClaims;
            copy.WallClingOnce = s.WallClingOnce;
            copy.LighterBlaster = s.LighterBlaster;
            copy.DroneBodySplash = s.DroneBodySplash;
            copy.BodySplashOnce = s.BodySplashOnce;
            copy.ClaimOneHit = s.ClaimOneHit;
            copy.ClientPosition = s.ClientPosition;
            copy.WallClingHold = s.WallClingHold;
            copy.BlasterBoltCost = s.BlasterBoltCost;
            copy.LighterBlaster2 = s.LighterBlaster2;
            copy.BotDropOff = s.BotDropOff;
            copy.BotSteadyAim = s.BotSteadyAim;
            copy.BotSwitchFirst = s.BotSwitchFirst;
            copy.BotFireSight = s.BotFireSight;
            copy.BotRoamLook = s.BotRoamLook;
            copy.BotWallCling = s.BotWallCling;
            copy.BotCrates = s.BotCrates;
            copy.BotVanillaParity = s.BotVanillaParity;
            copy.Abilities = s.Abilities;
            copy.PirateBlaster = s.PirateBlaster;
            copy.ExtraCharacters = s.ExtraCharacters;
            // Per-player fields outside the block are copied for seats both lists have. The round
            // trip keeps the two counts equal.
            for (int i = 0; i < copy.Players.Count && i < s.Players.Count; i++)
            {
                copy.Players[i].Character = s.Players[i].Character;
                copy.Players[i].Skin = s.Players[i].Skin;
                copy.Players[i].ColourPick = s.Players[i].ColourPick;
            }
            return copy;
        }

        // characters cross as a count + one string per player: an EMPTY string is "no explicit character"
        private static void WriteCharacters(BinaryWriter w, MatchSettings s)
        {
            w.Write(s.Players.Count);
            foreach (MatchPlayer p in s.Players)
            {
                w.Write(p.Character ?? "");
            }
        }

        private static void ReadCharacters(BinaryReader r, MatchSettings s)
        {
            // Names past the player count are still read so the stream stays aligned, then
            // dropped.
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string character = r.ReadString();
                if (i < s.Players.Count)
                {
                    s.Players[i].Character = character == "" ? null : character;
                }
            }
        }

        /// <summary>
        /// The block shared by replay files and CopySettings. Each nullable rule is a presence flag
        /// then its value; each player is a fixed run of fields with an optional nickname.
        /// </summary>
        private static void WriteSettings(BinaryWriter w, MatchSettings s)
        {
            w.Write((int)s.Mode);
            w.Write(s.Arena);
            w.Write(s.LocalSeat);
            w.Write(s.IsClient);
            WriteOpt(w, s.PointGoal);
            WriteOpt(w, s.TimeLimitSeconds);
            WriteOpt(w, s.TimeGoalSeconds);
            WriteOpt(w, s.DamageLevel);
            WriteOpt(w, s.FriendlyFire);
            WriteOpt(w, s.OctolithReset);
            WriteOpt(w, s.RadarPlayers);
            WriteOpt(w, s.AffinityWeapons);
            w.Write(s.Players.Count);
            foreach (MatchPlayer p in s.Players)
            {
                w.Write((int)p.Hunter);
                w.Write(p.Recolor);
                w.Write(p.Team);
                w.Write(p.Bot);
                w.Write(p.Remote);
                w.Write(p.BotLevel);
                w.Write(p.Nickname != null);
                if (p.Nickname != null)
                {
                    w.Write(p.Nickname);
                }
            }
        }

        /// <summary>
        /// Mirrors WriteSettings field for field. Changing one without the other shifts every later
        /// read in the body.
        /// </summary>
        private static MatchSettings ReadSettings(BinaryReader r)
        {
            var s = new MatchSettings
            {
                Mode = (GameMode)r.ReadInt32(),
                Arena = r.ReadString(),
                LocalSeat = r.ReadInt32(),
                IsClient = r.ReadBoolean(),
                PointGoal = ReadOptInt(r),
                TimeLimitSeconds = ReadOptFloat(r),
                TimeGoalSeconds = ReadOptFloat(r),
                DamageLevel = ReadOptInt(r),
                FriendlyFire = ReadOptBool(r),
                OctolithReset = ReadOptBool(r),
                RadarPlayers = ReadOptBool(r),
                AffinityWeapons = ReadOptBool(r),
            };
            int players = r.ReadInt32();
            for (int i = 0; i < players; i++)
            {
                s.Players.Add(new MatchPlayer
                {
                    Hunter = (Hunter)r.ReadInt32(),
                    Recolor = r.ReadInt32(),
                    Team = r.ReadInt32(),
                    Bot = r.ReadBoolean(),
                    Remote = r.ReadBoolean(),
                    BotLevel = r.ReadInt32(),
                    Nickname = r.ReadBoolean() ? r.ReadString() : null,
                });
            }
            // ServedHost is derived, not stored: the local side is not a client, the local seat
            // lies within the players, and that seat's player is remote. Example: IsClient false,
            // LocalSeat 1 and two players with player 1 remote gives true; LocalSeat 2 gives
            // false.
            s.ServedHost = !s.IsClient && s.LocalSeat >= 0 && s.LocalSeat < s.Players.Count && s.Players[s.LocalSeat].Remote;
            return s;
        }

        /// <summary>
        /// A presence byte, then the value only when set. The three overloads differ only in the
        /// width of the value.
        /// </summary>
        private static void WriteOpt(BinaryWriter w, int? v)
        {
            w.Write(v.HasValue);
            if (v.HasValue)
            {
                w.Write(v.Value);
            }
        }

        private static void WriteOpt(BinaryWriter w, float? v)
        {
            w.Write(v.HasValue);
            if (v.HasValue)
            {
                w.Write(v.Value);
            }
        }

        private static void WriteOpt(BinaryWriter w, bool? v)
        {
            w.Write(v.HasValue);
            if (v.HasValue)
            {
                w.Write(v.Value);
            }
        }

        /// <summary>
        /// Each reader takes the presence byte and reads the value only if it was set; otherwise it
        /// returns null.
        /// </summary>
        private static int? ReadOptInt(BinaryReader r) => r.ReadBoolean() ? r.ReadInt32() : null;

        private static float? ReadOptFloat(BinaryReader r) => r.ReadBoolean() ? r.ReadSingle() : null;

        private static bool? ReadOptBool(BinaryReader r) => r.ReadBoolean() ? r.ReadBoolean() : null;

        /// <summary>
        /// The fixed fields are always written. MovePush, MoveDir and TrueAim are written only from
        /// formats 88, 89 and 96, the same thresholds ReadInput uses.
        /// </summary>
        private static void WriteInput(BinaryWriter w, in CampaignInput input, int format)
        {
            w.Write(input.Move.X);
            w.Write(input.Move.Y);
            w.Write(input.AimDelta.X);
            w.Write(input.AimDelta.Y);
            w.Write((int)input.Buttons);
            // The weapon goes out as a signed byte, and ReadInput widens it back from that byte.
            w.Write(unchecked((sbyte)input.SelectWeapon));
            w.Write(input.WeaponWheel.X);
            w.Write(input.WeaponWheel.Y);
            // No dialog button is written as -1, and ReadInput turns any negative value back into
            // null.
            w.Write(input.DialogButton is { } dialog ? unchecked((sbyte)(int)dialog) : (sbyte)-1);
            w.Write(input.TouchDown);
            w.Write(input.TouchDx);
            w.Write(input.TouchDy);
            if (format >= 88)
            {
                w.Write(input.MovePush);
            }
            if (format >= 89)
            {
                w.Write(input.MoveDir);
            }
            if (format >= 96)
            {
                w.Write(input.TrueAim);
            }
        }

        private static CampaignInput ReadInput(BinaryReader r, int format)
        {
            var input = new CampaignInput
            {
                Move = new System.Numerics.Vector2(r.ReadSingle(), r.ReadSingle()),
                AimDelta = new System.Numerics.Vector2(r.ReadSingle(), r.ReadSingle()),
                Buttons = (CampaignButtons)r.ReadInt32(),
                SelectWeapon = (BeamType)r.ReadSByte(),
                WeaponWheel = new System.Numerics.Vector2(r.ReadSingle(), r.ReadSingle()),
            };
            int dialog = r.ReadSByte();
            input.DialogButton = dialog < 0 ? null : (HostDialogButton)dialog;
            // Touch fields exist from format 26. Before that they keep the defaults a new
            // CampaignInput has.
            if (format >= 26)
            {
                input.TouchDown = r.ReadBoolean();
                input.TouchDx = r.ReadSByte();
                input.TouchDy = r.ReadSByte();
            }
            if (format >= 88)
            {
                input.MovePush = r.ReadByte();
            }
            if (format >= 89)
            {
                input.MoveDir = r.ReadByte();
            }
            if (format >= 96)
            {
                input.TrueAim = r.ReadUInt16();
            }
            return input;
        }

        /// <summary>
        /// The standard CRC-32 (reflected polynomial 0xEDB88320, all-ones start value, final
        /// inversion), as used by zip and PNG. The file header check and ReplayData's arena
        /// fingerprint both rely on it.
        /// </summary>
        public static uint Crc32(ReadOnlySpan<byte> data)
        {
            // The table holds the CRC of each single byte value, each entry built by eight
            // shift-and-xor rounds.
            _crcTable ??= Enumerable.Range(0, 256).Select(n =>
            {
                uint c = (uint)n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                return c;
            }).ToArray();
            uint[] table = _crcTable;
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data)
            {
                // One table lookup per byte: the low byte of the running CRC, xored with the input
                // byte, picks the entry that is mixed into the remaining bits.
                crc = table[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
            }
            return ~crc;
        }
    }
}
