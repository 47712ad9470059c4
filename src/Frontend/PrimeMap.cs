/*
 * Runs a full-screen map that opens out of a close, narrow camera (MiniCamDist, MiniFov), shows
 * either one level (two model halves joined by an offset) or a system of planets, and shrinks back
 * when closed. Open picks the player's level, or falls back to the planet view, and enters
 * Mode.Opening. Tick assumes it runs TickRate times a second: it advances a Mode state machine
 * that animates distance, field of view and fades, and sends input either to the free camera or to
 * the report menu. Build is called with the pixel size and fills DrawList with the blur quad,
 * depth-sorted room faces, doors, icons and planets, then fills Overlay with panes, toasts and
 * menus. Report menus append JSON records to ReportPath, and saved names feed back into the titles
 * that SetTitle shows.
 */
using OpenTK.Mathematics;
using MphRecomp.Campaign;
using MphRead.Text;
using MphRead;

namespace MphRecomp.Frontend
{
    /// <summary>
    /// The star map: the level you are on, or the whole system of planets. Room splits
    /// can be cycled, and every room can be reported wrong.
    /// </summary>
    public sealed partial class PrimeMap
    {
        /// <summary>
        /// Id registered in the constructor under a fixed cache name; Build stretches it over the
        /// whole target at alpha Blur, behind everything else.
        /// </summary>
        public int BlurTexture { get { return _blurTex; } }
        /// <summary>
        /// World-unit camera distances for the level view. CamDist is the resting distance and also
        /// the divisor that scales pan speed and the open and close zoom. MinCamDist is the
        /// distance at which icons have their nominal size.
        /// </summary>
        const float CamDist = 175.0f, MinCamDist = 50.0f, MaxCamDist = 700.0f;
        /// <summary>
        /// Pitch is in degrees. 0 looks level, and MinPitch stops just short of looking straight
        /// down; Interactive and Touch clamp to this range.
        /// </summary>
        const float MinPitch = -89.9f, MaxPitch = 0.0f, CamFov = 75.0f;
        /// <summary>
        /// Open starts from, and Closing ends at, MiniFov and a distance scaled by MiniCamDist /
        /// CamDist. For example, a level target of 175 starts at 175 * 120 / 175 = 120.
        /// </summary>
        const float MiniCamDist = 120.0f, MiniPitch = -45.0f, MiniFov = 45.0f;
        /// <summary>
        /// Durations in seconds of each animated Mode. Each is compared with _t, which Begin
        /// resets.
        /// </summary>
        const float OpenTime = 0.5f, CloseTime = 0.5f, ClosePanTime = 0.25f, UniverseTime = 0.5f;
        /// <summary>
        /// Amounts applied once per tick. At 60 ticks a second, ZoomPerTick moves the camera 180
        /// units a second, and RecentrePerTick caps the glide at 900 units a second.
        /// </summary>
        const float ZoomPerTick = 3.0f, RotatePerTick = 3.0f, MovePerTick = 3.0f, RecentrePerTick = 15.0f;
        /// <summary>
        /// During ToUniverse the outgoing level view backs off to 4 times its distance; during
        /// FromUniverse the planet view closes in to 1/4 of its distance.
        /// </summary>
        const float LeaveZoom = 4.0f;
        /// <summary>
        /// World-unit distances for the planet view: the resting distance and the zoom limits.
        /// </summary>
        const float UniverseDist = 800.0f, MinUniverseDist = 400.0f, MaxUniverseDist = 2000.0f;
        /// <summary>
        /// Multiplies zoom speed in the planet view, so each tick moves 3 * 4 = 12 units.
        /// </summary>
        const float UniverseZoom = 4.0f;
        /// <summary>
        /// IconSize is the teleporter icon width at MinCamDist. It is scaled by dist / MinCamDist,
        /// so its size on screen stays about constant. MarkerCap limits that same factor for the
        /// player marker.
        /// </summary>
        const float IconSize = 5.2f, MarkerCap = 8.400001f;
        /// <summary>
        /// PulsePeriod is the length in seconds of one flash cycle. Blur changes by BlurRate per
        /// second, so it reaches full in 0.5 s.
        /// </summary>
        const float PulsePeriod = 0.75f, BlurRate = 2.0f;
        /// <summary>
        /// Panes slide at 2 units of progress per second, so a full slide takes 0.5 s.
        /// </summary>
        const float PaneRate = 2.0f;
        /// <summary>
        /// A face's brightness is ShadeConstant + ShadeLinear * (how directly it faces the camera),
        /// giving a range of 0.4 to 0.8.
        /// </summary>
        const float ShadeConstant = 0.4f, ShadeLinear = 0.4f;
        /// <summary>
        /// Alpha of faces and outlines that are not selected; selected colours carry their own
        /// alpha.
        /// </summary>
        const float AlphaSurface = 0.3f, AlphaOutline = 0.3f;
        /// <summary>
        /// Any view-space point with Z &gt; -Near is treated as behind the camera and clipped.
        /// LineWidth is in virtual units.
        /// </summary>
        const float Near = 1.0f, LineWidth = 0.45f;
        /// <summary>
        /// PlanetSize is the world diameter used both for drawing planets and for tap hit tests.
        /// PlanetSpread scales PlanetAt offsets into world units.
        /// </summary>
        const float PlanetSize = 190.0f, PlanetSpread = 6.0f;
        /// <summary>
        /// The tick rate Tick assumes; every per-second rate is divided by it.
        /// </summary>
        const float TickRate = 60.0f;
        /// <summary>
        /// Sound id passed to PlaySound on open and on every level/system switch.
        /// </summary>
        const int OpenSound = 25;
        /// <summary>
        /// Colours are RGBA in 0..1. For unselected faces, the alpha of the Visited colours is
        /// replaced by AlphaSurface and AlphaOutline.
        /// </summary>
        static readonly Vector4 SurfVisited = new Vector4(0.957f, 0.408f, 0.020f, 1.0f);
        static readonly Vector4 OutlineVisited = new Vector4(1.0f, 0.529f, 0.024f, 1.0f);
        static readonly Vector4 SurfSelect = new Vector4(0.957f, 0.675f, 0.012f, 0.902f);
        static readonly Vector4 OutlineSelect = new Vector4(0.98f, 0.84f, 0.75f, 1.0f);
        /// <summary>
        /// The player's room is lerped toward this colour by the pulse value, so it flashes white.
        /// </summary>
        static readonly Vector4 FlashColour = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
        /// <summary>
        /// Colour of doors that lie next to a shown connector, and of the legend swatch marked
        /// "OPENED".
        /// </summary>
        static readonly Vector3 OpenDoor = new Vector3(0.016f, 0.725f, 0.075f);
        static readonly (float, float, float) LabelColour = (0.66f, 0.86f, 1.0f);
        static readonly (float, float, float) KeyColour = (1.0f, 1.0f, 1.0f);
        /// <summary>
        /// RGB on a 0..31 scale, divided by 31 in BuildDoors. Entry 0 is used for unlocked doors,
        /// and entries 1..7 are picked by a locked door's palette id.
        /// </summary>
        static readonly Vector3[] DoorColour = new Vector3[]
        {
            new Vector3(28.0f, 28.0f, 28.0f), new Vector3(31.0f, 31.0f, 0.0f),
            new Vector3(30.0f, 18.0f, 10.0f), new Vector3(0.0f, 31.0f, 0.0f),
            new Vector3(31.0f, 0.0f, 0.0f), new Vector3(20.0f, 9.0f, 31.0f),
            new Vector3(31.0f, 16.0f, 0.0f), new Vector3(0.0f, 16.0f, 31.0f)
        };
        /// <summary>
        /// Each pair (b, k): bit b-1 of _info.Weapons decides whether the row's label is shown, b
        /// is also the 'B' HUD message id of that label, and k indexes _doorKeys for the row icon.
        /// </summary>
        static readonly (int, int)[] BeamRows = new (int, int)[]
        {
            (4, 4), (2, 5), (8, 1), (5, 0), (6, 3), (7, 2)
        };
        /// <summary>
        /// Each row is (message id, special, icon index). A special row draws a larger icon from
        /// _others; the others draw from _doorKeys.
        /// </summary>
        static readonly (int, bool, int)[] OtherRows = new (int, bool, int)[]
        {
            (1, false, 7), (3, false, 8), (2, true, 0), (4, true, 1)
        };
        /// <summary>
        /// Index p here matches _planetTex, PlanetAt and PlanetPos, and the level pair p * 2 used
        /// by LoadPair.
        /// </summary>
        static readonly string[] PlanetFiles = new string[] { "alinos", "archives", "outpost", "murk", "prison" };
        /// <summary>
        /// PlanetPos subtracts the last entry, (165, 61), so planet 4 sits at the world origin. For
        /// example, planet 0 maps to ((116-165)*6, 0, (48-61)*6) = (-294, 0, -78).
        /// </summary>
        static readonly (int, int)[] PlanetAt = new (int, int)[]
        {
            (116, 48), (134, 94), (196, 28), (217, 70), (165, 61)
        };
        /// <summary>
        /// Sprite names loaded from the common archive; the order matches _hunterFaces.
        /// </summary>
        static readonly string[] Hunters = new string[]
        {
            "samus", "kanden", "trace", "sylux", "noxus", "spyre", "weavel"
        };
        static readonly (int, int)[] ArtifactAt = new (int, int)[]
        {
            (-10, -7), (10, -7), (0, 12)
        };
        /// <summary>
        /// Built once for the whole type; MakeStars uses a fixed seed, so the star field is the
        /// same on every run.
        /// </summary>
        static readonly Vector3[] Stars = MakeStars();
        /// <summary>
        /// Indented output keeps the report file readable by hand; Save rewrites the whole file
        /// with these options.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions ReportJson =
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        readonly string _root;
        readonly UiTextureCache _textures;
        readonly MenuFont _font;
        /// <summary>
        /// Scratch list reused by every Text call, so that emitting glyphs does not allocate.
        /// </summary>
        readonly List<WidgetTri> _glyphs = new List<WidgetTri>();
        /// <summary>
        /// Texture ids for frames 0..8 of the door legend sprite; BeamRows and OtherRows index into
        /// this array.
        /// </summary>
        readonly int[] _doorKeys = new int[9];
        readonly int[] _others = new int[4];
        readonly int[] _planetTex = new int[5];
        readonly int[] _portal = new int[2];
        readonly int[] _crystal = new int[3];
        readonly int[] _red = new int[2];
        readonly int[] _art = new int[8];
        readonly int[] _hunterFaces = new int[7];
        /// <summary>
        /// _door and _marker are loaded on first use in DrawArea. If a load gives null, drawing of
        /// that model is skipped.
        /// </summary>
        PauseMap.SmallModel _door;
        PauseMap.SmallModel _marker;
        /// <summary>
        /// Snapshot of player state taken by Open: position, facing, room, visited flags, weapons
        /// and door states.
        /// </summary>
        PauseMap.Info _info = new PauseMap.Info();
        Mode _mode = Mode.Closed;
        /// <summary>
        /// Seconds since the current Mode began; Begin and Open reset it to 0.
        /// </summary>
        float _t;
        /// <summary>
        /// Ticks since Open. It is part of BuildKey, so the key changes every tick while the map is
        /// open.
        /// </summary>
        int _tick;
        /// <summary>
        /// Seconds since Open; it drives the pulses and the marker bob.
        /// </summary>
        float _time;
        /// <summary>
        /// Loaded level as pair = (unit - 1) * 2, so its planet is pair / 2, and the second half's
        /// offset is HalfOffsets[pair + 1]. The value is -1 when no level is loaded.
        /// </summary>
        int _pair = -1;
        /// <summary>
        /// The player's own level pair from Open, or -1. The player marker and the close pan only
        /// apply while _pair equals this.
        /// </summary>
        int _ownPair = -1;
        AreaMapModel _modelA;
        AreaMapModel _modelB;
        /// <summary>
        /// Holds one entry per shown part (whole room or connector), plus one extra entry per seen
        /// split piece. LoadPair rebuilds it, so old entries go stale after any reload.
        /// </summary>
        readonly List<Shown> _shown = new List<Shown>();
        /// <summary>
        /// Rebuilt by BuildDoors whenever the selection or the shown set changes, because door
        /// colours depend on which room is selected.
        /// </summary>
        readonly List<(Vector3 At, Matrix3 Basis, Vector3 Colour)> _doors = new List<(Vector3, Matrix3, Vector3)>();
        /// <summary>
        /// _selected is the room the title and the highlight refer to. _playerRoom is the entry,
        /// possibly a piece, that holds the player.
        /// </summary>
        Shown _selected;
        Shown _playerRoom;
        string _title = "";
        /// <summary>
        /// Point the camera orbits. Eye = _focus + Back * _dist.
        /// </summary>
        Vector3 _focus;
        Vector3 _playerPos;
        /// <summary>
        /// _pitch and _yaw are in degrees; _dist is in world units; _fov is the vertical field of
        /// view in degrees.
        /// </summary>
        float _pitch = MiniPitch, _yaw, _dist = CamDist, _fov = CamFov;
        /// <summary>
        /// Distance of the outgoing view when a level/system switch starts; _leaveDist is then
        /// animated from it.
        /// </summary>
        float _leaveFrom;
        /// <summary>
        /// Highlighted planet index, or -1 when none is found.
        /// </summary>
        int _planet = -1;
        int _ownPlanet = -1;
        /// <summary>
        /// Animated distance of the outgoing (frozen) view during ToUniverse and FromUniverse.
        /// </summary>
        float _leaveDist;
        /// <summary>
        /// Start and end distances that the current Mode lerps between.
        /// </summary>
        float _fromDist, _toDist;
        float _fromFov;
        /// <summary>
        /// Frozen focus of the outgoing view, so that it keeps drawing where it was while the new
        /// view animates.
        /// </summary>
        Vector3 _leaveFocus;
        Vector3 _fromFocus, _toFocus;
        /// <summary>
        /// Fade of the level layer and the planet layer. Build skips a layer whose alpha is 0.
        /// </summary>
        float _areaAlpha, _universeAlpha;
        /// <summary>
        /// 0 is idle, 1 is zooming in, 2 is zooming out. The last direction chosen wins while both
        /// buttons are held.
        /// </summary>
        int _zoomState;
        public bool IsOpen { get { return _mode != Mode.Closed; } }
        /// <summary>
        /// Cycles 0, 1, 2. At 0 every pane shows; at 1 the left pane slides away; at 2 the key row
        /// and the bottom row also slide off the screen.
        /// </summary>
        int _keyState;
        /// <summary>
        /// Slide progress of each pane, from 0 (shown) to 1 (hidden), eased by EaseInOut in
        /// DrawPanes.
        /// </summary>
        float _leftPane;
        float _yPane;
        float _bottomPane;
        /// <summary>
        /// _scale is pixels per virtual unit and _w is the virtual width. Build sets both from the
        /// target size.
        /// </summary>
        float _scale = 1.0f, _w = 341.0f;
        public bool Detailed { get; private set; }
        /// <summary>
        /// Drag state in virtual units. _travel sums the movement, and only a release with little
        /// travel counts as a tap.
        /// </summary>
        bool _dragging;
        float _downX;
        float _downY;
        float _lastX;
        float _lastY;
        float _travel;
        public float Blur { get; private set; }
        readonly int _blurTex;
        /// <summary>
        /// Entity lists per room, matched case-insensitively. Open clears the cache, because the
        /// entity flags depend on _info.BossFlags.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<MphRead.Entity>> _entities = new Dictionary<string, IReadOnlyList<MphRead.Entity>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Room chosen by a tap or by CycleSplits. It overrides nearest-room selection until the
        /// camera reaches it or the user pans.
        /// </summary>
        Shown _forced;
        public UiDrawList DrawList { get; }
        public UiDrawList Overlay { get; }
        /// <summary>
        /// Target of Rect, Text, Flush and Small. Build points it at Overlay while drawing the
        /// panes and menus.
        /// </summary>
        UiDrawList _out;
        /// <summary>
        /// Draw order for DrawArea. Each Item points into _faces, _doors or _icons according to its
        /// Kind.
        /// </summary>
        readonly List<Item> _items = new List<Item>();
        readonly List<(Shown S, MapGeometry G, int Poly)> _faces = new List<(Shown S, MapGeometry G, int Poly)>();
        readonly List<(Vector3 Pos, int Tex, float Size, float Alpha)> _icons = new List<(Vector3 P, int T, float Sz, float A)>();
        /// <summary>
        /// Outline edges cached per geometry and per polygon, since working them out needs a pass
        /// over every edge.
        /// </summary>
        readonly Dictionary<MapGeometry, List<(int, int)>[]> _outlines = new Dictionary<MapGeometry, List<(int, int)>[]>();
        /// <summary>
        /// Scratch lists for near-plane clipping, reused by each Face call.
        /// </summary>
        readonly List<Vector3> _clip = new List<Vector3>();
        readonly List<Vector3> _clipOut = new List<Vector3>();
        readonly List<(float D, Vector2 A, Vector2 B, Vector2 C, Vector4 Colour)> _smallTris =
            new List<(float, Vector2, Vector2, Vector2, Vector4)>();
        /// <summary>
        /// Hit rectangles of the menu rows, rebuilt by DrawReport each frame in the same order as
        /// Menu.Rows.
        /// </summary>
        readonly List<(float X, float Y, float X2, float Y2)> _menuRects = new List<(float X, float Y, float X2, float Y2)>();
        /// <summary>
        /// Host callbacks; each may be null, and every call site checks for that.
        /// </summary>
        public Action<int> PlaySound;
        public Action<string> Log;
        public Action<bool> DetailedChanged;
        /// <summary>
        /// Focus limits from ComputeBounds: a circle on X/Z and a Y slab.
        /// </summary>
        Vector2 _circleCentre;
        float _circleRadius;
        float _slabMin, _slabMax;
        (float X, float Y, float X2, float Y2) _exitRect;
        (float X, float Y, float X2, float Y2) _worldRect;
        (float X, float Y, float X2, float Y2) _legendRect;
        /// <summary>
        /// Text scale for titles, body text and the legend; width helpers measure with TextK.
        /// </summary>
        const float TitleK = 0.8f, TextK = 0.6f, LegendK = 0.55f;
        const float Top = 18.0f, Side = 14.0f, YPaneX = 44.0f, SlotK = 0.6f;
        /// <summary>
        /// Open menu. Back points to the parent menu, and null means no menu is shown.
        /// </summary>
        Menu _menu;
        /// <summary>
        /// Seconds left for the toast; DrawReport fades it over the last 0.5 s.
        /// </summary>
        float _toastTime;
        string _toast = "";
        /// <summary>
        /// Stick auto-repeat for menus: _menuRepeat counts down, and _menuHeld picks the shorter
        /// delay once a repeat has started.
        /// </summary>
        float _menuRepeat;
        bool _menuHeld;
        /// <summary>
        /// While _typing is set, MenuTick waits for _typedDone. The two volatile fields are written
        /// by the TextRequested callback and read fresh on each tick.
        /// </summary>
        bool _typing;
        volatile bool _typedDone;
        volatile string _typed;
        /// <summary>
        /// Entry the open report menu is about, frozen so that moving the selection does not change
        /// the target.
        /// </summary>
        Shown _reportOn;
        /// <summary>
        /// Map from RenameKey to name, built on first use from the saved reports.
        /// </summary>
        Dictionary<string, string> _renamed;
        /// <summary>
        /// File that reports are appended to; null turns saving off.
        /// </summary>
        public string ReportPath { get; set; }
        /// <summary>
        /// Asked for free text with a prompt; the given delegate must be called with the result.
        /// </summary>
        public Action<string, Action<string>> TextRequested { get; set; }
        /// <summary>
        /// Loads every icon through the texture cache up front, so drawing passes only ids.
        /// </summary>
        public PrimeMap(string fileSystemRoot, UiTextureCache textures)
        {
            _root = fileSystemRoot;
            _textures = textures;
            DrawList = new UiDrawList(textures);
            Overlay = new UiDrawList(textures);
            _out = DrawList;
            _font = new MenuFont(textures);
            // Legend, portal, crystal and artifact icons come from one sprite archive.
            string samus = Path.Combine(fileSystemRoot, "_archives", "spSamus");
            for (int i = 0; i < 9; i++)
            {
                _doorKeys[i] = Sprite(samus, "map_legendDoors", i);
            }
            for (int i = 0; i < 4; i++)
            {
                _others[i] = Sprite(samus, "map_legendOthers", i);
            }
            for (int i = 0; i < 2; i++)
            {
                _portal[i] = Sprite(samus, "map_portal", i);
            }
            for (int i = 0; i < 3; i++)
            {
                _crystal[i] = Sprite(samus, "map_crystalbig", i);
            }
            for (int i = 0; i < 2; i++)
            {
                _red[i] = Sprite(samus, "map_crystalred", i);
            }
            for (int i = 0; i < 8; i++)
            {
                _art[i] = Sprite(samus, "map_art_" + (i + 1).ToString(), 0);
            }
            // Hunter faces come from a separate archive.
            string common = Path.Combine(fileSystemRoot, "_archives", "common");
            for (int i = 0; i < 7; i++)
            {
                _hunterFaces[i] = Sprite(common, "enemy_" + Hunters[i], 0);
            }
            string space = Path.Combine(fileSystemRoot, "_archives", "shipSpace");
            for (int i = 0; i < 5; i++)
            {
                _planetTex[i] = Planet(space, PlanetFiles[i]);
            }
            // Registered under a fixed name so that later lookups of the same name reuse this id.
            _blurTex = _textures.GetOrAdd("bg/primemap-blur", delegate
            {
                return (1, 1, new byte[4]);
            }).Id;
        }
        /// <summary>
        /// The cache key includes both the name and the frame number, so each frame is decoded at
        /// most once per key. The delegate builds the RGBA pixels of frame 'image'.
        /// </summary>
        int Sprite(string dir, string name, int image)
        {
            return _textures.GetOrAdd($"map/{name}/{image}", delegate
            {
                DsImage img = DsGraphics.LoadSprite(Path.Combine(dir, name + ".bin")).Image(image, 0);
                return (img.Width, img.Height, img.Rgba);
            }).Id;
        }
        /// <summary>
        /// Loads a planet picture and fades its alpha to zero outside a centred circle, 0.45 of the
        /// smaller side in radius, over a 2-pixel edge. The pixel data is cloned first, so the
        /// sprite's own image is left as it is. For example, in a 64x64 image the radius is 28.8: a
        /// pixel centre 27.8 away gets k = 0.5, and anything 28.8 or more away gets 0.
        /// </summary>
        int Planet(string dir, string name)
        {
            return _textures.GetOrAdd("bg/primemap-planet/" + name, delegate
            {
                DsImage img = DsGraphics.LoadSprite(Path.Combine(dir, "zoom_" + name + ".bin")).Image(0, 0);
                byte[] rgba = (byte[])img.Rgba.Clone();
                float cx = img.Width / 2.0f;
                float cy = img.Height / 2.0f;
                float radius = Math.Min(img.Width, img.Height) * 0.45f;
                for (int y = 0; y < img.Height; y++)
                {
                    for (int x = 0; x < img.Width; x++)
                    {
                        // Distance is measured from the pixel's centre (x + 0.5) to the image
                        // centre.
                        float d = MathF.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                        float k = Math.Clamp((radius - d) / 2.0f, 0.0f, 1.0f);
                        // Offset of the pixel's alpha byte in the RGBA array.
                        int at = (y * img.Width + x) * 4 + 3;
                        rgba[at] = (byte)(rgba[at] * k);
                    }
                }
                return (img.Width, img.Height, rgba);
            }).Id;
        }
        /// <summary>The current room-split view: off, on once entered, or all shown.</summary>
        static string SplitsState
        {
            // Off takes precedence over All, so the pair of flags maps onto three states.
            get { return CorridorMap.Off ? "OFF" : CorridorMap.All ? "ALL" : "ON"; }
        }
        /// <summary>
        /// A whole room has a null PieceInfo, and concatenating null gives an empty string, so its
        /// key is "ROOM|". This is the same form the reports loop builds from a null Piece.
        /// </summary>
        static string RenameKey(Shown s)
        {
            return s.Part.Name.ToUpperInvariant() + "|" + s.PieceInfo?.Name;
        }
        /// <summary>
        /// The first call reads every saved report and keeps those with the verdict "name". A later
        /// report for the same key overwrites an earlier one. Returns null when there is no saved
        /// name.
        /// </summary>
        string RenamedTitle(Shown s)
        {
            if (_renamed == null)
            {
                _renamed = new Dictionary<string, string>();
                foreach (Report r in ReadReports().Where(delegate (Report r) { return r.Verdict == "name" && !string.IsNullOrWhiteSpace(r.Name); }))
                {
                    _renamed[r.Room.ToUpperInvariant() + "|" + r.Piece] = r.Name;
                }
            }
            string name;
            return _renamed.TryGetValue(RenameKey(s), out name) ? name : null;
        }
        /// <summary>
        /// Steps the view OFF → ON → ALL → OFF, then reloads the level so that _shown reflects the
        /// new view. The selection is found again by part and piece name, because the reload
        /// replaces every Shown object. It falls back to the whole room, then to the player's room,
        /// and is forced so the camera glides to it.
        /// </summary>
        void CycleSplits()
        {
            bool off, all;
            if (CorridorMap.Off)
            {
                off = false; all = false;
            }
            else if (!CorridorMap.All)
            {
                off = false; all = true;
            }
            else
            {
                off = true; all = false;
            }
            CorridorMap.SetView(off, all);
            AreaMapModel.Part kept = _selected?.Part;
            string piece = _selected?.PieceInfo?.Name;
            // Must run before the lookups below, because it rebuilds _shown with new entries.
            LoadPair(_pair);
            _selected = _shown.FirstOrDefault(delegate (Shown s)
            {
                return s.Part == kept && s.PieceInfo?.Name == piece;
            }) ?? _shown.FirstOrDefault(delegate (Shown s)
            {
                return s.Part == kept && s.Piece < 0;
            }) ?? _playerRoom;
            _forced = _selected;
            SetTitle();
            Toast(off ? "SPLITS OFF: WHOLE ROOMS" : all ? "SPLITS: ALL SHOWN" : "SPLITS ON: SHOWN ONCE ENTERED");
        }
        /// <summary>
        /// The toast shows for 2.5 s; DrawReport fades it over its last half second.
        /// </summary>
        void Toast(string text)
        {
            _toast = text;
            _toastTime = 2.5f;
        }
        /// <summary>
        /// Rows depend on whether the selection is a split piece (PieceInfo set) or a whole room,
        /// so only verdicts that fit the entry are offered. Each row calls Save or swaps _menu.
        /// </summary>
        void OpenReport()
        {
            if (_selected == null)
            {
                return;
            }
            _reportOn = _selected;
            bool corridor = _selected.PieceInfo != null;
            Menu menu = new Menu { Title = "REPORT: " + _title };
            menu.Rows.Add(("SPLIT IS RIGHT", delegate { Save("right"); }));
            if (corridor)
            {
                menu.Rows.Add(("SHOULDN'T BE SPLIT OFF", delegate { Save("merge"); }));
            }
            else
            {
                menu.Rows.Add(("NEEDS A SPLIT", delegate { Save("needs split"); }));
            }
            if (corridor)
            {
                menu.Rows.Add(("WRONG SHAPE", delegate { Save("wrong shape"); }));
            }
            // The name list is built now, from _reportOn, and keeps this menu as its Back.
            menu.Rows.Add(("WRONG NAME...", delegate { _menu = NamesMenu(menu); }));
            menu.Rows.Add(("CANCEL", delegate { _menu = null; }));
            _menu = menu;
        }
        /// <summary>
        /// Offers up to 8 distinct room names, ordered by the distance from the report target's
        /// centre to each room's box. The typing row is added only when a host can take text. Each
        /// half's boxes are shifted by that half's offset, as LoadPair does.
        /// </summary>
        Menu NamesMenu(Menu back)
        {
            Menu menu = new Menu { Title = "CALL IT", Back = back };
            if (TextRequested != null)
            {
                menu.Rows.Add(("TYPE A NAME...", StartTyping));
            }
            Vector3 at = _reportOn.Centre;
            List<(float D, string Name)> near = new List<(float, string)>();
            List<(AreaMapModel Model, Vector3 Offset)> sides = new List<(AreaMapModel, Vector3)>
            {
                (_modelA, Vector3.Zero), (_modelB, _pair >= 0 ? AreaMapModel.HalfOffsets[_pair + 1] : Vector3.Zero)
            };
            foreach ((AreaMapModel model, Vector3 offset) in sides)
            {
                if (model == null)
                {
                    continue;
                }
                foreach (AreaMapModel.Part part in model.Parts.Where(delegate (AreaMapModel.Part p) { return !p.IsConnector && p.RoomId >= 0; }))
                {
                    RoomMetadata meta = MphRead.Metadata.GetRoomById(part.RoomId);
                    string name = meta?.InGameName ?? meta?.Name;
                    if (name == null)
                    {
                        continue;
                    }
                    // Clamping the point into the box gives the nearest point of the box. The
                    // distance is 0 when the target lies inside it.
                    Vector3 inside = Vector3.Clamp(at, part.Min + offset, part.Max + offset);
                    near.Add(((inside - at).Length, name.ToUpperInvariant()));
                }
            }
            // Distinct runs after the sort, so a name that several parts share keeps its nearest
            // distance.
            foreach (string name in near.OrderBy(delegate (ValueTuple<float, string> n) { return n.Item1; }).Select(delegate (ValueTuple<float, string> n) { return n.Item2; }).Distinct().Take(8))
            {
                menu.Rows.Add((name, delegate { Save("name", name); }));
            }
            menu.Rows.Add(("BACK", delegate { _menu = back; }));
            return menu;
        }
        /// <summary>
        /// Hands the prompt to the host and returns at once. MenuTick stays in typing mode until
        /// the callback sets _typedDone.
        /// </summary>
        void StartTyping()
        {
            _typing = true;
            _typedDone = false;
            _typed = null;
            TextRequested("A name for " + _title.ToLowerInvariant(), delegate (string text)
            {
                _typed = text;
                _typedDone = true;
            });
        }
        /// <summary>
        /// Typing takes priority: nothing else is read until the callback has answered, and an
        /// empty or blank answer saves nothing. Report closes every menu level; Close goes up one
        /// level, and at the top Back is null, which closes it.
        /// </summary>
        void MenuTick(Input input)
        {
            if (_typing)
            {
                if (!_typedDone)
                {
                    return;
                }
                _typing = false;
                string name = _typed?.Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    Save("name", name.ToUpperInvariant());
                }
                return;
            }
            Menu menu = _menu;
            if (input.Report)
            {
                _menu = null;
                return;
            }
            if (input.Close)
            {
                _menu = menu.Back;
                return;
            }
            // D-pad steps count on every tick they are set. The stick repeats: first at once, then
            // after 0.35 s, then every 0.12 s while held.
            int step = input.Up ? -1 : input.Down ? 1 : 0;
            float my = Dead(input.MoveY);
            if (Math.Abs(my) > 0.5f)
            {
                _menuRepeat -= 1.0f / TickRate;
                if (_menuRepeat <= 0.0f && step == 0)
                {
                    // Positive MoveY moves the cursor up, i.e. to a lower row index.
                    step = my > 0.0f ? -1 : 1;
                    _menuRepeat = _menuHeld ? 0.12f : 0.35f;
                    _menuHeld = true;
                }
            }
            else
            {
                _menuRepeat = 0.0f;
                _menuHeld = false;
            }
            if (step != 0)
            {
                // Adding Count before the modulo makes the cursor wrap. For example, stepping up
                // from row 0 of 5 gives (0 - 1 + 5) % 5 = 4.
                menu.Cursor = (menu.Cursor + step + menu.Rows.Count) % menu.Rows.Count;
            }
            if (input.World)
            {
                menu.Rows[menu.Cursor].Act();
            }
        }
        /// <summary>
        /// Builds a record of the verdict, the room and piece, the shown title, the split view and
        /// the player's position. It reads back every saved report, appends this one, and rewrites
        /// the whole file. A name takes effect in the title even when the write fails.
        /// </summary>
        void Save(string verdict, string name = null)
        {
            Shown s = _reportOn;
            _menu = null;
            RoomMetadata room = MphRead.Metadata.GetRoomById(s.Part.RoomId);
            Vector3 at = _info.Position;
            Vector3 centre = s.Centre;
            Report report = new Report
            {
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Verdict = verdict,
                Name = name,
                Room = s.Part.Name,
                RoomName = room?.InGameName ?? room?.Name ?? s.Part.Name,
                Piece = s.PieceInfo?.Name,
                Shown = _title,
                Splits = SplitsState,
                SamusRoom = _info.Room,
                SamusPos = new float[] { at.X, at.Y, at.Z },
                AreaCentre = new float[] { centre.X, centre.Y, centre.Z }
            };
            bool saved = false;
            try
            {
                if (ReportPath != null)
                {
                    // If the existing file cannot be read, ReadReports returns an empty list, and
                    // the rewrite then holds only this report.
                    List<Report> reports = ReadReports();
                    reports.Add(report);
                    Directory.CreateDirectory(Path.GetDirectoryName(ReportPath));
                    File.WriteAllText(ReportPath, System.Text.Json.JsonSerializer.Serialize(reports, ReportJson));
                    saved = true;
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("primemap: report not saved: " + ex.Message);
            }
            // RenamedTitle is called first so that _renamed exists (loaded from the file) before
            // the new name is stored under this entry's key.
            if (verdict == "name" && name != null)
            {
                RenamedTitle(s);
                _renamed[RenameKey(s)] = name;
                SetTitle();
            }
            Log?.Invoke($"primemap: report {verdict}{(name != null ? " '" + name + "'" : "")} on {report.Room}/{report.Piece ?? "-"} ({(saved ? ReportPath : "not saved")})");
            Toast(saved ? "REPORT SAVED" : "REPORT NOT SAVED");
        }
        /// <summary>
        /// Returns an empty list when ReportPath is null, the file is absent, the JSON is null, or
        /// reading throws; the error is logged.
        /// </summary>
        List<Report> ReadReports()
        {
            try
            {
                if (ReportPath != null && File.Exists(ReportPath))
                {
                    return System.Text.Json.JsonSerializer.Deserialize<List<Report>>(File.ReadAllText(ReportPath)) ?? new List<Report>();
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("primemap: reports unreadable: " + ex.Message);
            }
            return new List<Report>();
        }
        /// <summary>
        /// Returns true when a menu or typing prompt takes the touch, so Touch does nothing else.
        /// kind 0 is press, 1 is drag and 2 is release. Only a release acts: on a row it runs that
        /// row, and anywhere else it closes the menu.
        /// </summary>
        bool MenuTouch(float ux, float uy, int kind)
        {
            if (_menu == null && !_typing)
            {
                return false;
            }
            if (kind != 2 || _typing)
            {
                return true;
            }
            // The loop checks _menu on each pass, because a row's action can set it to null.
            for (int i = 0; i < _menuRects.Count && _menu != null; i++)
            {
                if (Hit(_menuRects[i], ux, uy))
                {
                    _menu.Cursor = i;
                    _menu.Rows[i].Act();
                    return true;
                }
            }
            _menu = null;
            return true;
        }
        /// <summary>
        /// Draws the toast, then a 150-wide box centred in the 192-unit height, with one 8-unit row
        /// per entry. For example, 5 rows give a height of 12 + 40 + 4 = 56 at y = 68. The hit
        /// rectangles are recorded here, so a touch always matches the last drawn frame.
        /// </summary>
        void DrawReport(float a)
        {
            if (_toastTime > 0.0f)
            {
                Text(_toast, _w / 2.0f, 27.0f, 2, TextK, KeyColour, a * Math.Min(1.0f, _toastTime * 2.0f));
            }
            _menuRects.Clear();
            if (_menu == null && !_typing)
            {
                return;
            }
            int rows = _typing ? 1 : _menu.Rows.Count;
            float height = 12.0f + rows * 8.0f + 4.0f;
            float x = (_w - 150.0f) / 2.0f;
            float y = (192.0f - height) / 2.0f;
            Rect(-1, x, y, x + 150.0f, y + height, 0.0f, 0.0f, 0.0f, 0.82f * a);
            Rect(-1, x, y, x + 150.0f, y + 0.6f, LabelColour.Item1, LabelColour.Item2, LabelColour.Item3, a);
            Rect(-1, x, y + height - 0.6f, x + 150.0f, y + height, LabelColour.Item1, LabelColour.Item2, LabelColour.Item3, a);
            if (_typing)
            {
                Text("TYPING A NAME...", _w / 2.0f, y + 4.0f, 2, TextK, LabelColour, a);
                return;
            }
            Text(_menu.Title, _w / 2.0f, y + 3.0f, 2, TextK, LabelColour, a);
            for (int i = 0; i < _menu.Rows.Count; i++)
            {
                float ry = y + 12.0f + i * 8.0f;
                bool hot = i == _menu.Cursor;
                if (hot)
                {
                    Rect(-1, x + 4.0f, ry - 1.5f, x + 150.0f - 4.0f, ry + 8 - 2.5f,
                        LabelColour.Item1, LabelColour.Item2, LabelColour.Item3, 0.25f * a);
                }
                Text(_menu.Rows[i].Label, x + 10.0f, ry, 0, TextK, hot ? KeyColour : LabelColour, a);
                // The same strip as the highlight, but the full box width, so taps near the edge
                // still count.
                _menuRects.Add((x, ry - 1.5f, x + 150.0f, ry + 8 - 2.5f));
            }
        }
        /// <summary>
        /// Builds the camera for the current yaw, pitch and fov. F is the focal length in virtual
        /// units that makes half the 192-unit height span half the field of view. For example, at
        /// 75° F = 96 / tan(37.5°) ≈ 125.1.
        /// </summary>
        Cam Camera(float dist) { return Camera(_focus, dist); }
        Cam Camera(Vector3 focus, float dist)
        {
            Vector3 back = Back;
            return new Cam
            {
                Eye = focus + back * dist,
                X = Right,
                Y = Vector3.Cross(back, Right),
                Z = back,
                F = 96.0f / (float)Math.Tan(MathHelper.DegreesToRadians(_fov) / 2.0f),
                Cx = _w / 2.0f,
                Cy = 96.0f
            };
        }
        /// <summary>
        /// Dead zone of 0.2, with the rest rescaled to keep full range. For example, 0.6 → (0.6 -
        /// 0.2) / 0.8 = 0.5, and -1 → -1.
        /// </summary>
        static float Dead(float v)
        {
            if (Math.Abs(v) < 0.2f)
            {
                return 0.0f;
            }
            return (Math.Abs(v) - 0.2f) / 0.8f * Math.Sign(v);
        }
        /// <summary>
        /// Does nothing while closed. Otherwise it advances the clocks, blur, panes and toast, then
        /// runs the current Mode. Transition modes ignore input, and only Area and Universe read
        /// it.
        /// </summary>
        public void Tick(Input input)
        {
            if (_mode == Mode.Closed)
            {
                return;
            }
            _tick++;
            _time = _time + 1.0f / TickRate;
            // Blur fades in during every open mode and fades out only while Closing.
            Blur = Math.Clamp(Blur + (_mode == Mode.Closing ? -BlurRate : BlurRate) * (1.0f / TickRate), 0.0f, 1.0f);
            float step = PaneRate / TickRate;
            _leftPane = Math.Clamp(_leftPane + (_keyState >= 1 ? step : -step), 0.0f, 1.0f);
            _yPane = Math.Clamp(_yPane + (_keyState == 2 ? step : -step), 0.0f, 1.0f);
            _bottomPane = Math.Clamp(_bottomPane + (_keyState == 2 ? step : -step), 0.0f, 1.0f);
            _t = _t + 1.0f / TickRate;
            _toastTime = Math.Max(0.0f, _toastTime - 1.0f / TickRate);
            switch (_mode)
            {
                case Mode.Opening:
                    {
                        // Opening lerps from the mini camera to the target and fades in whichever
                        // layer matches the loaded content, then settles into Area or Universe.
                        float k = Math.Min(1.0f, _t / OpenTime);
                        _dist = Lerp(_fromDist, _toDist, k);
                        _fov = Lerp(_fromFov, CamFov, k);
                        if (_pair >= 0) _areaAlpha = k; else _universeAlpha = k;
                        if (k >= 1.0f) _mode = _pair >= 0 ? Mode.Area : Mode.Universe;
                        break;
                    }
                case Mode.Area:
                case Mode.Universe:
                    if (_menu != null || _typing)
                    {
                        MenuTick(input);
                    }
                    else
                    {
                        Interactive(input);
                    }
                    break;
                // The planet view zooms out while the frozen level view backs off to LeaveZoom
                // times its distance and fades.
                case Mode.ToUniverse:
                    {
                        float k = Math.Min(1.0f, _t / UniverseTime);
                        _areaAlpha = 1.0f - k;
                        _universeAlpha = k;
                        _dist = Lerp(_fromDist, _toDist, EaseOut(k));
                        _leaveDist = _leaveFrom * Lerp(1.0f, LeaveZoom, EaseOut(k));
                        if (k >= 1.0f) { _mode = Mode.Universe; _areaAlpha = 0.0f; }
                        break;
                    }
                // The mirror of ToUniverse: the frozen planet view closes in to 1/LeaveZoom of its
                // distance while the level fades in.
                case Mode.FromUniverse:
                    {
                        float k = Math.Min(1.0f, _t / UniverseTime);
                        _universeAlpha = 1.0f - k;
                        _areaAlpha = k;
                        _dist = Lerp(_fromDist, _toDist, EaseOut(k));
                        _leaveDist = _leaveFrom * Lerp(1.0f, 1.0f / LeaveZoom, EaseOut(k));
                        if (k >= 1.0f) { _mode = Mode.Area; _universeAlpha = 0.0f; }
                        break;
                    }
                // Glides the focus back to the player's room and keeps it selected, then hands
                // over to the normal close.
                case Mode.ClosePan:
                    {
                        float k = Math.Min(1.0f, _t / ClosePanTime);
                        _focus = Vector3.Lerp(_fromFocus, _toFocus, k);
                        Select(_playerRoom);
                        if (k >= 1.0f)
                        {
                            BeginClosing();
                        }
                        break;
                    }
                // Shrinks the distance and fov back to the mini camera and fades whichever layer
                // is showing; Close ends the session at k = 1.
                case Mode.Closing:
                    {
                        float k = Math.Min(1.0f, _t / CloseTime);
                        _dist = Lerp(_fromDist, _toDist, EaseOut(k));
                        _fov = Lerp(_fromFov, MiniFov, EaseOut(k));
                        if (_pair >= 0 && _mode != Mode.Universe && _universeAlpha <= 0.0f)
                        {
                            _areaAlpha = 1.0f - k;
                        }
                        else
                        {
                            _universeAlpha = 1.0f - k;
                        }
                        if (k >= 1.0f)
                        {
                            Close();
                        }
                        break;
                    }
            }
        }
        static float Lerp(float a, float b, float k) { return a + (b - a) * k; }
        /// <summary>
        /// Cubic ease-out: fast at first and settling at the end. For example, t = 0.5 gives 0.875.
        /// </summary>
        static float EaseOut(float t)
        {
            return 1.0f - (1.0f - t) * (1.0f - t) * (1.0f - t);
        }
        /// <summary>
        /// Each tick handles at most one of Report, Close and World, because each returns early.
        /// Legend, the look toggle and split cycling can happen on the same tick as camera
        /// movement. In the planet view the level-only actions are ignored.
        /// </summary>
        void Interactive(Input input)
        {
            bool uni = _mode == Mode.Universe;
            if (input.Legend)
            {
                _keyState = (_keyState + 1) % 3;
            }
            if (input.ToggleLook && !uni)
            {
                SetDetailed(!Detailed);
                DetailedChanged?.Invoke(Detailed);
                BuildDoors();
            }
            if (input.Up && !uni && _pair >= 0)
            {
                CycleSplits();
            }
            if (input.Report && !uni && _selected != null)
            {
                OpenReport();
                return;
            }
            if (input.Close)
            {
                RequestClose();
                return;
            }
            if (input.World)
            {
                if (uni)
                {
                    OpenPlanet();
                }
                else
                {
                    GoUniverse();
                }
                return;
            }
            // Only the strongest stick direction applies each tick, so diagonal input never
            // rotates on both axes. For example, rx = 0.3 and ry = -0.5 make rdRate 0.5 the
            // largest, so pitch drops by 1.5°.
            float rx = Dead(input.RotateX);
            float ry = Dead(input.RotateY);
            float ruRate = Math.Max(0.0f, ry);
            float rdRate = Math.Max(0.0f, -ry);
            float rlRate = Math.Max(0.0f, -rx);
            float rrRate = Math.Max(0.0f, rx);
            float rateMax = Math.Max(Math.Max(ruRate, rdRate), Math.Max(rlRate, rrRate));
            if (rateMax > 0.0f)
            {
                if (rateMax == ruRate)
                {
                    _pitch = _pitch + RotatePerTick * ruRate;
                }
                else if (rateMax == rdRate)
                {
                    _pitch = _pitch - RotatePerTick * rdRate;
                }
                else if (rateMax == rlRate)
                {
                    _yaw = _yaw - RotatePerTick * rlRate;
                }
                else
                {
                    _yaw = _yaw + RotatePerTick * rrRate;
                }
                _pitch = Math.Clamp(_pitch, MinPitch, MaxPitch);
            }
            // While one zoom direction is active it stays active for as long as its button is
            // held, even if the other is pressed too. From idle, ZoomIn wins.
            _zoomState = _zoomState == 1 ? (input.ZoomIn ? 1 : (input.ZoomOut ? 2 : 0)) : (_zoomState == 2 ? (input.ZoomOut ? 2 : (input.ZoomIn ? 1 : 0)) : (input.ZoomIn ? 1 : (input.ZoomOut ? 2 : 0)));
            float perTick = ZoomPerTick * (uni ? UniverseZoom : 1.0f);
            float min = uni ? MinUniverseDist : MinCamDist;
            float max = uni ? MaxUniverseDist : MaxCamDist;
            if (_zoomState == 1)
            {
                _dist = Math.Max(min, _dist - perTick);
            }
            else if (_zoomState == 2)
            {
                _dist = Math.Min(max, _dist + perTick);
            }
            float mx = Dead(input.MoveX);
            float my = Dead(input.MoveY);
            bool moving = mx != 0.0f || my != 0.0f;
            if (moving)
            {
                _forced = null;
                // Pan speed grows with distance. At _dist 350 a full stick moves 3 * 350 / 175 = 6
                // units per tick along the screen axes.
                _focus = _focus + (Right * mx + Up * my) * (MovePerTick * _dist / CamDist);
                Clamp(uni);
            }
            // The planet view always highlights the found planet nearest the screen centre and
            // glides onto it once the stick is released.
            if (uni)
            {
                SelectPlanet(NearestPlanet());
                if (!moving && _planet >= 0)
                {
                    Recentre(PlanetPos(_planet));
                }
                return;
            }
            // A forced room wins over the nearest one. The camera glides to the selection only
            // when the stick is idle.
            if (_forced != null)
            {
                Select(_forced);
            }
            else
            {
                Select(NearestRoom());
            }
            if (moving || _selected == null)
            {
                return;
            }
            Recentre(_selected.Centre);
            // The force is dropped once the focus is within 0.1 units of the forced room, so that
            // later panning selects freely again.
            if (_forced != null && (_focus - _forced.Centre).LengthSquared < 0.01f)
            {
                _forced = null;
            }
        }
        /// <summary>
        /// Moves the focus at most RecentrePerTick toward the target and snaps once it is closer.
        /// For example, a target 40 away is reached in 3 ticks (15, 15, 10).
        /// </summary>
        void Recentre(Vector3 to)
        {
            Vector3 d = to - _focus;
            float m = d.Length;
            _focus = m <= RecentrePerTick ? to : _focus + d / m * RecentrePerTick;
        }
        /// <summary>
        /// In the planet view the focus stays within a sphere of UniverseRadius. In the level view,
        /// a focus outside the Y slab first slides back along the view line to the slab face, so
        /// the point on screen stays where it is. Y is then clamped, and X/Z are pulled into the
        /// enclosing circle when it has a radius.
        /// </summary>
        void Clamp(bool universe)
        {
            if (universe)
            {
                Vector3 centre = UniverseCentre;
                float r = UniverseRadius;
                Vector3 off = _focus - centre;
                if (off.Length > r)
                {
                    _focus = centre + off.Normalized() * r;
                }
                return;
            }
            Vector3 view = -Back;
            if (_focus.Y > _slabMax || _focus.Y < _slabMin)
            {
                if (Math.Abs(view.Y) > 0.0001f)
                {
                    float wall = _focus.Y > _slabMax ? _slabMax : _slabMin;
                    // The view line is followed until Y equals the wall. For example, focus Y 10
                    // above a wall of 0, looking down with view.Y = -0.5, moves 20 units back
                    // along the view.
                    _focus = _focus - view * ((_focus.Y - wall) / view.Y);
                }
            }
            _focus.Y = Math.Clamp(_focus.Y, _slabMin, _slabMax);
            Vector2 flat = new Vector2(_focus.X, _focus.Z);
            Vector2 off2 = flat - _circleCentre;
            if (off2.Length > _circleRadius && _circleRadius > 0.0f)
            {
                flat = _circleCentre + off2.Normalized() * _circleRadius;
                _focus.X = flat.X;
                _focus.Z = flat.Y;
            }
        }
        /// <summary>
        /// Squared distance from p to the view line through the focus, i.e. how far p is from the
        /// screen centre, used for picking.
        /// </summary>
        float RayDistance(Vector3 p)
        {
            Vector3 view = -Back;
            Vector3 off = p - _focus;
            return (off - view * Vector3.Dot(off, view)).LengthSquared;
        }
        /// <summary>
        /// Picks the non-connector entry closest to the screen centre. The current selection gets a
        /// bias of 1, so near-ties do not flicker between rooms.
        /// </summary>
        Shown NearestRoom()
        {
            Shown best = null;
            float bestD = float.MaxValue;
            foreach (Shown s in _shown)
            {
                if (s.Part.IsConnector)
                {
                    continue;
                }
                float d = RayDistance(s.Centre) - (s == _selected ? 1.0f : 0.0f);
                if (d < bestD)
                {
                    bestD = d;
                    best = s;
                }
            }
            return best;
        }
        /// <summary>
        /// Only a real change rebuilds the title and doors; null is ignored.
        /// </summary>
        void Select(Shown room)
        {
            if (room == null || room == _selected)
            {
                return;
            }
            _selected = room;
            SetTitle();
            BuildDoors();
        }
        /// <summary>
        /// Turns the table offsets into world positions on the Y = 0 plane (see PlanetAt).
        /// </summary>
        static Vector3 PlanetPos(int p)
        {
            return new Vector3((PlanetAt[p].Item1 - 165) * PlanetSpread, 0.0f, (PlanetAt[p].Item2 - 61) * PlanetSpread);
        }
        Vector3 UniverseCentre { get { return new Vector3(0.0f, 0.0f, 0.0f); } }
        float UniverseRadius { get { return 420.0f; } }
        /// <summary>
        /// Only found planets are candidates; returns -1 when none is found.
        /// </summary>
        int NearestPlanet()
        {
            int best = -1;
            float bestD = float.MaxValue;
            for (int p = 0; p < 5; p++)
            {
                if (!PlanetFound(p))
                {
                    continue;
                }
                float d = RayDistance(PlanetPos(p));
                if (d < bestD)
                {
                    bestD = d;
                    best = p;
                }
            }
            return best;
        }
        /// <summary>
        /// The title is reset only when the planet changes.
        /// </summary>
        void SelectPlanet(int p)
        {
            if (p == _planet)
            {
                return;
            }
            _planet = p;
            SetTitle();
        }
        /// <summary>
        /// Highlights the current level's planet, or the player's planet when no level is loaded.
        /// It freezes the level camera in _leave fields so DrawArea keeps drawing it while it
        /// recedes, then starts the planet view at MinUniverseDist and zooms out. A -1 planet
        /// focuses planet 0.
        /// </summary>
        void GoUniverse()
        {
            _planet = _pair >= 0 ? _pair / 2 : _ownPlanet;
            _forced = null;
            Vector3 leaveFocus = _focus;
            float leaveFrom = _dist;
            float leaveDist = _dist;
            _leaveFocus = leaveFocus;
            _leaveFrom = leaveFrom;
            _leaveDist = leaveDist;
            Begin(Mode.ToUniverse);
            _focus = PlanetPos(Math.Max(0, _planet));
            _fromDist = MinUniverseDist;
            _toDist = UniverseDist;
            _dist = _fromDist;
            SetTitle();
            PlaySound?.Invoke(OpenSound);
        }
        /// <summary>
        /// Ignored unless the highlighted planet has a visited room. It loads that planet's level
        /// and starts at the player's room, or otherwise at the non-connector nearest the middle of
        /// the level bounds. It then zooms in from MaxCamDist while the frozen planet view closes
        /// in behind.
        /// </summary>
        void OpenPlanet()
        {
            if (_planet < 0 || !AnyRoomVisited(_planet))
            {
                return;
            }
            Vector3 leaveFocus = _focus;
            float leaveFrom = _dist;
            float leaveDist = _dist;
            _leaveFocus = leaveFocus;
            _leaveFrom = leaveFrom;
            _leaveDist = leaveDist;
            // LoadPair reselects nothing, so the stale selection is cleared before the entry is
            // chosen.
            LoadPair(_planet * 2);
            _selected = null;
            Shown entry = _playerRoom;
            if (entry == null)
            {
                Vector3 mid = new Vector3(_circleCentre.X, (_slabMin + _slabMax) / 2.0f, _circleCentre.Y);
                entry = _shown.Where(delegate (Shown s) { return !s.Part.IsConnector; })
                    .OrderBy(delegate (Shown s) { return (s.Centre - mid).LengthSquared; }).FirstOrDefault();
            }
            _selected = entry;
            BuildDoors();
            _focus = entry?.Centre ?? Vector3.Zero;
            _fromDist = MaxCamDist;
            _toDist = CamDist;
            _dist = _fromDist;
            Begin(Mode.FromUniverse);
            SetTitle();
            PlaySound?.Invoke(OpenSound);
        }
        /// <summary>
        /// Takes pixel coordinates and converts them to virtual units; kind 0 is press, 1 is move,
        /// 2 is release. It only reacts in Area and Universe, and a menu takes priority. A drag
        /// rotates, and a release after little travel is a tap: first on the buttons, then on a
        /// planet or a room face.
        /// </summary>
        public void Touch(float x, float y, int kind)
        {
            if (_mode != Mode.Area && _mode != Mode.Universe)
            {
                return;
            }
            float ux = x / _scale;
            float uy = y / _scale;
            if (MenuTouch(ux, uy, kind))
            {
                return;
            }
            if (kind == 0)
            {
                _dragging = true;
                _downX = _lastX = ux;
                _downY = _lastY = uy;
                _travel = 0.0f;
                return;
            }
            if (!_dragging)
            {
                return;
            }
            float dx = ux - _lastX;
            float dy = uy - _lastY;
            _lastX = ux;
            _lastY = uy;
            _travel = _travel + Math.Abs(dx) + Math.Abs(dy);
            if (kind == 1)
            {
                // Dragging rotates by 0.6° per virtual unit; dragging up tilts the view upward.
                _yaw = _yaw + dx * 0.6f;
                _pitch = Math.Clamp(_pitch - dy * 0.6f, MinPitch, MaxPitch);
                return;
            }
            _dragging = false;
            // More than 4 units of movement makes the release a drag, not a tap.
            if (_travel > 4.0f)
            {
                return;
            }
            if (Hit(_exitRect, ux, uy))
            {
                RequestClose();
                return;
            }
            if (Hit(_worldRect, ux, uy))
            {
                if (_mode == Mode.Universe)
                {
                    OpenPlanet();
                }
                else
                {
                    GoUniverse();
                }
                return;
            }
            if (Hit(_legendRect, ux, uy))
            {
                _keyState = (_keyState + 1) % 3;
                return;
            }
            Cam cam = Camera(_dist);
            if (_mode == Mode.Universe)
            {
                for (int p = 0; p < 5; p++)
                {
                    if (!PlanetFound(p))
                    {
                        continue;
                    }
                    Vector3 v = cam.View(PlanetPos(p));
                    if (v.Z >= -Near)
                    {
                        continue;
                    }
                    Vector2 at = cam.Screen(v);
                    // Hit radius is the planet's projected half size, the same size Billboard
                    // draws.
                    float r = (PlanetSize / 2.0f) / -v.Z * cam.F;
                    if ((at - new Vector2(ux, uy)).Length <= r)
                    {
                        _focus = PlanetPos(p);
                        SelectPlanet(p);
                        return;
                    }
                }
                return;
            }
            Shown hit = PickAt(cam, new Vector2(ux, uy));
            if (hit != null)
            {
                _forced = hit;
            }
        }
        /// <summary>
        /// Edges count as inside.
        /// </summary>
        static bool Hit((float X, float Y, float X2, float Y2) r, float x, float y)
        {
            return x >= r.X && x <= r.X2 && y >= r.Y && y <= r.Y2;
        }
        /// <summary>
        /// Returns the non-connector entry whose visible triangle under the point is nearest the
        /// camera. View Z is negative in front, so the largest average Z wins. Triangles with any
        /// vertex past the near plane are skipped, not clipped.
        /// </summary>
        Shown PickAt(Cam cam, Vector2 at)
        {
            Shown best = null;
            float bestZ = float.MinValue;
            foreach (Shown s in _shown)
            {
                if (s.Part.IsConnector)
                {
                    continue;
                }
                MapGeometry g = s.Part.Nav;
                for (int pi = 0; pi < g.Polys.Count; pi++)
                {
                    if (!s.Draws(pi))
                    {
                        continue;
                    }
                    MapGeometry.Poly poly = g.Polys[pi];
                    Vector3 a = cam.View(g.Points[g.Indices[poly.Start]] + s.Offset);
                    for (int i = 1; i + 1 < poly.Count; i++)
                    {
                        Vector3 b = cam.View(g.Points[g.Indices[poly.Start + i]] + s.Offset);
                        Vector3 c = cam.View(g.Points[g.Indices[poly.Start + i + 1]] + s.Offset);
                        if (a.Z >= -Near || b.Z >= -Near || c.Z >= -Near)
                        {
                            continue;
                        }
                        if (!InsideTri(at, cam.Screen(a), cam.Screen(b), cam.Screen(c)))
                        {
                            continue;
                        }
                        float depth = (a.Z + b.Z + c.Z) / 3.0f;
                        if (depth > bestZ)
                        {
                            bestZ = depth;
                            best = s;
                        }
                    }
                }
            }
            return best;
        }
        /// <summary>
        /// Point-in-triangle by signs: the point is inside when the three edge tests do not
        /// disagree. A zero counts with either side, so points on an edge are inside for either
        /// winding.
        /// </summary>
        static bool InsideTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Sign(p, a, b);
            float d2 = Sign(p, b, c);
            float d3 = Sign(p, c, a);
            bool neg = d1 < 0.0f || d2 < 0.0f || d3 < 0.0f;
            bool pos = d1 > 0.0f || d2 > 0.0f || d3 > 0.0f;
            return !(neg && pos);
        }
        /// <summary>
        /// 2D cross product of (p - b) and (a - b); its sign tells which side of line a-b p lies
        /// on.
        /// </summary>
        internal static float Sign(Vector2 p, Vector2 a, Vector2 b)
        {
            return (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
        }
        /// <summary>
        /// Changes on every tick while open and on open/close, so a host caching builds by this key
        /// rebuilds once per tick.
        /// </summary>
        public (int, int, int, bool) BuildKey(int width, int height)
        {
            return (width, height, _tick, IsOpen);
        }
        /// <summary>
        /// Always clears both lists, so a closed map draws nothing. Layers with zero alpha are
        /// skipped. The panes and menus go to Overlay, and _out is restored afterwards.
        /// </summary>
        public void Build(int width, int height)
        {
            DrawList.Clear();
            Overlay.Clear();
            _out = DrawList;
            // Layout is in a virtual space 192 units tall. For example, 1280x720 gives _scale 3.75
            // and _w ≈ 341.3.
            _scale = height / 192.0f;
            _w = width / _scale;
            if (!IsOpen)
            {
                return;
            }
            if (Blur > 0.0f)
            {
                DrawList.Quad(_blurTex, 0.0f, 0.0f, width, height, 0.0f, 1.0f, 1.0f, 0.0f, 1.0f, 1.0f, 1.0f, Blur, UiBlend.Alpha);
            }
            if (_areaAlpha > 0.0f && _pair >= 0)
            {
                DrawArea();
            }
            if (_universeAlpha > 0.0f)
            {
                DrawUniverse();
            }
            _out = Overlay;
            DrawPanes();
            DrawReport(PanelAlpha);
            _out = DrawList;
        }
        /// <summary>
        /// Fades the panes with the open and close animations; fully opaque otherwise.
        /// </summary>
        float PanelAlpha
        {
            get
            {
                switch (_mode)
                {
                    case Mode.Opening:
                        return Math.Min(1.0f, _t / OpenTime);
                    case Mode.Closing:
                        return 1.0f - Math.Min(1.0f, _t / CloseTime);
                    default:
                        return 1.0f;
                }
            }
        }
        /// <summary>
        /// Painter's algorithm: room faces, doors and icons are gathered with their view depth and
        /// sorted from most negative (farthest) to nearest. Face triangles are batched and flushed
        /// before each icon so icons keep their place in the order. Door models are drawn after all
        /// faces, and the player marker last. During ToUniverse the frozen outgoing camera is used.
        /// </summary>
        void DrawArea()
        {
            bool tiling = _mode == Mode.ToUniverse;
            float dist = tiling ? _leaveDist : _dist;
            Cam cam = tiling ? Camera(_leaveFocus, dist) : Camera(_dist);
            float al = _areaAlpha;
            _items.Clear();
            _faces.Clear();
            _icons.Clear();
            foreach (Shown s in _shown)
            {
                // Detail geometry has no piece table. It is drawn only by the whole-room entry
                // (Piece < 0), while nav geometry is split between entries by Draws.
                MapGeometry g = Detailed && s.Part.Detail != null ? s.Part.Detail : s.Part.Nav;
                for (int pi = 0; pi < g.Polys.Count; pi++)
                {
                    if (g == s.Part.Nav ? !s.Draws(pi) : s.Piece >= 0)
                    {
                        continue;
                    }
                    MapGeometry.Poly poly = g.Polys[pi];
                    Vector3 centre = Vector3.Zero;
                    for (int i = 0; i < poly.Count; i++)
                    {
                        centre = centre + g.Points[g.Indices[poly.Start + i]];
                    }
                    // Depth is taken at the polygon's vertex average, shifted into the half's
                    // position.
                    centre = centre / poly.Count + s.Offset;
                    _items.Add(new Item { Depth = cam.View(centre).Z, Kind = 0, Index = _faces.Count });
                    _faces.Add((s, g, pi));
                }
            }
            for (int i = 0; i < _doors.Count; i++)
            {
                _items.Add(new Item { Depth = cam.View(_doors[i].At).Z, Kind = 1, Index = i });
            }
            // Scales icons and the marker with distance so they keep about the same size on
            // screen.
            float distFactor = dist / MinCamDist;
            foreach (Shown s in _shown)
            {
                foreach ((Vector3 at, int artifact) in s.Teleporters)
                {
                    _items.Add(new Item { Depth = cam.View(at + s.Offset).Z, Kind = 2, Index = _icons.Count });
                    _icons.Add((at + s.Offset, _others[artifact], IconSize * distFactor, al));
                }
            }
            _items.Sort(delegate (Item a, Item b) { return a.Depth.CompareTo(b.Depth); });
            if (_door == null)
            {
                _door = PauseMap.SmallModel.Load("hud/Door_NAV_Model.bin", Log);
            }
            // Triangle wave 0 → 1 → 0 over PulsePeriod. For example, at 0.5 s: 0.5 ≥ 0.375, so
            // pulse = (0.75 - 0.5) / 0.375 ≈ 0.67.
            float pulse = _time % PulsePeriod;
            pulse = pulse < PulsePeriod / 2.0f ? pulse / (PulsePeriod / 2.0f) : (PulsePeriod - pulse) / (PulsePeriod / 2.0f);
            List<UiVertex> verts = new List<UiVertex>();
            foreach (Item it in _items)
            {
                if (it.Kind == 0)
                {
                    (Shown s, MapGeometry g, int pi) = _faces[it.Index];
                    // The highlight is dropped while leaving for the planet view.
                    bool sel = s == _selected && _mode != Mode.ToUniverse;
                    Vector4 surface = sel ? SurfSelect : new Vector4(SurfVisited.X, SurfVisited.Y, SurfVisited.Z, AlphaSurface);
                    Vector4 line = sel ? OutlineSelect : new Vector4(OutlineVisited.X, OutlineVisited.Y, OutlineVisited.Z, AlphaOutline);
                    if (s == _playerRoom)
                    {
                        surface = Vector4.Lerp(surface, FlashColour, pulse);
                        line = Vector4.Lerp(line, FlashColour, pulse);
                    }
                    // The layer fade is applied last, after any flash lerp.
                    surface.W = surface.W * al;
                    line.W = line.W * al;
                    Face(verts, cam, s, g, pi, surface, line);
                }
                else if (it.Kind == 2)
                {
                    // Pending faces must reach the list before the icon, or the icon would draw
                    // under faces that lie in front of it.
                    Flush(verts);
                    (Vector3 at, int tex, float size, float alpha) = _icons[it.Index];
                    Billboard(cam, at, tex, size, 1.0f, alpha);
                }
            }
            Flush(verts);
            if (_door != null)
            {
                foreach (Item it in _items)
                {
                    if (it.Kind == 1)
                    {
                        (Vector3 At, Matrix3 Basis, Vector3 Colour) door = _doors[it.Index];
                        Small(cam, _door, door.At, door.Basis, 1.0f, door.Colour, al);
                    }
                }
            }
            // The marker is drawn only when viewing the player's own level.
            if (_pair == _ownPair && _playerRoom != null)
            {
                if (_marker == null)
                {
                    _marker = PauseMap.SmallModel.Load("hud/PlayerPos_NAV_Model.bin", Log);
                }
                if (_marker != null)
                {
                    // k moves smoothly between 0 and 1, starting at 0 when the map opens, making
                    // the marker bob in size.
                    float k = 0.5f * (1.0f + (float)Math.Sin(5.0f * _time - MathHelper.PiOver2));
                    // The distance factor is capped at MarkerCap before the bob is applied. For
                    // example, at dist 175 the factor is 3.5, so size ranges from 1.25 * 3.5 *
                    // 0.75 ≈ 3.28 to 4.375.
                    float size = 1.25f * Math.Min(distFactor, MarkerCap) * (PulsePeriod + ClosePanTime * k);
                    Vector3 pos = _playerPos;
                    Small(cam, _marker, pos, PauseMap.Basis(_info.Facing, _info.Up), size, null, al);
                }
            }
        }
        /// <summary>
        /// Sends the batched triangles to the current target and empties the batch for reuse.
        /// </summary>
        void Flush(List<UiVertex> verts)
        {
            if (verts.Count == 0)
            {
                return;
            }
            _out.Triangles(verts);
            verts.Clear();
        }
        /// <summary>
        /// Transforms one polygon to view space and shades it by how much it faces the camera.
        /// Collision geometry uses its stored normal; other geometry uses the cross product of its
        /// first three view vertices. The fill is clipped to the near plane and fanned into
        /// triangles, and the outline draws only the crease edges from Outline, each clipped on its
        /// own.
        /// </summary>
        void Face(List<UiVertex> verts, Cam cam, Shown s, MapGeometry g, int pi, Vector4 surf, Vector4 line)
        {
            MapGeometry.Poly poly = g.Polys[pi];
            _clip.Clear();
            for (int i = 0; i < poly.Count; i++)
            {
                _clip.Add(cam.View(g.Points[g.Indices[poly.Start + i]] + s.Offset));
            }
            Vector3 cross;
            if (g.IsCollision)
            {
                // The stored normal is projected onto the camera axes and negated for collision
                // geometry.
                cross = -new Vector3(Vector3.Dot(poly.Normal, cam.X), Vector3.Dot(poly.Normal, cam.Y), Vector3.Dot(poly.Normal, cam.Z));
            }
            else
            {
                cross = poly.Count >= 3 ? Vector3.Cross(_clip[1] - _clip[0], _clip[2] - _clip[0]) : Vector3.UnitZ;
            }
            float shade = ShadeConstant;
            if (cross.LengthSquared > 0.000000000001f)
            {
                // Positive view Z means the face points toward the camera, which looks down -Z. A
                // face square-on gets 0.4 + 0.4 = 0.8.
                shade = shade + ShadeLinear * Math.Max(0.0f, cross.Normalized().Z);
            }
            Vector4 face = new Vector4(surf.X * shade, surf.Y * shade, surf.Z * shade, surf.W);
            // Nearly transparent fills are skipped, and so are the outlines below.
            if (face.W > 0.004f)
            {
                ClipNear(_clip, _clipOut);
                if (_clipOut.Count >= 3)
                {
                    Vector2 a = cam.Screen(_clipOut[0]);
                    for (int i = 1; i + 1 < _clipOut.Count; i++)
                    {
                        verts.Add(V(a, face));
                        verts.Add(V(cam.Screen(_clipOut[i]), face));
                        verts.Add(V(cam.Screen(_clipOut[i + 1]), face));
                    }
                }
            }
            if (line.W <= 0.004f)
            {
                return;
            }
            List<(int, int)> crease = Outline(g)[pi];
            foreach ((int p1, int p2) in crease)
            {
                Vector3 a = cam.View(g.Points[p1] + s.Offset);
                Vector3 b = cam.View(g.Points[p2] + s.Offset);
                // Edges wholly behind the near plane are dropped. Otherwise the hidden end is
                // moved to Z = -Near by the lerp factor (end.Z + Near) / (end.Z - hidden.Z).
                if (a.Z >= -Near && b.Z >= -Near)
                {
                    continue;
                }
                if (a.Z >= -Near)
                {
                    a = Vector3.Lerp(b, a, (b.Z + Near) / (b.Z - a.Z));
                }
                else if (b.Z >= -Near)
                {
                    b = Vector3.Lerp(a, b, (a.Z + Near) / (a.Z - b.Z));
                }
                Line(verts, cam.Screen(a), cam.Screen(b), LineWidth, line);
            }
        }
        /// <summary>
        /// Sutherland–Hodgman clip against the plane Z = -Near. Each edge keeps its start when that
        /// start is in front, and adds the crossing point when the edge crosses the plane. A
        /// polygon wholly behind gives an empty list.
        /// </summary>
        static void ClipNear(List<Vector3> poly, List<Vector3> output)
        {
            output.Clear();
            for (int i = 0; i < poly.Count; i++)
            {
                Vector3 prev = poly[i];
                Vector3 cur = poly[(i + 1) % poly.Count];
                bool prevIn = prev.Z <= -Near;
                bool curIn = cur.Z <= -Near;
                if (prevIn)
                {
                    output.Add(prev);
                }
                if (prevIn != curIn)
                {
                    output.Add(Vector3.Lerp(prev, cur, (prev.Z + Near) / (prev.Z - cur.Z)));
                }
            }
        }
        /// <summary>
        /// Finds, per polygon, the edges worth outlining; the result is cached per geometry.
        /// Collision geometry comes with its crease list. For other geometry, an edge is left out
        /// when another polygon sharing it has nearly the same normal (dot &gt; 0.99, within about
        /// 8°), so that only creases and borders draw.
        /// </summary>
        List<(int, int)>[] Outline(MapGeometry g)
        {
            List<(int, int)>[] result;
            if (_outlines.TryGetValue(g, out result))
            {
                return result;
            }
            result = new List<(int, int)>[g.Polys.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new List<(int, int)>();
            }
            if (g.IsCollision)
            {
                foreach ((int p1, int p2, int face) in g.Creases)
                {
                    result[face].Add((p1, p2));
                }
            }
            else
            {
                Vector3[] normals = new Vector3[g.Polys.Count];
                // Edges are keyed by quantized positions rather than indices, so neighbours that
                // repeat a vertex under separate indices still match.
                Dictionary<(long, long), List<int>> faces = new Dictionary<(long, long), List<int>>();
                for (int i = 0; i < g.Polys.Count; i++)
                {
                    MapGeometry.Poly poly = g.Polys[i];
                    if (poly.Count >= 3)
                    {
                        Vector3 a = g.Points[g.Indices[poly.Start]];
                        Vector3 n = Vector3.Cross(g.Points[g.Indices[poly.Start + 1]] - a, g.Points[g.Indices[poly.Start + 2]] - a);
                        // Degenerate polygons get a zero normal, which never passes the 0.99 test.
                        normals[i] = n.LengthSquared > 1e-12f ? n.Normalized() : Vector3.Zero;
                    }
                    for (int k = 0; k < poly.Count; k++)
                    {
                        (long, long) key = Edge(g.Points[g.Indices[poly.Start + k]], g.Points[g.Indices[poly.Start + (k + 1) % poly.Count]]);
                        List<int> list;
                        if (!faces.TryGetValue(key, out list))
                        {
                            faces[key] = list = new List<int>();
                        }
                        list.Add(i);
                    }
                }
                for (int pi = 0; pi < g.Polys.Count; pi++)
                {
                    MapGeometry.Poly poly = g.Polys[pi];
                    for (int i = 0; i < poly.Count; i++)
                    {
                        int p1 = g.Indices[poly.Start + i];
                        int p2 = g.Indices[poly.Start + (i + 1) % poly.Count];
                        bool coplanar = faces[Edge(g.Points[p1], g.Points[p2])].Any(
                            delegate (int q) { return q != pi && Vector3.Dot(normals[q], normals[pi]) > 0.99f; });
                        if (!coplanar)
                        {
                            result[pi].Add((p1, p2));
                        }
                    }
                }
            }
            _outlines[g] = result;
            return result;
        }
        /// <summary>
        /// Sorting the two hashes makes the key the same in either direction.
        /// </summary>
        internal static (long, long) Edge(Vector3 a, Vector3 b)
        {
            long ca = Hash(a);
            long cb = Hash(b);
            return ca < cb ? (ca, cb) : (cb, ca);
        }
        /// <summary>
        /// Rounds each coordinate to 1/64 unit before mixing, so points that differ only by float
        /// noise give the same value.
        /// </summary>
        internal static long Hash(Vector3 v)
        {
            return (long)MathF.Round(v.X * 64.0f) * 73856093L ^ (long)MathF.Round(v.Y * 64.0f) * 19349663L ^ (long)MathF.Round(v.Z * 64.0f) * 83492791L;
        }
        /// <summary>
        /// Draws a small triangle-list model placed at pos with the given basis and scale.
        /// Triangles reaching past the near plane, and degenerate ones, are dropped. For materials
        /// whose Culling is CullingMode.Neither, triangles facing away (n.Z ≤ 0) are dropped too.
        /// The rest are lit 0.8..1.0 by facing and sorted far to near. A given colour replaces the
        /// model's per-triangle colours.
        /// </summary>
        void Small(Cam cam, PauseMap.SmallModel model, Vector3 pos, Matrix3 rot, float size,
            Vector3? colour, float alpha)
        {
            _smallTris.Clear();
            // Scales the model point, applies the basis as a row-vector product, then moves it to
            // pos before the view transform.
            Vector3 W(Vector3 p) { return cam.View(pos + p * size * rot); }
            for (int i = 0; i + 2 < model.Corners.Count; i += 3)
            {
                Vector3 a = W(model.Corners[i]);
                Vector3 b = W(model.Corners[i + 1]);
                Vector3 c = W(model.Corners[i + 2]);
                if (a.Z >= -Near || b.Z >= -Near || c.Z >= -Near)
                {
                    continue;
                }
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.LengthSquared < 1e-12f)
                {
                    continue;
                }
                n.Normalize();
                if (model.Model.Materials[model.Materials[i / 3]].Culling == MphRead.CullingMode.Neither &&
                    n.Z <= 0.0f)
                {
                    continue;
                }
                Vector3 baked = colour ?? model.Colours[i / 3];
                Vector3 lit = baked * (0.8f + 0.2f * Math.Abs(n.Z));
                _smallTris.Add(((a.Z + b.Z + c.Z) / 3.0f, cam.Screen(a), cam.Screen(b), cam.Screen(c),
                    new Vector4(lit, alpha)));
            }
            _smallTris.Sort(delegate ((float D, Vector2 A, Vector2 B, Vector2 C, Vector4 Colour) p,
                (float D, Vector2 A, Vector2 B, Vector2 C, Vector4 Colour) q) { return p.D.CompareTo(q.D); });
            List<UiVertex> verts = new List<UiVertex>(_smallTris.Count * 3);
            foreach ((float d, Vector2 a, Vector2 b, Vector2 c, Vector4 k) in _smallTris)
            {
                verts.Add(V(a, k));
                verts.Add(V(b, k));
                verts.Add(V(c, k));
            }
            _out.Triangles(verts);
        }
        /// <summary>
        /// Draws a square sprite with its size scaled by perspective. For example, size 10 at view
        /// Z -100 with F 125 gives half-width 5 / 100 * 125 = 6.25.
        /// </summary>
        void Billboard(Cam cam, Vector3 pos, int tex, float size, float bright, float alpha)
        {
            Vector3 v = cam.View(pos);
            if (v.Z >= -Near)
            {
                return;
            }
            Vector2 at = cam.Screen(v);
            float r = size / 2.0f / -v.Z * cam.F;
            Rect(tex, at.X - r, at.Y - r, at.X + r, at.Y + r, bright, bright, bright, alpha);
        }
        /// <summary>
        /// Uniform points on a sphere: a uniform Z in [-1, 1] with a uniform angle. Radius 6000
        /// puts them far beyond any camera distance.
        /// </summary>
        static Vector3[] MakeStars()
        {
            Random r = new Random(1443);
            Vector3[] stars = new Vector3[400];
            for (int i = 0; i < stars.Length; i++)
            {
                float z = (float)r.NextDouble() * 2.0f - 1.0f;
                float a = (float)r.NextDouble() * MathHelper.TwoPi;
                float d = (float)Math.Sqrt(1.0f - z * z);
                stars[i] = new Vector3(d * (float)Math.Cos(a), z, d * (float)Math.Sin(a)) * 6000;
            }
            return stars;
        }
        /// <summary>
        /// Stars are placed around the focus, so they turn with the camera but never move closer.
        /// Found planets are drawn far to near. The highlighted one is at full brightness with a
        /// ring, and the player's planet pulses in alpha. During FromUniverse the frozen outgoing
        /// planet view is drawn.
        /// </summary>
        void DrawUniverse()
        {
            bool falling = _mode == Mode.FromUniverse;
            Vector3 focus = falling ? _leaveFocus : _focus;
            Cam cam = Camera(focus, falling ? _leaveDist : _dist);
            List<UiVertex> stars = new List<UiVertex>();
            for (int i = 0; i < Stars.Length; i++)
            {
                Vector3 v2 = cam.View(Stars[i] + focus);
                if (v2.Z >= -Near)
                {
                    continue;
                }
                Vector2 at = cam.Screen(v2);
                // Stars off screen are culled, with a 2-unit margin.
                if (at.X < -2 || at.X > _w + 2 || at.Y < -2 || at.Y > 194.0f)
                {
                    continue;
                }
                // Brightness and size follow fixed patterns on the index, so each star looks the
                // same every frame.
                float bri = 0.35f + 0.65f * ((i * 37) % 11) / 10.0f;
                float size = 0.35f + 0.25f * ((i * 13) % 3);
                Vector4 c = new Vector4(0.75f * bri, 0.85f * bri, 1.0f * bri, _universeAlpha);
                // A star is a line as long as it is wide, i.e. a small square.
                Line(stars, at - new Vector2(size / 2, 0), at + new Vector2(size / 2, 0), size, c);
            }
            if (stars.Count > 0)
            {
                _out.Triangles(stars);
            }
            List<int> order = Enumerable.Range(0, 5).Where(PlanetFound)
                .OrderBy(delegate (int p) { return cam.View(PlanetPos(p)).Z; }).ToList();
            // Cosine pulse from 1 down to 0 and back over PulsePeriod, so the player's planet dims
            // between 0.55 and 1.0 alpha.
            float pulse = 0.5f + 0.5f * (float)Math.Cos(_time * 2.0f * MathHelper.Pi / PulsePeriod);
            foreach (int p in order)
            {
                bool hot = p == _planet;
                float it = _universeAlpha * (p == _ownPlanet ? 0.55f + 0.45f * pulse : 1.0f);
                Billboard(cam, PlanetPos(p), _planetTex[p], PlanetSize, hot ? 1.0f : 0.55f, it);
                if (!hot)
                {
                    continue;
                }
                Vector3 v = cam.View(PlanetPos(p));
                if (v.Z >= -Near)
                {
                    continue;
                }
                Vector2 at = cam.Screen(v);
                // The ring has a fixed world radius and is projected with the planet's depth, so
                // it scales with zoom; it is drawn as 48 line segments.
                float r = 117.8f / -v.Z * cam.F;
                List<UiVertex> ring = new List<UiVertex>();
                Vector4 col = OutlineSelect;
                col.W = _universeAlpha;
                for (int i = 0; i < 48; i++)
                {
                    float a1 = i / 48.0f * MathHelper.TwoPi;
                    float a2 = (i + 1) / 48.0f * MathHelper.TwoPi;
                    Line(ring, at + r * new Vector2((float)Math.Cos(a1), (float)Math.Sin(a1)),
                        at + r * new Vector2((float)Math.Cos(a2), (float)Math.Sin(a2)), 0.8f, col);
                }
                _out.Triangles(ring);
            }
        }
        /// <summary>
        /// Draws the title, the A/B/Y buttons, split and report hints, the legend and the control
        /// row. It also records the hit rectangles of the exit, world and legend buttons each
        /// frame, so taps follow the sliding panes.
        /// </summary>
        void DrawPanes()
        {
            float a = PanelAlpha;
            if (a <= 0.0f)
            {
                return;
            }
            if (_title.Length > 0)
            {
                Text(_title, _w / 2.0f, Top, 2, TitleK, LabelColour, a);
            }
            // The planet labels apply during and after the switch to the planet view, and whenever
            // no level is loaded.
            bool uni = _mode == Mode.ToUniverse || _mode == Mode.Universe || _pair < 0;
            string prev = uni ? "LEVEL MAP" : "SYSTEM MAP";
            // In the planet view the level button is hidden when the highlighted planet has
            // nothing visited, because OpenPlanet would do nothing.
            bool back = !uni || (_planet >= 0 && AnyRoomVisited(_planet));
            float wp = KeyLabelWidth("A", prev);
            _worldRect = (_w - Side - wp, 15.0f, _w - Side, 25.0f);
            if (back)
            {
                KeyLabel("A", prev, _w - Side - wp, 19.0f, a);
            }
            if (!uni)
            {
                DrawSlots(_w - Side - 12.0f, 44.0f, a);
            }
            // The left pane slides 120 units off the left edge and stops being drawn once it is
            // nearly gone.
            float paneX = Side - 120.0f * EaseInOut(_leftPane);
            _exitRect = (paneX, 15.0f, paneX + 40.0f, 25.0f);
            if (paneX > -110.0f)
            {
                KeyLabel("B", "EXIT", paneX, 19.0f, a);
                if (!uni)
                {
                    DrawLegend(paneX, 34.0f, a);
                }
            }
            // The key row slides down from 168 to 202, past the bottom of the 192-unit screen.
            float paneY = 168.0f + 34.0f * EaseInOut(_yPane);
            _legendRect = (YPaneX, paneY - 3.0f, YPaneX + KeyLabelWidth("Y", "KEY/LEGEND"), paneY + 7.0f);
            KeyLabel("Y", "KEY/LEGEND", YPaneX, paneY, a);
            if (!uni)
            {
                float x = YPaneX + KeyLabelWidth("Y", "KEY/LEGEND") + 12.0f;
                string spl = "SPLITS " + SplitsState;
                KeyLabel("D-UP", spl, x, paneY, a);
                KeyLabel("L3/R3", "REPORT", x + KeyLabelWidth("D-UP", spl) + 12.0f, paneY, a);
            }
            // The control row slides from 183 to 203, then is laid out centred as three key/label
            // groups 16 units apart.
            float paneBottom = 183.0f + 20.0f * EaseInOut(_bottomPane);
            string[] keys = new string[] { "R STICK", "L STICK", "L/R" };
            string[] labels = new string[] { "ROTATE", "MOVE", "ZOOM" };
            float wb = 0.0f;
            for (int i = 0; i < 3; i++)
            {
                wb = wb + KeyLabelWidth(keys[i], labels[i]) + (i < 2 ? 16.0f : 0.0f);
            }
            float xb = (_w - wb) / 2.0f;
            for (int i = 0; i < 3; i++)
            {
                KeyLabel(keys[i], labels[i], xb, paneBottom, a);
                xb = xb + KeyLabelWidth(keys[i], labels[i]) + 16.0f;
            }
        }
        /// <summary>
        /// Smoothstep: eases in and out, e.g. 0.25 → 0.156.
        /// </summary>
        static float EaseInOut(float t)
        {
            return t * t * (3.0f - 2.0f * t);
        }
        /// <summary>
        /// Width of KeyLabel's output: the key, a 5-unit gap, and the label, all at TextK.
        /// </summary>
        float KeyLabelWidth(string key, string label)
        {
            return (_font.Measure(key) + 5.0f + _font.Measure(label)) * TextK;
        }
        void KeyLabel(string key, string label, float x, float y, float a)
        {
            Text(key, x, y, 0, TextK, KeyColour, a);
            Text(label, x + (_font.Measure(key) + 5.0f) * TextK, y, 0, TextK, LabelColour, a);
        }
        /// <summary>
        /// One legend row every 6.5 units. Beam labels show "???" until the matching weapon bit is
        /// set in _info.Weapons. The green swatch row matches OpenDoor. Special rows draw their
        /// icon 2.5 units larger on each side.
        /// </summary>
        void DrawLegend(float x, float top, float a)
        {
            float lx = x + 5.0f + 3.0f;
            float y = top;
            foreach ((int b, int k) in BeamRows)
            {
                bool held = (_info.Weapons & (1 << (b - 1))) != 0;
                string text = held ? Hud('B', b).ToUpperInvariant() : "???";
                Rect(_doorKeys[k], x, y, x + PlanetSpread - 1.0f, y + PlanetSpread - 1.0f, 1, 1, 1, a);
                Text(text, lx, y, 0, LegendK, LabelColour, a);
                y = y + 6.5f;
            }
            Rect(-1, x + 0.5f, y + 0.5f, x + PlanetSpread - 1.0f - 0.5f,
                y + PlanetSpread - 1.0f - 0.5f, OpenDoor.X, OpenDoor.Y, OpenDoor.Z, a);
            Text("OPENED", lx, y, 0, LegendK, LabelColour, a);
            y = y + 6.5f;
            foreach ((int b, bool special, int k) in OtherRows)
            {
                string text = Hud('M', b).ToUpperInvariant();
                if (special)
                {
                    Rect(_others[k], x - 2.5f, y - 2.5f, x + PlanetSpread - 1.0f + 2.5f,
                        y + PlanetSpread - 1.0f + 2.5f, 1, 1, 1, a);
                }
                else
                {
                    Rect(_doorKeys[k], x, y, x + PlanetSpread - 1.0f, y + PlanetSpread - 1.0f, 1, 1, 1, a);
                }
                Text(text, lx, y, 0, LegendK, LabelColour, a);
                y = y + 6.5f;
            }
        }
        /// <summary>
        /// Draws a w by h texture scaled by TextK and centred on (cx, cy).
        /// </summary>
        void Centred(int tex, float cx, float cy, int w, int h, float a)
        {
            Rect(tex, cx - w * TextK / 2.0f, cy - h * TextK / 2.0f,
                cx + w * TextK / 2.0f, cy + h * TextK / 2.0f, 1, 1, 1, a);
        }
        /// <summary>
        /// Turns a virtual-unit point into a pixel vertex with no texture coordinates.
        /// </summary>
        UiVertex V(Vector2 p, Vector4 c)
        {
            return new UiVertex(p.X * _scale, p.Y * _scale, 0, 0, c.X, c.Y, c.Z, c.W);
        }
        /// <summary>
        /// Coordinates are in virtual units and scaled to pixels, with the texture spanning the
        /// full 0..1 range.
        /// </summary>
        void Rect(int tex, float x0, float y0, float x1, float y1, float r, float g, float b, float a)
        {
            _out.Quad(tex, x0 * _scale, y0 * _scale, x1 * _scale, y1 * _scale, 0.0f, 0.0f, 1.0f, 1.0f, r, g, b, a, UiBlend.Alpha);
        }
        /// <summary>
        /// Draws a segment as a quad of two triangles, offset half the width on each side of the
        /// line; zero-length segments draw nothing.
        /// </summary>
        void Line(List<UiVertex> verts, Vector2 a, Vector2 b, float width, Vector4 c)
        {
            Vector2 d = b - a;
            if (d.LengthSquared < 1e-8f)
            {
                return;
            }
            Vector2 side = new Vector2(-d.Y, d.X).Normalized() * (width / 2.0f);
            verts.Add(V(a - side, c));
            verts.Add(V(b - side, c));
            verts.Add(V(b + side, c));
            verts.Add(V(a - side, c));
            verts.Add(V(b + side, c));
            verts.Add(V(a + side, c));
        }
        /// <summary>
        /// Draws the text twice: first a black copy offset by 0.6 units at 60% alpha as a shadow,
        /// then the coloured copy. Glyphs are emitted in font units, then scaled by k, flipped in Y
        /// and moved to (x, top). align is passed straight to the font.
        /// </summary>
        void Text(string text, float x, float top, int align, float k,
            (float R, float G, float B) colour, float alpha)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            for (int pass = 0; pass < 2; pass++)
            {
                _glyphs.Clear();
                (float R, float G, float B) ink = pass == 0 ? (0.0f, 0.0f, 0.0f) : colour;
                _font.Emit(text, 0.0f, 184.0f, align, 1000, 8.0f, ink.R, ink.G, ink.B,
                    alpha * (pass == 0 ? 0.6f : 1.0f), 0.0f, _glyphs);
                float ox = pass == 0 ? 0.6f : 0.0f;
                float oy = pass == 0 ? 0.6f : 0.0f;
                UiVertex Map(UiVertex v)
                {
                    return new UiVertex((x + ox + v.X * k) * _scale, (top + oy - v.Y * k) * _scale,
                        v.U, v.V, v.R, v.G, v.B, v.A);
                }
                foreach (WidgetTri t in _glyphs)
                {
                    _out.Triangle(t.TextureId, default(UiWrap), default(UiWrap), default(UiBlend), Map(t.A), Map(t.B), Map(t.C));
                }
            }
        }
        /// <summary>
        /// Looks up a HUD message of the given type and id in the single-player table.
        /// </summary>
        static string Hud(char type, int id)
        {
            return Strings.GetMessage(type, id, StringTables.HudMessagesSP);
        }
        /// <summary>
        /// Resets per-session state and stores the snapshot. It points the camera the way the
        /// player faces, then loads the player's level, or falls back to the planet view when the
        /// room has no level model. Both start from the mini camera and enter Opening with both
        /// layers faded out.
        /// </summary>
        public void Open(PauseMap.Info info)
        {
            _info = info;
            _entities.Clear();
            _tick = 0;
            _time = 0.0f;
            _dragging = false;
            _forced = null;
            _menu = null;
            _typing = false;
            _toastTime = 0.0f;
            _zoomState = 0;
            Blur = 0.0f;
            AreaMapModel mine = AreaMapModel.ForRoom(_root, info.Room);
            // For example, unit 3 gives pair (3 - 1) * 2 = 4, which is planet 2.
            _ownPair = mine == null ? -1 : (AreaMapModel.UnitHalf(mine.File).Unit - 1) * 2;
            _ownPlanet = _ownPair >= 0 ? _ownPair / 2 : PlanetOfRoom(info.Room);
            // With yaw = atan2(-fx, -fz), -Back points along (fx, fz), so the map initially looks
            // the same way as the player.
            _yaw = MathHelper.RadiansToDegrees((float)Math.Atan2(-info.Facing.X, -info.Facing.Z));
            _pitch = MiniPitch;
            _fov = _fromFov = MiniFov;
            if (_ownPair >= 0)
            {
                LoadPair(_ownPair);
                _selected = _playerRoom;
                BuildDoors();
                _focus = _selected?.Centre ?? Vector3.Zero;
                _toDist = CamDist;
                _areaAlpha = 0.0f;
                _universeAlpha = 0.0f;
            }
            else
            {
                _pair = -1;
                _shown.Clear();
                // Without a known planet, the view falls back to planet index 4.
                _planet = _ownPlanet >= 0 ? _ownPlanet : 4;
                _focus = PlanetPos(_planet);
                _toDist = UniverseDist;
                _areaAlpha = 0.0f;
                _universeAlpha = 0.0f;
            }
            // The start is the target scaled by 120/175: 175 becomes 120 for a level, and 800
            // becomes about 548.6 for the planet view.
            _fromDist = _toDist * MiniCamDist / CamDist;
            _dist = _fromDist;
            SetTitle();
            _mode = Mode.Opening;
            _t = 0.0f;
            Log?.Invoke($"primemap: {info.Room} -> pair {_ownPair}, {_shown.Count} parts shown, {_doors.Count} doors{(Detailed ? ", detailed" : "")}");
            PlaySound?.Invoke(OpenSound);
        }
        /// <summary>
        /// Ends the session at once; Tick and Build do nothing until the next Open.
        /// </summary>
        public void Close()
        {
            _mode = Mode.Closed;
            _dragging = false;
        }
        /// <summary>
        /// On the player's own level with the player's room known, it first pans back to that room
        /// (ClosePan), which then starts the closing zoom. From Opening, Area or Universe it closes
        /// directly. During other transitions the request is ignored.
        /// </summary>
        public void RequestClose()
        {
            bool zoomOut = _mode == Mode.Area && _pair == _ownPair && _playerRoom != null;
            if (zoomOut)
            {
                _fromFocus = _focus;
                _toFocus = _playerRoom.Centre;
                Begin(Mode.ClosePan);
                return;
            }
            bool reverse = _mode == Mode.Opening || _mode == Mode.Area || _mode == Mode.Universe;
            if (reverse)
            {
                BeginClosing();
            }
        }
        /// <summary>
        /// The reverse of opening: shrinks the current distance by MiniCamDist / CamDist and
        /// returns fov to MiniFov.
        /// </summary>
        void BeginClosing()
        {
            _fromDist = _dist;
            _toDist = _dist * MiniCamDist / CamDist;
            _fromFov = _fov;
            Begin(Mode.Closing);
        }
        /// <summary>
        /// Every mode change restarts the mode clock and cancels a drag in progress.
        /// </summary>
        void Begin(Mode mode)
        {
            _mode = mode;
            _t = 0.0f;
            _dragging = false;
        }
        /// <summary>
        /// Detail meshes are loaded only while open; LoadPair loads them when a level is loaded
        /// later.
        /// </summary>
        public void SetDetailed(bool on)
        {
            if (Detailed == on)
            {
                return;
            }
            Detailed = on;
            if (on && IsOpen)
            {
                LoadDetail();
            }
        }
        void LoadDetail()
        {
            foreach (AreaMapModel model in new AreaMapModel[] { _modelA, _modelB })
            {
                if (model != null && !model.DetailLoaded)
                {
                    model.LoadDetail(Log);
                }
            }
        }
        /// <summary>
        /// Planet index is area / 2, capped at 4; -1 when the room or area is unknown. For example,
        /// area 7 gives 3 and area 9 gives 4.
        /// </summary>
        static int PlanetOfRoom(string room)
        {
            (MphRead.RoomMetadata meta, int roomId) = MphRead.Metadata.GetRoomByName(room.ToUpperInvariant());
            if (meta == null)
            {
                return -1;
            }
            int area = MphRead.Metadata.GetAreaInfo(roomId);
            return area >= 0 ? Math.Min(area / 2, 4) : -1;
        }
        /// <summary>
        /// A planet counts as found when bit 2p of _info.Areas is set, or when it is the player's
        /// planet.
        /// </summary>
        bool PlanetFound(int p)
        {
            return p >= 0 && p < 5 && ((_info.Areas & (1 << (2 * p))) != 0 || p == _ownPlanet);
        }
        /// <summary>
        /// Reloads the two halves only when the pair changes, but always rebuilds _shown. On the
        /// player's level, the player's current split piece is marked seen first so it shows.
        /// Connectors show when indexed as found and not inside an unseen piece; rooms show when
        /// visited or occupied. Each room adds a whole-room entry and one entry per seen piece,
        /// then bounds and doors are recomputed.
        /// </summary>
        void LoadPair(int pair)
        {
            // Pair 2u-2 is unit u, whose files are halves 1 and 2.
            int unit = pair / 2 + 1;
            AreaMapModel Load(int h)
            {
                string file = AreaMapModel.FindFiles(_root).FirstOrDefault(delegate (string f) { var uh = AreaMapModel.UnitHalf(f); return uh.Unit == unit && uh.Half == h; });
                return file != null ? AreaMapModel.Load(file) : null;
            }
            if (pair != _pair || _modelA == null)
            {
                _pair = pair;
                _modelA = Load(1);
                _modelB = Load(2);
            }
            if (Detailed)
            {
                LoadDetail();
            }
            _shown.Clear();
            _playerRoom = null;
            if (pair == _ownPair)
            {
                foreach (AreaMapModel.Part part in new AreaMapModel[] { _modelA, _modelB }.Where(delegate (AreaMapModel m) { return m != null; }).SelectMany(delegate (AreaMapModel m) { return m.Parts; }))
                {
                    if (!part.IsConnector && part.Name.Equals(_info.Room, StringComparison.OrdinalIgnoreCase))
                    {
                        CorridorMap.Piece mine = CorridorMap.At(part.Name, null, _info.Position + part.Origin);
                        if (mine != null)
                        {
                            CorridorMap.MarkSeen(mine);
                        }
                    }
                }
            }
            // Connectors that belong to any unseen piece stay hidden, even if they were found.
            HashSet<string> hiddenCons = new HashSet<string>(CorridorMap.Pieces.Where(delegate (CorridorMap.Piece c) { return !CorridorMap.Seen(c); }).SelectMany(delegate (CorridorMap.Piece c) { return c.Connectors; }), StringComparer.OrdinalIgnoreCase);
            void Fill(AreaMapModel model, Vector3 offset)
            {
                if (model == null)
                {
                    return;
                }
                foreach (AreaMapModel.Part part in model.Parts)
                {
                    CorridorMap.Piece[] pieces;
                    bool mine = pair == _ownPair && part.Name.Equals(_info.Room, StringComparison.OrdinalIgnoreCase);
                    bool shown = part.IsConnector
                        ? AreaMapIndex.Has(_info.Connectors, pair, part.ConnectorNumber) && !hiddenCons.Contains(part.Name)
                        : mine || (part.RoomId >= 0 && _info.Visited(part.RoomId));
                    if (!shown)
                    {
                        continue;
                    }
                    Shown s = new Shown { Part = part, Model = model, Offset = offset };
                    pieces = part.IsConnector ? Array.Empty<CorridorMap.Piece>() : CorridorMap.Of(part.Name);
                    if (pieces.Length != 0)
                    {
                        // Maps each polygon to a piece index. The whole-room entry (Piece -1) then
                        // draws only polygons tagged -1, and each piece entry draws its own.
                        s.PolyPieces = CorridorMap.PolyPieces(model, part);
                    }
                    s.Middle = MiddlePoint(s);
                    if (!part.IsConnector)
                    {
                        s.Teleporters.AddRange(Teleporters(part));
                    }
                    // Teleporters inside an unseen piece's box (1 unit margin, 2 vertically) are
                    // removed so they don't give that piece away.
                    s.Teleporters.RemoveAll(delegate ((Vector3 At, int Artifact) t)
                        {
                            return pieces.Any(delegate (CorridorMap.Piece c)
                            {
                                return !CorridorMap.Seen(c) && t.At.X >= c.Min.X - 1.0f && t.At.X <= c.Max.X + 1.0f
                                    && t.At.Y >= c.Min.Y - 2.0f && t.At.Y <= c.Max.Y + 2.0f
                                    && t.At.Z >= c.Min.Z - 1.0f && t.At.Z <= c.Max.Z + 1.0f;
                            });
                        });
                    _shown.Add(s);
                    Vector3 at = _info.Position + part.Origin;
                    // The piece the player stands in; when it is seen, its entry becomes
                    // _playerRoom in place of the whole room.
                    CorridorMap.Piece me = mine ? CorridorMap.At(part.Name, null, at) : null;
                    if (mine)
                    {
                        _playerRoom = s;
                        // The marker sits one unit above the player's position, shifted by the
                        // half's offset.
                        _playerPos = at + Vector3.UnitY + offset;
                    }
                    for (int i = 0; i < pieces.Length; i++)
                    {
                        if (!CorridorMap.Seen(pieces[i]))
                        {
                            continue;
                        }
                        Shown piece = new Shown
                        {
                            Part = part,
                            Model = model,
                            Offset = offset,
                            Piece = i,
                            PieceInfo = pieces[i],
                            PolyPieces = s.PolyPieces
                        };
                        piece.Middle = MiddlePoint(piece);
                        _shown.Add(piece);
                        if (pieces[i] == me)
                        {
                            _playerRoom = piece;
                        }
                    }
                }
            }
            Fill(_modelA, Vector3.Zero);
            // The second half is shifted by its pair's offset so both halves line up.
            Fill(_modelB, AreaMapModel.HalfOffsets[pair + 1]);
            ComputeBounds();
            BuildDoors();
        }
        /// <summary>
        /// Only planets 0..3 can have levels here. The player's own level counts as visited.
        /// Otherwise it loads each model file of that unit and checks for any visited non-connector
        /// room.
        /// </summary>
        bool AnyRoomVisited(int planet)
        {
            if (planet < 0 || planet > 3)
            {
                return false;
            }
            if (planet * 2 == _ownPair)
            {
                return true;
            }
            int unit = planet + 1;
            foreach (string path in AreaMapModel.FindFiles(_root).Where(delegate (string f) { return AreaMapModel.UnitHalf(f).Unit == unit; }))
            {
                AreaMapModel model = AreaMapModel.Load(path);
                foreach (AreaMapModel.Part part in model.Parts)
                {
                    if (!part.IsConnector && part.RoomId >= 0 && _info.Visited(part.RoomId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Cached per room, including failures, which are stored as an empty list. The flag passes
        /// two bits of _info.BossFlags for the room's area, or -1 when the flags or the area are
        /// unknown or out of range.
        /// </summary>
        IReadOnlyList<MphRead.Entity> RoomEntities(string room)
        {
            IReadOnlyList<MphRead.Entity> list;
            if (_entities.TryGetValue(room, out list))
            {
                return list;
            }
            list = Array.Empty<MphRead.Entity>();
            try
            {
                (RoomMetadata meta, int roomId) = MphRead.Metadata.GetRoomByName(room.ToUpperInvariant());
                if (meta?.EntityPath != null)
                {
                    int area = MphRead.Metadata.GetAreaInfo(roomId);
                    // For example, area 3 reads bits 6 and 7: (BossFlags >> 6) & 3.
                    int flag = _info.BossFlags < 0 || area < 0 || area >= 8 ? -1 : (_info.BossFlags >> (2 * area)) & 3;
                    list = MphRead.Read.GetEntities(meta.EntityPath, flag);
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("primemap: entities of " + room + ": " + ex.Message);
            }
            _entities[room] = list;
            return list;
        }
        /// <summary>
        /// Collects teleporters one unit above their entity position, skipping duplicates within
        /// 0.1 units. Those with ArtifactId &lt; 8 and Invisible 0 get icon 1 of _others; all
        /// others get icon 0.
        /// </summary>
        List<(Vector3 At, int Artifact)> Teleporters(AreaMapModel.Part room)
        {
            List<(Vector3, int)> teleporters = new List<(Vector3, int)>();
            foreach (MphRead.Entity e in RoomEntities(room.Name))
            {
                if (e.Type != MphRead.EntityType.Teleporter ||
                    !(e is MphRead.Entity<MphRead.TeleporterEntityData> tp))
                {
                    continue;
                }
                Vector3 pos = e.Position + room.Origin + Vector3.UnitY;
                if (teleporters.Any(delegate ((Vector3, int) t) { return (t.Item1 - pos).LengthSquared < 0.01f; }))
                {
                    continue;
                }
                teleporters.Add((pos, tp.Data.ArtifactId < 8 && tp.Data.Invisible == 0
                    ? 1 : 0));
            }
            return teleporters;
        }
        /// <summary>
        /// Only whole-room entries place doors, and doors owned by unseen pieces are left out. Each
        /// position is kept once. The selected room shows every door coloured by lock state; other
        /// rooms show only doors next to a shown connector, in OpenDoor green.
        /// </summary>
        void BuildDoors()
        {
            _doors.Clear();
            foreach (Shown shown in _shown)
            {
                if (shown.Part.IsConnector || shown.Piece >= 0)
                {
                    continue;
                }
                bool sel = _selected != null && _selected.Part == shown.Part;
                HashSet<int> own = new HashSet<int>(
                    CorridorMap.Of(shown.Part.Name).Where(delegate (CorridorMap.Piece c) { return !CorridorMap.Seen(c); }).SelectMany(delegate (CorridorMap.Piece c) { return c.OwnDoors; }));
                foreach (MphRead.Entity e in RoomEntities(shown.Part.Name))
                {
                    if (e.Type != MphRead.EntityType.Door ||
                        !(e is MphRead.Entity<MphRead.DoorEntityData> door) ||
                        own.Contains((int)e.EntityId))
                    {
                        continue;
                    }
                    Vector3 pos = PauseMap.DoorPoint(e, door.Data, shown.Part.Name) + shown.Part.Origin + shown.Offset;
                    if (_doors.Any(delegate ((Vector3 At, Matrix3 Basis, Vector3 Colour) d) { return (d.At - pos).LengthSquared < 0.01f; }))
                    {
                        continue;
                    }
                    Vector3 colour;
                    if (sel)
                    {
                        int state = _info.RoomState(shown.Part.RoomId, (int)e.EntityId);
                        // A door counts as locked when its saved state is 1 or more, or when there
                        // is no saved state (< 0) and its data says locked.
                        bool locked = state >= 1 || (state < 0 && door.Data.Locked != 0);
                        uint p = door.Data.PaletteId;
                        // For example, palette 3 gives (0, 31, 0) / 31 = pure green. Palettes 8
                        // and above use a fixed grey of 20/31.
                        colour = (!locked ? DoorColour[0] : (p < 8 ? DoorColour[(int)p] : new Vector3(20.0f, 20.0f, 20.0f))) / 31.0f;
                    }
                    else if (WalkedThrough(pos))
                    {
                        colour = OpenDoor;
                    }
                    else
                    {
                        continue;
                    }
                    _doors.Add((pos, PauseMap.Basis(e.FacingVector, e.UpVector), colour));
                }
            }
        }
        /// <summary>
        /// True when the door lies within 3 units of the box of any shown connector, i.e. the
        /// connector beyond it has been found.
        /// </summary>
        bool WalkedThrough(Vector3 door)
        {
            foreach (Shown shown in _shown)
            {
                if (!shown.Part.IsConnector)
                {
                    continue;
                }
                Vector3 min = shown.Part.Min + shown.Offset - new Vector3(3.0f);
                Vector3 max = shown.Part.Max + shown.Offset + new Vector3(3.0f);
                if (door.X >= min.X && door.X <= max.X && door.Y >= min.Y && door.Y <= max.Y &&
                    door.Z >= min.Z && door.Z <= max.Z)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A whole room uses the middle of its box. A split entry uses the middle of the bounds of
        /// the polygons it draws, and falls back to the box when it draws none. Empty geometry uses
        /// the part's own Centre.
        /// </summary>
        static Vector3 MiddlePoint(Shown s)
        {
            MapGeometry g = s.Part.Nav;
            if (g.Points.Count == 0)
            {
                return s.Part.Centre;
            }
            if (s.PolyPieces == null)
            {
                return (s.Part.Min + s.Part.Max) / 2.0f;
            }
            Vector3 lo = new Vector3(float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue);
            for (int pi = 0; pi < g.Polys.Count; pi++)
            {
                if (!s.Draws(pi))
                {
                    continue;
                }
                MapGeometry.Poly poly = g.Polys[pi];
                for (int i = 0; i < poly.Count; i++)
                {
                    Vector3 p = g.Points[g.Indices[poly.Start + i]];
                    lo = Vector3.ComponentMin(lo, p);
                    hi = Vector3.ComponentMax(hi, p);
                }
            }
            // lo.X > hi.X means no polygon was drawn, so the bounds stayed at their start values.
            return lo.X > hi.X ? (s.Part.Min + s.Part.Max) / 2.0f : (lo + hi) / 2.0f;
        }
        /// <summary>
        /// Sets the focus limits: a Y slab spanning every shown box, and the smallest X/Z circle
        /// around all box corners. With nothing shown, both collapse to zero, and Clamp then skips
        /// the circle because its radius is 0.
        /// </summary>
        void ComputeBounds()
        {
            List<Vector2> corners = new List<Vector2>();
            _slabMin = float.MaxValue;
            _slabMax = float.MinValue;
            foreach (Shown s in _shown)
            {
                Vector3 min = s.Part.Min + s.Offset;
                Vector3 max = s.Part.Max + s.Offset;
                corners.Add(new Vector2(min.X, min.Z));
                corners.Add(new Vector2(min.X, max.Z));
                corners.Add(new Vector2(max.X, min.Z));
                corners.Add(new Vector2(max.X, max.Z));
                _slabMin = Math.Min(_slabMin, min.Y);
                _slabMax = Math.Max(_slabMax, max.Y);
            }
            if (corners.Count == 0)
            {
                _circleCentre = Vector2.Zero;
                _circleRadius = 0.0f;
                _slabMin = _slabMax = 0.0f;
                return;
            }
            (_circleCentre, _circleRadius) = EnclosingCircle(corners);
        }
        /// <summary>
        /// Incremental minimum enclosing circle, visiting points in list order. When a point falls
        /// outside, the circle is rebuilt with that point on its edge, then with two points, then
        /// with three via Circumcircle. A tolerance of 0.001 keeps points on the edge from
        /// triggering rebuilds.
        /// </summary>
        static (Vector2 Centre, float Radius) EnclosingCircle(List<Vector2> p)
        {
            Vector2 centre = p[0];
            float radius = 0.0f;
            bool Inside(Vector2 q) { return (q - centre).Length <= radius + 0.001f; }
            for (int i = 1; i < p.Count; i++)
            {
                if (Inside(p[i]))
                {
                    continue;
                }
                centre = p[i];
                radius = 0.0f;
                for (int j = 0; j < i; j++)
                {
                    if (Inside(p[j]))
                    {
                        continue;
                    }
                    centre = (p[i] + p[j]) / 2.0f;
                    radius = (p[i] - centre).Length;
                    for (int k = 0; k < j; k++)
                    {
                        if (!Inside(p[k]))
                        {
                            (centre, radius) = Circumcircle(p[i], p[j], p[k]);
                        }
                    }
                }
            }
            return (centre, radius);
        }
        /// <summary>
        /// The circle through three points. When they are almost collinear (den near 0), it falls
        /// back to the circle on the farthest pair as diameter, which also encloses the third
        /// point.
        /// </summary>
        static (Vector2 Centre, float Radius) Circumcircle(Vector2 a, Vector2 b, Vector2 c)
        {
            float den = 2.0f * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(den) < 1e-6f)
            {
                (Vector2 p, Vector2 q) = new[]
                {
                    (a, b), (a, c), (b, c)
                }.OrderByDescending(delegate ((Vector2, Vector2) t) { return (t.Item1 - t.Item2).LengthSquared; }).First();
                return ((p + q) / 2.0f, (p - q).Length / 2.0f);
            }
            float a2 = a.LengthSquared;
            float b2 = b.LengthSquared;
            float c2 = c.LengthSquared;
            Vector2 centre = new Vector2((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / den,
                (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / den);
            return (centre, (a - centre).Length);
        }
        /// <summary>
        /// In the planet view the title is the highlighted planet's name. In the level view the
        /// order is: saved rename, piece name, the player's own room title, then the room's in-game
        /// name, its metadata name, and finally the part name. The result is always upper case.
        /// </summary>
        void SetTitle()
        {
            string name = "";
            if (_mode == Mode.ToUniverse || _mode == Mode.Universe || _pair < 0)
            {
                if (_planet >= 0)
                {
                    name = ShipNavigation.Planets[_planet].Name;
                }
            }
            else
            {
                string renamed = _selected != null ? RenamedTitle(_selected) : null;
                if (renamed != null)
                {
                    name = renamed;
                }
                else if (_selected?.PieceInfo != null)
                {
                    name = _selected.PieceInfo.Name;
                }
                else if (_selected != null)
                {
                    if (_selected == _playerRoom && _info.Title.Length > 0)
                    {
                        name = _info.Title;
                    }
                    else
                    {
                        RoomMetadata meta = MphRead.Metadata.GetRoomById(_selected.Part.RoomId);
                        name = meta?.InGameName ?? meta?.Name ?? _selected.Part.Name;
                    }
                }
            }
            _title = name.ToUpperInvariant();
        }
        /// <summary>
        /// Camera position for the current focus, angles and distance.
        /// </summary>
        Vector3 Eye { get { return _focus + Back * _dist; } }
        /// <summary>
        /// Unit vector from the focus toward the eye. For example, yaw 0 and pitch -45 give (0,
        /// 0.707, 0.707): the eye is above, on the +Z side.
        /// </summary>
        Vector3 Back
        {
            get
            {
                float y = MathHelper.DegreesToRadians(_yaw);
                float p = MathHelper.DegreesToRadians(-_pitch);
                return new Vector3((float)Math.Cos(p) * (float)Math.Sin(y), (float)Math.Sin(p), (float)Math.Cos(p) * (float)Math.Cos(y));
            }
        }
        /// <summary>
        /// Always horizontal, so panning left and right never changes height.
        /// </summary>
        Vector3 Right
        {
            get
            {
                float y = MathHelper.DegreesToRadians(_yaw);
                return new Vector3((float)Math.Cos(y), 0.0f, -(float)Math.Sin(y));
            }
        }
        /// <summary>
        /// Screen-up direction: perpendicular to Back and Right.
        /// </summary>
        Vector3 Up { get { return Vector3.Cross(Back, Right); } }
        /// <summary>
        /// Opening, ToUniverse, FromUniverse, ClosePan and Closing are timed transitions driven by
        /// _t; Area and Universe take input.
        /// </summary>
        enum Mode
        {
            Closed, Opening, Area, ToUniverse, Universe, FromUniverse, ClosePan, Closing
        }
        /// <summary>
        /// Input for one tick. Stick axes are expected in -1..1, since Dead rescales 0.2..1 to
        /// 0..1.
        /// </summary>
        public struct Input
        {
            public float MoveX, MoveY;
            public float RotateX, RotateY;
            public bool ZoomIn, ZoomOut;
            public bool World;
            public bool Legend;
            public bool Close;
            public bool ToggleLook;
            public bool Up, Down, Report;
        }
        /// <summary>
        /// A shown part: a whole room or connector when Piece is -1, or one seen split piece of a
        /// room that shares the room's polygon table.
        /// </summary>
        sealed class Shown
        {
            public AreaMapModel.Part Part;
            public AreaMapModel Model;
            public Vector3 Offset;
            public Vector3 Middle;
            public int Piece = -1;
            public Vector3 Centre { get { return Middle + Offset; } }
            public CorridorMap.Piece PieceInfo;
            public sbyte[] PolyPieces;
            /// <summary>
            /// A polygon belongs to this entry when there is no split table, the polygon lies past
            /// the end of the table, or its tag equals Piece (-1 for the part left over outside any
            /// piece).
            /// </summary>
            public bool Draws(int poly)
            {
                return PolyPieces == null || poly >= PolyPieces.Length || PolyPieces[poly] == Piece;
            }
            public List<(Vector3 At, int Artifact)> Teleporters = new List<(Vector3, int)>();
        }
        /// <summary>
        /// View space has X right, Y up, and the camera looking down -Z. Screen divides by -Z,
        /// scales by F, and flips Y so that screen Y grows downward from (Cx, Cy).
        /// </summary>
        struct Cam
        {
            public Vector3 Eye;
            public Vector3 X;
            public Vector3 Y;
            public Vector3 Z;
            public float F;
            public float Cx;
            public float Cy;
            public Vector3 View(Vector3 p)
            {
                Vector3 d = p - Eye;
                return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
            }
            public Vector2 Screen(Vector3 v)
            {
                return new Vector2(Cx + v.X / -v.Z * F, Cy - v.Y / -v.Z * F);
            }
        }
        /// <summary>
        /// One saved report, serialized as JSON. Room and Piece together make the RenameKey used
        /// for saved names.
        /// </summary>
        sealed class Report
        {
            public string Time { get; set; } = "";
            public string Verdict { get; set; } = "";
            /// <summary>A corrected name when the verdict is "name", otherwise null.</summary>
            public string Name { get; set; }
            public string Room { get; set; } = "";
            public string RoomName { get; set; } = "";
            public string Piece { get; set; }
            public string Shown { get; set; } = "";
            public string Splits { get; set; } = "";
            public string SamusRoom { get; set; } = "";
            public float[] SamusPos { get; set; } = Array.Empty<float>();
            public float[] AreaCentre { get; set; } = Array.Empty<float>();
        }
        /// <summary>
        /// Rows pair a label with its action; Cursor indexes Rows, and Back is the menu that Close
        /// returns to.
        /// </summary>
        sealed class Menu
        {
            public string Title = "";
            public readonly List<(string Label, Action Act)> Rows = new List<(string, Action)>();
            public int Cursor;
            public Menu Back;
        }
        /// <summary>
        /// Kind 0 indexes _faces, 1 indexes _doors and 2 indexes _icons; Depth is the view Z used
        /// for sorting.
        /// </summary>
        struct Item
        {
            public float Depth;
            public int Kind;
            public int Index;
        }
    }
}
