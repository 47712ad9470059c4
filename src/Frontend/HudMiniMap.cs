/*
 * Draws a minimap of the player's current room into a square pixel array, plus a separate image of
 * the player marker. Install points the PlayerEntity host hooks at MarkPiece, Warm, Paint and
 * PaintMarker. Find loads a room's area model on a worker task and caches it as a Room with its
 * connectors and neighbours, and FrameOf caches the centre and half-width framed for a room or
 * corridor piece. Paint picks the frame, glides the view between frames and calls PaintRooms,
 * which depth-sorts parts and doors and draws them back to front with a software rasteriser into a
 * float buffer that Resolve turns into pixels. All state is static and the scratch lists are
 * reused by every call, so calls are expected one at a time from the frame loop.
 */
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MphRecomp.Frontend;

// Paints the in-game minimap of the player's room and the player marker for the HUD.
public static class HudMiniMap
{
    /// <summary>
    /// Camera tilt used by ViewOf: the eye sits 90 units from the centre, raised at this angle
    /// above the horizontal.
    /// </summary>
    const float PitchDegrees = 45f;
    /// <summary>
    /// FrameScale and FrameMargin multiply together (0.9775) in FrameHalf; MinHalf is the smallest
    /// half-width any frame gets.
    /// </summary>
    const float FrameScale = 0.85f;
    const float FrameMargin = 1.15f;
    const float MinHalf = 12f;
    /// <summary>
    /// Length of the eased move between two frames of the same model, in the units of Paint's time
    /// argument.
    /// </summary>
    const float GlideSeconds = 0.5f;
    /// <summary>
    /// Samples per pixel along each axis that Resolve averages; at 1 each pixel reads exactly one
    /// buffer cell.
    /// </summary>
    const int Super = 1;
    /// <summary>
    /// Surface opacity before the material's own alpha (0 to 31) scales it down.
    /// </summary>
    const float SurfaceAlpha = 0.6f;
    const float OutlineAlpha = 0.4f;
    /// <summary>
    /// PaintMarker fits the marker's radius times MarkerMargin into half the panel and reports
    /// MarkerShare times MarkerMargin (0.1785) as its share.
    /// </summary>
    const float MarkerShare = 0.17f;
    const float MarkerMargin = 1.05f;

    /// <summary>
    /// Area file root; a different root passed to Install empties every cache below.
    /// </summary>
    static string _root = "";
    static readonly List<AreaMapModel> _models = [];
    /// <summary>
    /// Cached lookups, including null for rooms that failed or have no navigation points, so those
    /// are never retried until the root changes.
    /// </summary>
    static readonly Dictionary<string, Room?> _rooms = new(StringComparer.OrdinalIgnoreCase);
    // A room's first load runs on a worker and is picked up on a later frame; until then the room is pending.
    // Dictionary, not ConcurrentDictionary: it is only ever touched from the frame loop.
    static readonly Dictionary<string, Task<AreaMapModel?>> _loading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Premultiplied RGBA floats, four per pixel, written by Blend and read by Resolve.
    /// </summary>
    static float[] _buf = [];
    /// <summary>
    /// Scratch triangles in screen space with view depth, refilled by each DrawPart, DrawSmall and
    /// DrawMarker call.
    /// </summary>
    static readonly List<(Vector2 A, Vector2 B, Vector2 C, float Depth, Vector3 Colour, float Alpha)> _tris = [];
    /// <summary>
    /// How many drawn faces use each screen edge; DrawPart outlines the edges used once.
    /// </summary>
    static readonly Dictionary<(Vector2 A, Vector2 B), int> _edges = new();
    /// <summary>
    /// Draw list for one paint: a part with a null door index, or a null part with an index into
    /// _doors, each with its view-space depth.
    /// </summary>
    static readonly List<(AreaMapModel.Part? Part, int Door, float Z)> _draw = [];
    /// <summary>
    /// Doors per room and boss layer, cached even when empty or failed.
    /// </summary>
    static readonly Dictionary<(string Room, int Layer), List<DoorInfo>> _roomDoors = new();
    static readonly List<(Vector3 Pos, Matrix3 Rot, Vector3 Colour)> _doors = [];
    /// <summary>
    /// Last CorridorMap.Version seen; a change means pieces were marked elsewhere and a repaint is
    /// due.
    /// </summary>
    static int _seenVersion = -1;
    // A frame is shown for each room and for each corridor piece, though people think of a corridor as one area.
    static readonly Dictionary<object, (Vector3 Centre, float Half)> _frames = new();
    /// <summary>
    /// Reused result of ShowPieces, one flag per corridor piece index.
    /// </summary>
    static readonly bool[] _showPiece = new bool[16];

    static PauseMap.SmallModel? _door;
    static bool _doorTried;
    /// <summary>
    /// Key of the frame on screen (a corridor piece or the room part) and the model it came from;
    /// together they decide glide or jump.
    /// </summary>
    static object? _shown;
    static AreaMapModel? _shownModel;
    /// <summary>
    /// Last connector or room the player stood in, and last corridor piece; a change of either asks
    /// for a repaint.
    /// </summary>
    static AreaMapModel.Part? _inside;
    static CorridorMap.Piece? _current;
    static bool _repaintDue;
    static Vector3 _viewCentre;
    static Vector3 _glideFrom;
    static float _viewHalf;
    static float _glideFromHalf;
    /// <summary>
    /// Time the current glide began, or -1 when no glide is running.
    /// </summary>
    static float _glideStart = -1;
    static Matrix4 _view;
    /// <summary>
    /// Pixels per unit and panel centre from the last PaintRooms, reused to place the player even
    /// on frames that do not repaint.
    /// </summary>
    static float _viewK, _viewC;
    static PauseMap.SmallModel? _marker;
    static float _markerRadius;
    static bool _markerTried;

    /// <summary>
    /// Installing again with the same root keeps all caches and only sets the hooks once more.
    /// </summary>
    public static void Install(string fileSystemRoot)
    {
        if (_root != fileSystemRoot)
        {
            _root = fileSystemRoot;
            _models.Clear();
            _rooms.Clear();
            _loading.Clear();
            _roomDoors.Clear();
            _frames.Clear();
            _shown = null;
            _shownModel = null;
        }
        PlayerEntity.HostPrimeMap = Paint;
        PlayerEntity.HostMapPieceSeen = MarkPiece;
        PlayerEntity.HostPrimeMapWarm = Warm;
        PlayerEntity.HostPrimeMarker = PaintMarker;
    }

    // Marks the corridor piece at a position as seen.
    public static void MarkPiece(string name, string roomPart, Vector3 position)
    {
        // The position is room-relative; adding the part's origin moves it into model space, where
        // CorridorMap.At is called. A pending or unknown room marks nothing.
        if (Find(name) is { } room && CorridorMap.At(room.Part.Name, roomPart, position + room.Part.Origin) is { } piece)
            CorridorMap.MarkSeen(piece);
    }

    static Room? Find(string name)
        => Find(name, out _);

    // Prepares a room a step at a time ahead of its first paint; true once there is nothing left to do.
    public static bool Warm(string name, ref int step)
    {
        Room? room = Find(name, out bool pending);
        if (room == null)
            return !pending;
        switch (step++)
        {
            case 0:
                FrameOf(room, null);
                foreach (CorridorMap.Piece piece in CorridorMap.Of(room.Part.Name))
                    FrameOf(room, piece);
                if (CorridorMap.Of(room.Part.Name).Length != 0)
                    CorridorMap.PolyPieces(room.Model, room.Part);
                return false;
            case 1:
                LoadDoor();
                LoadMarker();
                DoorsOf(room.Part.Name, DoorLayer(room));
                return false;
            // The doors of the neighbouring rooms, so the paint's doors list is all hits and no loads.
            default:
                foreach (AreaMapModel.Part near in room.Near)
                    DoorsOf(near.Name, DoorLayer(room));
                return true;
        }
    }

    /// <summary>
    /// Looks in the cache, then in models already loaded, and otherwise starts or polls a
    /// background load; pending is true only while that load is running. The result, null included,
    /// is cached once the load is done.
    /// </summary>
    static Room? Find(string name, out bool pending)
    {
        pending = false;
        if (_rooms.TryGetValue(name, out Room? cached))
            return cached;
        Room? found = null;
        try
        {
            // One area model can hold several rooms, so a model loaded for another room may
            // already contain this one.
            AreaMapModel? model = _models.FirstOrDefault(m => PartOf(m, name) != null);
            if (model == null)
            {
                if (!_loading.TryGetValue(name, out Task<AreaMapModel?>? load))
                {
                    // Copied so the worker uses the root in force when the load started.
                    string root = _root;
                    _loading[name] = load = Task.Run(() => AreaMapModel.ForRoom(root, name));
                }
                if (!load.IsCompleted)
                {
                    pending = true;
                    return null;
                }
                _loading.Remove(name);
                // A faulted or cancelled load, or a null result, leaves model null and the room is
                // cached as null.
                if (load.IsCompletedSuccessfully && (model = load.Result) != null)
                    _models.Add(model);
            }
            else
                _loading.Remove(name);
            AreaMapModel.Part? part = model == null ? null : PartOf(model, name);
            // A part without navigation points is treated as no map at all.
            if (model != null && part != null && part.Nav.Points.Count > 0)
            {
                found = new Room { Model = model, Part = part };
                List<AreaMapModel.Part> areas = model.Parts.Where(p => !p.IsConnector).ToList();
                // Each connector touching the room is stored with every non-connector part it
                // touches; those other parts become Near, without duplicates.
                foreach (AreaMapModel.Part con in model.Parts.Where(p => p.IsConnector && PauseMap.Touches(p, part)))
                {
                    List<AreaMapModel.Part> sides = areas.Where(r => PauseMap.Touches(con, r)).ToList();
                    found.Connectors.Add((con, sides));
                    found.ConnectorHalf[con] = FrameHalf(con);
                    found.Near.AddRange(sides.Where(r => !ReferenceEquals(r, part) && !found.Near.Contains(r)));
                }
                found.Half = FrameHalf(part);
            }
        }
        catch (Exception) { found = null; }
        _rooms[name] = found;
        return found;
    }

    internal static string DescribePart(AreaMapModel.Part p)
        => $"{p.Name} min {p.Min} max {p.Max} centre {p.Centre}";

    /// <summary>
    /// Text dump of a room's bounds, origin, frame half-width and connectors with their sides.
    /// </summary>
    public static string Describe(string name)
    {
        Room? room = Find(name);
        if (room == null)
            return name + ": no map part";
        return $"{DescribePart(room.Part)} origin {room.Part.Origin} half {room.Half}\n"
            + string.Join("\n", room.Connectors.Select(c => "  con " + DescribePart(c.Con) + " sides " + string.Join(",", c.Sides.Select(s => s.Name))));
    }

    static float FrameHalf(AreaMapModel.Part part)
        => FrameHalf(part.Min, part.Max, part.Centre);

    /// <summary>
    /// Blends the box diagonal with its corner radius. A 40 by 0 by 30 box centred in its middle
    /// has a diagonal of 50 and a radius of 25, so (12.5 + 12.5) * 0.9775 gives 24.4; a 10 unit box
    /// gives 4.9 and is raised to MinHalf, 12.
    /// </summary>
    static float FrameHalf(Vector3 min, Vector3 max, Vector3 centre)
    {
        Vector3 d = max - min;
        float radius = 0;
        // Eight corners: the radius is the furthest of them from the centre.
        for (int i = 0; i < 8; i++)
            radius = MathF.Max(radius, (new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z) - centre).Length);
        return MathF.Max(MinHalf, FrameScale * (0.25f * d.Length + 0.5f * radius) * FrameMargin);
    }

    // A frame per room and per corridor piece: the bounds of the faces that piece owns, or the whole room.
    static (Vector3 Centre, float Half) FrameOf(Room room, CorridorMap.Piece? piece)
    {
        object key = (object?)piece ?? room.Part;
        if (_frames.TryGetValue(key, out (Vector3 Centre, float Half) frame))
            return frame;
        (Vector3 centre, float half) = (room.Part.Centre, room.Half);
        if (CorridorMap.Of(room.Part.Name).Length != 0)
        {
            int at = piece == null ? -1 : Array.IndexOf(CorridorMap.Of(room.Part.Name), piece);
            sbyte[] owners = CorridorMap.PolyPieces(room.Model, room.Part);
            MapGeometry faces = room.Part.Nav;
            Vector3 min = new(float.MaxValue), max = new(float.MinValue);
            for (int i = 0; i < faces.Polys.Count; i++)
                if (owners[i] == at)
                    for (int j = 0; j < faces.Polys[i].Count; j++)
                    {
                        Vector3 p = faces.Points[faces.Indices[faces.Polys[i].Start + j]];
                        min = Vector3.ComponentMin(min, p);
                        max = Vector3.ComponentMax(max, p);
                    }
            // No matching face leaves min above max, and the frame falls back to the whole room's
            // centre and half-width.
            if (min.X <= max.X)
                (centre, half) = ((min + max) / 2, FrameHalf(min, max, (min + max) / 2));
        }
        _frames[key] = (centre, half);
        return (centre, half);
    }

    // Which corridor pieces a room draws: the player's own and those already seen.
    static bool[] ShowPieces(AreaMapModel.Part part, CorridorMap.Piece? current)
    {
        CorridorMap.Piece[] pieces = CorridorMap.Of(part.Name);
        for (int i = 0; i < _showPiece.Length; i++)
            _showPiece[i] = i < pieces.Length && (pieces[i] == current || CorridorMap.Seen(pieces[i]));
        return _showPiece;
    }

    // Whether a connector sits in one of this room's corridor pieces that is neither the player's nor drawn.
    static bool HiddenConnector(AreaMapModel.Part con, AreaMapModel.Part room, CorridorMap.Piece? current)
    {
        foreach (CorridorMap.Piece piece in CorridorMap.Of(room.Name))
            if (piece != current && !CorridorMap.Seen(piece) && Array.IndexOf(piece.Connectors, con.Name) >= 0)
                return true;
        return false;
    }

    // A door belongs to one corridor piece: hidden while that piece is unseen and nobody stands in it.
    static bool HiddenDoor(string room, int entityId)
    {
        bool hidden = false;
        foreach (CorridorMap.Piece piece in CorridorMap.Of(room))
            if (Array.IndexOf(piece.OwnDoors, entityId) >= 0)
            {
                if (piece == _current || CorridorMap.Seen(piece))
                    return false;
                hidden = true;
            }
        return hidden;
    }

    // The connector the point lies in, with a quarter-unit margin, or else the room itself.
    static AreaMapModel.Part AreaAt(Room room, Vector3 position)
    {
        Vector3 p = position + room.Part.Origin;
        foreach ((AreaMapModel.Part con, _) in room.Connectors)
            if (p.X >= con.Min.X - 0.25f && p.X <= con.Max.X + 0.25f && p.Y >= con.Min.Y - 0.25f
                && p.Y <= con.Max.Y + 0.25f && p.Z >= con.Min.Z - 0.25f && p.Z <= con.Max.Z + 0.25f)
                return con;
        return room.Part;
    }

    static AreaMapModel.Part? PartOf(AreaMapModel model, string room)
    {
        foreach (AreaMapModel.Part part in model.Parts)
            if (!part.IsConnector && part.Name.Equals(room, StringComparison.OrdinalIgnoreCase))
                return part;
        return null;
    }

    /// <summary>
    /// A negative room id, no story save or any exception all count as not visited.
    /// </summary>
    static bool Visited(AreaMapModel.Part room)
    {
        try { return room.RoomId >= 0 && GameState.StorySave != null && GameState.StorySave.CheckVisitedRoom(room.RoomId); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Screen mapping in PaintRooms uses view-space X and Y directly with no perspective divide, so
    /// the 90 unit distance sets only the angle, not the scale.
    /// </summary>
    static Matrix4 ViewOf(Vector3 centre, Vector3 forward)
    {
        float pitch = MathHelper.DegreesToRadians(PitchDegrees);
        return Matrix4.LookAt(centre - forward * (90 * MathF.Cos(pitch)) + Vector3.UnitY * (90 * MathF.Sin(pitch)), centre, Vector3.UnitY);
    }

    /// <summary>
    /// Returns false only when the room can't be mapped. While it loads, the panel is cleared (if
    /// painting), gliding is set so the caller keeps asking, and true is returned. player is the
    /// marker's pixel position.
    /// </summary>
    public static bool Paint(string name, string roomPart, Vector3 position, Vector3 facing, float time,
                             bool paint, ColorRgba[] pixels, int size, out Vector2 player, out bool gliding)
    {
        player = new Vector2(size / 2f);
        gliding = false;
        Room? room = Find(name, out bool pending);
        if (room == null)
        {
            if (!pending)
                return false;
            if (paint)
                Array.Clear(pixels);
            gliding = true;
            return true;
        }
        // Standing in a piece marks it seen, so it stays drawn after the player leaves it.
        CorridorMap.Piece? current = CorridorMap.At(room.Part.Name, roomPart, position + room.Part.Origin);
        if (current != null)
            CorridorMap.MarkSeen(current);
        if (current != _current)
        {
            _current = current;
            _repaintDue = true;
        }
        if (CorridorMap.Version != _seenVersion)
        {
            _seenVersion = CorridorMap.Version;
            _repaintDue = true;
        }
        // The frame key matches FrameOf's: the current piece, else the room part.
        object key = (object?)current ?? room.Part;
        (Vector3 centre, float half) = FrameOf(room, current);
        AreaMapModel.Part? inside = AreaAt(room, position);
        if (!ReferenceEquals(inside, _inside))
        {
            _inside = inside;
            _repaintDue = true;
        }
        // A glide runs between frames of the same model; a new model is shown at once.
        if (!ReferenceEquals(key, _shown))
        {
            // Gliding starts from the view shown now, even mid-glide, so a second switch carries
            // on smoothly from where the first had got to.
            if (_shown != null && ReferenceEquals(_shownModel, room.Model))
            {
                _glideFrom = _viewCentre;
                _glideFromHalf = _viewHalf;
                _glideStart = time;
            }
            else
                _glideStart = -1;           // a new level: shown at once
            _shown = key;
            _shownModel = room.Model;
            // A new frame always repaints, whatever the caller asked.
            paint = true;
        }
        if (time < _glideStart)
            _glideStart = time;             // the presenter's clock restarted beneath us
        // t runs from 0 to 1 over GlideSeconds, and is 1 with no glide. The smoothstep below maps
        // t 0.25 to 0.156 and 0.5 to 0.5, so the move starts and ends slowly.
        float t = _glideStart < 0 ? 1 : Math.Clamp((time - _glideStart) / GlideSeconds, 0f, 1f);
        if (paint)
        {
            _repaintDue = false;
            float ease = t * t * (3 - 2 * t);
            // Yaw only: the map's look direction is the player's horizontal facing and never tilts with the camera.
            Vector3 f = new(facing.X, 0, facing.Z);
            // A facing straight up or down has no horizontal part, so the view then looks along
            // -Z.
            f = f.LengthSquared > 1e-6f ? f.Normalized() : -Vector3.UnitZ;
            _viewCentre = t < 1 ? Vector3.Lerp(_glideFrom, centre, ease) : centre;
            _viewHalf = t < 1 ? _glideFromHalf + (half - _glideFromHalf) * ease : half;
            _view = ViewOf(_viewCentre, f);
            PaintRooms(room, inside, size, pixels);
        }
        // Keeps asking for frames while gliding or while a repaint is due.
        gliding = t < 1 || _repaintDue;
        Vector3 head = Vector3.TransformPosition(position + room.Part.Origin + Vector3.UnitY, _view);
        player = new Vector2(_viewC + head.X * _viewK, _viewC - head.Y * _viewK) / Super;
        return true;
    }

    /// <summary>
    /// n equals size here, so the buffer holds one cell per pixel.
    /// </summary>
    static void PaintRooms(Room room, AreaMapModel.Part? area, int size, ColorRgba[] pixels)
    {
        int n = size;
        int cells = n * n * 4;
        if (_buf.Length != cells)
            _buf = new float[cells];
        else
            Array.Clear(_buf);          // the panel's black ground
        Matrix4 view = _view;
        // half maps to half the panel: size 128 with half 12 gives about 5.33 pixels per unit.
        float k = _viewK = size / 2f / _viewHalf;
        float c = _viewC = size / 2f;
        Vector2 Screen(Vector3 v) => new(c + v.X * k, c - v.Y * k);
        float Depth(AreaMapModel.Part p) => Vector3.TransformPosition(p.Centre, view).Z;
        // The draw list starts with the room itself, then adds connectors, visited neighbours and,
        // if the door model loaded, doors.
        _draw.Clear();
        _draw.Add((room.Part, -1, Depth(room.Part)));
        foreach ((AreaMapModel.Part con, List<AreaMapModel.Part> sides) in room.Connectors)
        {
            // A connector is drawn when the player stands in it, or when it joins two sides that are
            // both visited and not hidden.
            if (!ReferenceEquals(con, area))
            {
                // A connector touching fewer than two areas is drawn only while the player stands
                // in it.
                if (sides.Count < 2)
                    continue;
                if (!sides.All(r => ReferenceEquals(r, room.Part) || Visited(r))
                    || sides.Any(r => HiddenConnector(con, r, ReferenceEquals(r, room.Part) ? _current : null)))
                    continue;
            }
            _draw.Add((con, -1, Depth(con)));
        }
        foreach (AreaMapModel.Part part in room.Near)
            if (Visited(part))
                _draw.Add((part, -1, Depth(part)));
        // BuildDoors runs before any door is added, so it sees only the parts chosen above.
        if (LoadDoor())
        {
            BuildDoors(room);
            for (int i = 0; i < _doors.Count; i++)
                _draw.Add((null, i, Vector3.TransformPosition(_doors[i].Pos, view).Z));
        }
        // Ascending view-space Z puts the farthest items first (the camera looks down -Z), so
        // nearer items are painted over them.
        _draw.Sort((x, y) => x.Z.CompareTo(y.Z));
        foreach ((AreaMapModel.Part? part, int door, float _) in _draw)
            if (part != null)
            {
                // Only rooms with corridor pieces filter faces by piece; connectors and plain
                // rooms draw every face.
                bool detail = !part.IsConnector && CorridorMap.Of(part.Name).Length != 0;
                DrawPart(n, view, Screen, room.Model, part, detail ? CorridorMap.PolyPieces(room.Model, part) : null,
                    detail ? ShowPieces(part, ReferenceEquals(part, room.Part) ? _current : null) : null);
            }
            else
                DrawSmall(n, view, _door!, _doors[door].Pos, _doors[door].Rot, _doors[door].Colour, Screen);
        Resolve(n, size, pixels);
    }

    // The player marker, painted from above to fill the panel.
    public static bool PaintMarker(ColorRgba[] pixels, int size, out float share)
    {
        share = 0;
        if (!LoadMarker())
            return false;
        int n = size;
        _buf = new float[n * n * 4];
        Matrix4 view = ViewOf(Vector3.Zero, -Vector3.UnitZ);
        float k = n / 2f / (_markerRadius * MarkerMargin);
        float c = n / 2f;
        DrawMarker(n, view, Vector3.Zero, -Vector3.UnitZ, 1, v => new Vector2(c + v.X * k, c - v.Y * k));
        Resolve(n, size, pixels);
        share = MarkerShare * MarkerMargin;
        return true;
    }

    /// <summary>
    /// Averages the samples of each pixel and divides colour by alpha to undo the premultiply. Red
    /// blended at alpha 0.6 onto empty stores r 0.6, a 0.6, which resolves to 255 red at alpha 153.
    /// Pixels with almost no alpha become fully transparent.
    /// </summary>
    static void Resolve(int n, int size, ColorRgba[] pixels)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                for (int sy = 0; sy < Super; sy++)
                    for (int sx = 0; sx < Super; sx++)
                    {
                        int o = (((y * Super) + sy) * n + (x * Super + sx)) * 4;
                        r += _buf[o];
                        g += _buf[o + 1];
                        b += _buf[o + 2];
                        a += _buf[o + 3];
                    }
                a /= Super * Super;
                pixels[y * size + x] = a <= 1e-4f
                    ? new ColorRgba(0, 0, 0, 0)
                    : new ColorRgba(ToByte(r / (Super * Super) / a), ToByte(g / (Super * Super) / a),
                        ToByte(b / (Super * Super) / a), ToByte(a));
            }
    }

    /// <summary>
    /// Faces are fanned from their first vertex into triangles and drawn back to front within the
    /// part. Faces owned by a hidden piece are skipped; faces owned by no piece (index -1) always
    /// draw.
    /// </summary>
    static void DrawPart(int n, Matrix4 view, Func<Vector3, Vector2> screen, AreaMapModel model, AreaMapModel.Part part,
                         sbyte[]? polyPiece = null, bool[]? showPiece = null)
    {
        MapGeometry nav = part.Nav;
        Vector3[] points = new Vector3[nav.Points.Count];
        for (int i = 0; i < points.Length; i++)
            points[i] = Vector3.TransformPosition(nav.Points[i], view);
        IReadOnlyList<Material> materials = model.Model.Materials;
        _tris.Clear();
        _edges.Clear();
        for (int i = 0; i < nav.Polys.Count; i++)
        {
            MapGeometry.Poly poly = nav.Polys[i];
            if (polyPiece != null && showPiece != null && polyPiece[i] >= 0 && !showPiece[polyPiece[i]])
                continue;
            Material material = materials[poly.Material];
            Vector3 first = points[nav.Indices[poly.Start]];
            // The normal comes from the first three view-space vertices; a degenerate one skips
            // the face.
            Vector3 normal = Vector3.Cross(points[nav.Indices[poly.Start + 1]] - first, points[nav.Indices[poly.Start + 2]] - first);
            if (normal.LengthSquared < 1e-12f)
                continue;
            normal.Normalize();
            // back means the normal points away from the camera along view Z, which is then tested
            // against the material's culling mode.
            bool back = normal.Z < 0;
            if (material.Culling == CullingMode.Front && !back)
                continue;
            if (material.Culling == CullingMode.Back && back)
                continue;
            float alpha = SurfaceAlpha * (material.Alpha / 31f);
            // SurfaceAlpha * a / 31 * 31 is 0.6a, so material alpha 0 or 1 is dropped and 2
            // (giving 1.2) is kept.
            if (alpha * 31 <= 1)
                continue;
            // Faces turned toward or away from the view are brighter (up to 0.8 of Surface) than
            // faces seen edge-on (0.4).
            Vector3 colour = Surface * (0.4f + 0.4f * MathF.Abs(normal.Z));
            float depth = 0;
            for (int j = 0; j < poly.Count; j++)
                depth += points[nav.Indices[poly.Start + j]].Z;
            depth /= poly.Count;
            Vector2 a = screen(first);
            for (int j = 1; j + 1 < poly.Count; j++)
            {
                Vector2 b = screen(points[nav.Indices[poly.Start + j]]);
                Vector2 c = screen(points[nav.Indices[poly.Start + j + 1]]);
                _tris.Add((a, b, c, depth, colour, alpha));
                // Only back-facing, non-top faces feed the outline. Shared vertices transform to
                // identical floats, so a shared edge gets the same key from both faces.
                if (back && !poly.Top)
                {
                    AddEdge(a, b);
                    AddEdge(b, c);
                    AddEdge(c, a);
                }
            }
        }
        _tris.Sort((x, y) => x.Depth.CompareTo(y.Depth));
        foreach ((Vector2 A, Vector2 B, Vector2 C, float Depth, Vector3 Colour, float Alpha) tri in _tris)
            FillTriangle(n, tri.A, tri.B, tri.C, tri.Colour, tri.Alpha);
        // Edges used by a single face are the outline.
        foreach (KeyValuePair<(Vector2 A, Vector2 B), int> edge in _edges)
            if (edge.Value == 1)
                DrawLine(n, edge.Key.A, edge.Key.B, 2, Outline, OutlineAlpha);
    }

    /// <summary>
    /// Own-room doors go in first so the distance check in AddDoors keeps their lock colours over a
    /// neighbour's copy of the same door.
    /// </summary>
    static void BuildDoors(Room room)
    {
        _doors.Clear();
        int layer = DoorLayer(room);
        int count = _draw.Count;
        AddDoors(room.Part, layer, true);
        for (int i = 0; i < count; i++)
        {
            AreaMapModel.Part? part = _draw[i].Part;
            if (part != null && !ReferenceEquals(part, room.Part) && !part.IsConnector)
                AddDoors(part, layer, false);
        }
    }

    /// <summary>
    /// BossFlags packs two bits per area for eight areas: area 2 gives (flags &gt;&gt; 4) &amp; 3.
    /// No save, an index outside 0 to 7 or any exception gives -1.
    /// </summary>
    static int DoorLayer(Room room)
    {
        try
        {
            if (GameState.StorySave != null)
            {
                int areaIndex = Metadata.GetAreaInfo(room.Part.RoomId);
                return areaIndex < 0 || areaIndex >= 8 ? -1 : ((int)GameState.StorySave.BossFlags >> (2 * areaIndex)) & 3;
            }
        }
        catch (Exception) { }
        return -1;
    }

    /// <summary>
    /// Door positions are room-relative and become model space by adding the part's origin. A door
    /// within 0.1 units of one already placed, or hidden by its corridor piece, is skipped.
    /// </summary>
    static void AddDoors(AreaMapModel.Part part, int layer, bool own)
    {
        foreach (DoorInfo door in DoorsOf(part.Name, layer))
        {
            Vector3 pos = door.Position + part.Origin;
            if (_doors.Any(d => (d.Pos - pos).LengthSquared < 0.01f) || HiddenDoor(part.Name, door.EntityId))
                continue;
            Vector3 colour;
            if (own)
            {
                int state;
                try { state = GameState.StorySave?.GetRoomState(part.RoomId, door.EntityId) ?? -1; }
                catch (Exception) { state = -1; }
                // A saved state of 1 or more means locked; with no saved state the entity's own
                // locked flag decides.
                bool locked = state >= 1 || (state < 0 && door.Locked);
                // DoorColour is in 0 to 31 units, so dividing by 31 gives 0 to 1: palette 3 gives
                // (0,31,0), pure green. Unlocked doors use entry 0, and palettes 8 and above a
                // grey of 20.
                colour = (!locked ? DoorColour[0] : door.Palette < 8 ? DoorColour[(int)door.Palette] : new Vector3(20)) / 31f;
            }
            else
            {
                // Doors of other rooms show only where a drawn connector reaches them.
                if (!WalkedThrough(pos))
                    continue;
                colour = OpenDoor;
            }
            _doors.Add((pos, door.Rot, colour));
        }
    }

    /// <summary>
    /// True when the door lies inside the box of any drawn connector grown by 3 units on each side.
    /// </summary>
    static bool WalkedThrough(Vector3 door)
    {
        foreach ((AreaMapModel.Part? part, int _, float _) in _draw)
            if (part != null && part.IsConnector)
            {
                Vector3 min = part.Min - new Vector3(3);
                Vector3 max = part.Max + new Vector3(3);
                if (door.X >= min.X && door.X <= max.X && door.Y >= min.Y && door.Y <= max.Y && door.Z >= min.Z && door.Z <= max.Z)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// The room name is upper-cased for the metadata lookup. On any exception the list is emptied
    /// and that empty list is cached.
    /// </summary>
    static List<DoorInfo> DoorsOf(string room, int layer)
    {
        if (_roomDoors.TryGetValue((room, layer), out List<DoorInfo>? doors))
            return doors;
        doors = [];
        try
        {
            RoomMetadata? meta = Metadata.GetRoomByName(room.ToUpperInvariant()).Item1;
            if (meta?.EntityPath != null)
                foreach (Entity entity in Read.GetEntities(meta.EntityPath, layer, false, false))
                    if (entity.Type == EntityType.Door && entity is Entity<DoorEntityData> door)
                        doors.Add(new DoorInfo(PauseMap.DoorPoint(entity, door.Data, room), PauseMap.Basis(entity.FacingVector, entity.UpVector),
                            entity.EntityId, door.Data.PaletteId, door.Data.Locked != 0));
        }
        catch (Exception) { doors.Clear(); }
        _roomDoors[(room, layer)] = doors;
        return doors;
    }

    /// <summary>
    /// The load runs once; if it gives null, doors stay off for as long as the process runs.
    /// </summary>
    static bool LoadDoor()
    {
        if (!_doorTried)
        {
            _doorTried = true;
            _door = PauseMap.SmallModel.Load("hud/Door_NAV_Model.bin", null);
        }
        return _door != null;
    }

    /// <summary>
    /// Vertices come in threes, one triangle each; a corner is rotated by rot, moved to pos, then
    /// put in view space. The shade keeps every face between 0.8 and 1.0 of the door colour.
    /// </summary>
    static void DrawSmall(int n, Matrix4 view, PauseMap.SmallModel model, Vector3 pos, Matrix3 rot, Vector3 colour, Func<Vector3, Vector2> screen)
    {
        _tris.Clear();
        for (int i = 0; i + 2 < model.Corners.Count; i += 3)
        {
            Vector3 a = W(model.Corners[i]);
            Vector3 b = W(model.Corners[i + 1]);
            Vector3 c = W(model.Corners[i + 2]);
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.LengthSquared < 1e-12f)
                continue;
            normal.Normalize();
            if (model.Model.Materials[model.Materials[i / 3]].Culling == CullingMode.Front && normal.Z <= 0)
                continue;
            float shade = 0.8f + 0.2f * MathF.Abs(normal.Z);
            _tris.Add((screen(a), screen(b), screen(c), (a.Z + b.Z + c.Z) / 3, colour * shade, 1f));
        }
        _tris.Sort((x, y) => x.Depth.CompareTo(y.Depth));
        foreach ((Vector2 A, Vector2 B, Vector2 C, float Depth, Vector3 Colour, float Alpha) tri in _tris)
            FillTriangle(n, tri.A, tri.B, tri.C, tri.Colour, tri.Alpha);

        Vector3 W(Vector3 p) => Vector3.TransformPosition(pos + p * rot, view);
    }

    /// <summary>
    /// The radius is the farthest corner from the model's origin; a marker with no extent counts as
    /// not loaded.
    /// </summary>
    static bool LoadMarker()
    {
        if (!_markerTried)
        {
            _markerTried = true;
            _marker = PauseMap.SmallModel.Load("hud/PlayerPos_NAV_Model.bin", null);
            if (_marker != null)
                foreach (Vector3 corner in _marker.Corners)
                    _markerRadius = MathF.Max(_markerRadius, corner.Length);
        }
        return _marker != null && _markerRadius > 0;
    }

    /// <summary>
    /// Unlike DrawSmall, each triangle takes its colour from the marker model itself, and the model
    /// is scaled before turning.
    /// </summary>
    static void DrawMarker(int n, Matrix4 view, Vector3 at, Vector3 forward, float scale, Func<Vector3, Vector2> screen)
    {
        if (!LoadMarker())
            return;
        PauseMap.SmallModel marker = _marker!;
        Matrix3 rot = PauseMap.Basis(forward, Vector3.UnitY);
        _tris.Clear();
        for (int i = 0; i + 2 < marker.Corners.Count; i += 3)
        {
            Vector3 a = W(marker.Corners[i]);
            Vector3 b = W(marker.Corners[i + 1]);
            Vector3 c = W(marker.Corners[i + 2]);
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.LengthSquared < 1e-12f)
                continue;
            normal.Normalize();
            if (marker.Model.Materials[marker.Materials[i / 3]].Culling == CullingMode.Front && normal.Z <= 0)
                continue;
            float shade = 0.8f + 0.2f * MathF.Abs(normal.Z);
            _tris.Add((screen(a), screen(b), screen(c), (a.Z + b.Z + c.Z) / 3, marker.Colours[i / 3] * shade, 1f));
        }
        _tris.Sort((x, y) => x.Depth.CompareTo(y.Depth));
        foreach ((Vector2 A, Vector2 B, Vector2 C, float Depth, Vector3 Colour, float Alpha) tri in _tris)
            FillTriangle(n, tri.A, tri.B, tri.C, tri.Colour, tri.Alpha);

        Vector3 W(Vector3 p) => Vector3.TransformPosition(at + p * scale * rot, view);
    }

    /// <summary>
    /// Clamps to 0 to 1 and rounds: 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    static byte ToByte(float v)
        => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

    /// <summary>
    /// Endpoints are ordered by X then Y so a-b and b-a count as one edge.
    /// </summary>
    static void AddEdge(Vector2 a, Vector2 b)
    {
        (Vector2 A, Vector2 B) key = a.X < b.X || (a.X == b.X && a.Y < b.Y) ? (a, b) : (b, a);
        _edges[key] = _edges.TryGetValue(key, out int count) ? count + 1 : 1;
    }

    /// <summary>
    /// Premultiplied over: the new colour is weighted by alpha and what was there by 1 - alpha.
    /// There is no bounds check, so callers pass only pixels inside the panel.
    /// </summary>
    static void Blend(int n, int x, int y, Vector3 colour, float alpha)
    {
        int o = (y * n + x) * 4;
        float keep = 1 - alpha;
        _buf[o] = colour.X * alpha + _buf[o] * keep;
        _buf[o + 1] = colour.Y * alpha + _buf[o + 1] * keep;
        _buf[o + 2] = colour.Z * alpha + _buf[o + 2] * keep;
        _buf[o + 3] = alpha + _buf[o + 3] * keep;
    }

    /// <summary>
    /// The signed area's sign lets Clip treat either winding alike. Rows are clamped to the panel
    /// and sampled at their centres.
    /// </summary>
    static void FillTriangle(int n, Vector2 a, Vector2 b, Vector2 c, Vector3 colour, float alpha)
    {
        float area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        if (MathF.Abs(area) < 1e-6f)
            return;
        float sign = MathF.Sign(area);
        int top = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
        int bottom = Math.Min(n - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
        for (int y = top; y <= bottom; y++)
        {
            float py = y + 0.5f;
            float lo = 0, hi = n;
            if (!Clip(a, b, py, sign, ref lo, ref hi) || !Clip(b, c, py, sign, ref lo, ref hi) || !Clip(c, a, py, sign, ref lo, ref hi))
                continue;
            // A pixel is filled when its centre lies in the span: lo 3.2 and hi 7.4 fill pixels 3
            // to 6, as 3.5 and 6.5 fall inside and 7.5 does not.
            int left = Math.Max(0, (int)MathF.Ceiling(lo - 0.5f));
            int right = Math.Min(n - 1, (int)MathF.Floor(hi - 0.5f));
            for (int x = left; x <= right; x++)
                Blend(n, x, y, colour, alpha);
        }
    }

    // Narrows a scanline's span to the inside of the edge p-q.
    static bool Clip(Vector2 p, Vector2 q, float py, float sign, ref float lo, ref float hi)
    {
        float slope = -(q.Y - p.Y) * sign;
        float offset = ((q.X - p.X) * (py - p.Y) + (q.Y - p.Y) * p.X) * sign;
        if (MathF.Abs(slope) < 1e-9f)
            return offset >= 0;
        float x = -offset / slope;
        if (slope > 0)
            lo = MathF.Max(lo, x);
        else
            hi = MathF.Min(hi, x);
        return lo <= hi;
    }

    /// <summary>
    /// The line becomes a quad stretched by half the width past both ends and to both sides, drawn
    /// as two triangles; width 2 covers a pixel each side.
    /// </summary>
    static void DrawLine(int n, Vector2 a, Vector2 b, float width, Vector3 colour, float alpha)
    {
        Vector2 d = b - a;
        if (d.LengthSquared < 1e-8f)
            return;
        Vector2 side = new Vector2(-d.Y, d.X).Normalized() * (width / 2);
        Vector2 along = d.Normalized() * (width / 2);
        Vector2 p0 = a - along - side;
        Vector2 p1 = b + along - side;
        Vector2 p2 = b + along + side;
        Vector2 p3 = a - along + side;
        FillTriangle(n, p0, p1, p2, colour, alpha);
        FillTriangle(n, p0, p2, p3, colour, alpha);
    }

    /// <summary>
    /// Surface, Outline and OpenDoor are 0 to 1 colours; DoorColour entries are in 0 to 31 units
    /// and are divided in AddDoors.
    /// </summary>
    static readonly Vector3 Surface = new(0.957f, 0.408f, 0.020f);
    static readonly Vector3 Outline = new(1.000f, 0.529f, 0.024f);
    static readonly Vector3[] DoorColour =
    [
        new(28, 28, 28), new(31, 31, 0), new(30, 18, 10), new(0, 31, 0),
        new(31, 0, 0), new(20, 9, 31), new(31, 16, 0), new(0, 16, 31),
    ];
    static readonly Vector3 OpenDoor = new(0.016f, 0.725f, 0.075f);

    /// <summary>
    /// Cached map data for one room: its model and part, its frame half-width, each touching
    /// connector with the areas it joins, and the neighbouring rooms reached through them.
    /// </summary>
    sealed class Room
    {
        public AreaMapModel Model = null!;
        public AreaMapModel.Part Part = null!;
        public float Half;
        public Dictionary<AreaMapModel.Part, float> ConnectorHalf = new();
        public List<(AreaMapModel.Part Con, List<AreaMapModel.Part> Sides)> Connectors = [];
        public List<AreaMapModel.Part> Near = [];
    }

    /// <summary>
    /// Position is relative to the room; Rot is the basis built from the door entity's facing and
    /// up vectors.
    /// </summary>
    sealed record DoorInfo(Vector3 Position, Matrix3 Rot, int EntityId, uint Palette, bool Locked);
}
