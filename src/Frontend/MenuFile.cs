using System.Text;

namespace MphRecomp.Frontend;

/// <summary>
/// The game's menu data, read from the user's game files: its pages, the widgets their items draw and the strings
/// their texts show.
/// </summary>
/// <remarks>
/// Little-endian. The header is "MENU", u16 page count, u16 widget count, u16 string count, u16 0, then u32
/// offsets of the page table (one u32 offset per page), the widgets and the strings. A string is a u16 length and
/// its UTF-8 bytes. A widget (0x1C) is u32 offsets of its model path and animation path (0: none), u16 frames, u16
/// 0, then its box x0, y0, x1, y1 (f32). Lists are at an offset (0: empty) as a u16 count, u16 0 and the records:
/// <list type="bullet">
/// <item>page (0x20): u32 Field0, offsets of its items, actions and timers, u32 0, u16 Field14, u16 Field16,
/// u32 Field18, u8 Flags, u8 Field1D, u8 Field1E, u8 0;</item>
/// <item>item (0x3C): u16 Index, u16 Delay, offsets of its states, links and actions, u16 press and focus sounds
/// (0: none), f32 Depth, u32 Field18, u32 Field1C, f32 X, f32 Y, s16 StretchX, s16 StretchDown, u32 Field2C,
/// u32 Field30, u8 Field34, u8 Field35, u16 Flags, u8 0, u8 Field39, u16 Field3A;</item>
/// <item>state (0x0C): u8 Code, u8 Kind, u16 Field2, s16 WidgetIndex, u16 WidgetFlags, u32 offset of its text
/// (0: none), a text (0x18) being u16 StringId, u16 StringField, u32 StartColor, u32 EndColor, u16 WrapWidth,
/// u16 Duration, u8 Size, u8 Format1, u8 Format2, u8 Align, u8 Flags, u8 Field15, u16 Field16;</item>
/// <item>link (8): u16 Event, u8 Condition, u8 State, s16 Target, u16 0;</item>
/// <item>action (0x18): u16 Kind, u8 Field2, u8 Flags, u16 Field4, s16 RectX, RectY, RectW, RectH, u16 0, offset
/// of its calls (u16 delay, u16 call each), u16 Item, u8 TargetPage, u8 Field17;</item>
/// <item>timer (4): u16 frame, u16 page.</item>
/// </list>
/// </remarks>
public sealed class MenuFile
{
    /// <summary>Where the menu data is among the game's files.</summary>
    public const string DataFile = "menus/menu.bin";

    private readonly List<MenuPage> _pages;
    private readonly List<MenuWidget> _widgets;

    private MenuFile(List<MenuPage> pages, List<MenuWidget> widgets, string[] strings, MenuSounds sounds)
        => (_pages, _widgets, Strings, Sounds) = (pages, widgets, strings, sounds);

    public IReadOnlyList<MenuPage> Pages => _pages;
    public IReadOnlyList<MenuWidget> Widgets => _widgets;
    /// <summary>The game's own strings, by id.</summary>
    public IReadOnlyList<string> Strings { get; }
    /// <summary>The sounds of the game's own items.</summary>
    public MenuSounds Sounds { get; }

    /// <summary>The menu data from the game's files.</summary>
    public static MenuFile Load() => Read(MphRead.Read.ReadFile(DataFile));

    public static MenuFile Read(byte[] data)
    {
        if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "MENU")
            throw new InvalidDataException("not menu data: bad magic");
        try
        {
            var r = new BinaryReader(new MemoryStream(data));
            r.BaseStream.Position = 4;
            int pageCount = r.ReadUInt16(), widgetCount = r.ReadUInt16(), stringCount = r.ReadUInt16();
            r.ReadUInt16();
            uint pageTable = r.ReadUInt32(), widgetTable = r.ReadUInt32(), stringTable = r.ReadUInt32();
            var strings = new string[stringCount];
            r.BaseStream.Position = stringTable;
            for (int i = 0; i < stringCount; i++)
                strings[i] = Encoding.UTF8.GetString(Bytes(r, r.ReadUInt16()));
            var widgets = new List<MenuWidget>();
            for (int i = 0; i < widgetCount; i++)
            {
                r.BaseStream.Position = widgetTable + i * 0x1C;
                uint model = r.ReadUInt32(), anim = r.ReadUInt32();
                int frames = r.ReadUInt16();
                r.ReadUInt16();
                float x0 = r.ReadSingle(), y0 = r.ReadSingle(), x1 = r.ReadSingle(), y1 = r.ReadSingle();
                widgets.Add(new MenuWidget(Path(r, model)!, Path(r, anim), frames, x0, y0, x1, y1));
            }
            var sounds = new MenuSounds();
            var pages = new List<MenuPage>();
            for (int p = 0; p < pageCount; p++)
            {
                r.BaseStream.Position = pageTable + p * 4;
                r.BaseStream.Position = r.ReadUInt32();
                uint field0 = r.ReadUInt32(), items = r.ReadUInt32(), actions = r.ReadUInt32(), timers = r.ReadUInt32();
                r.ReadUInt32();
                ushort field14 = r.ReadUInt16(), field16 = r.ReadUInt16();
                uint field18 = r.ReadUInt32();
                byte flags = r.ReadByte(), field1D = r.ReadByte(), field1E = r.ReadByte();
                int page = p;
                pages.Add(new MenuPage
                {
                    Index = p, Field0 = field0, Field14 = field14, Field16 = field16, Field18 = field18,
                    Flags = flags, Field1D = field1D, Field1E = field1E,
                    Items = List(r, items, 0x3C, () => ReadItem(r, page, sounds)),
                    Actions = List(r, actions, 0x18, () => ReadAction(r)),
                    Timers = List(r, timers, 4, () => ((int)r.ReadUInt16(), (int)r.ReadUInt16())),
                });
            }
            return new MenuFile(pages, widgets, strings, sounds);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("menu data is short");
        }
    }

    private static MenuItem ReadItem(BinaryReader r, int page, MenuSounds sounds)
    {
        int index = r.ReadUInt16(), delay = r.ReadUInt16();
        uint states = r.ReadUInt32(), links = r.ReadUInt32(), actions = r.ReadUInt32();
        sounds.Set(page, index, r.ReadUInt16(), r.ReadUInt16());
        var item = new MenuItem
        {
            Index = index, Delay = delay, Depth = r.ReadSingle(), Field18 = r.ReadUInt32(), Field1C = r.ReadUInt32(),
            X = r.ReadSingle(), Y = r.ReadSingle(), StretchX = r.ReadInt16(), StretchDown = r.ReadInt16(),
            Field2C = r.ReadUInt32(), Field30 = r.ReadUInt32(), Field34 = r.ReadByte(), Field35 = r.ReadByte(),
            Flags = r.ReadUInt16(),
        };
        r.ReadByte();
        item.Field39 = r.ReadByte();
        item.Field3A = r.ReadUInt16();
        item.States = List(r, states, 0x0C, () => ReadState(r));
        item.Links = List(r, links, 8, () =>
        {
            var link = new MenuLink(r.ReadUInt16(), 0, 0) { Condition = (MenuCondition)r.ReadByte() };
            link.State = (MenuState)r.ReadByte();
            link.Target = r.ReadInt16();
            return link;
        });
        item.Actions = List(r, actions, 0x18, () => ReadAction(r));
        return item;
    }

    private static MenuItemState ReadState(BinaryReader r)
    {
        int code = r.ReadByte();
        byte kind = r.ReadByte();
        ushort field2 = r.ReadUInt16();
        int widget = r.ReadInt16();
        ushort widgetFlags = r.ReadUInt16();
        uint text = r.ReadUInt32();
        MenuTextStyle? style = null;
        if (text != 0)
        {
            r.BaseStream.Position = text;
            style = new MenuTextStyle
            {
                StringId = r.ReadUInt16(), StringField = r.ReadUInt16(), StartColor = r.ReadUInt32(), EndColor = r.ReadUInt32(),
                WrapWidth = r.ReadUInt16(), Duration = r.ReadUInt16(), Size = r.ReadByte(), Format1 = r.ReadByte(),
                Format2 = r.ReadByte(), Align = r.ReadByte(), Flags = r.ReadByte(), Field15 = r.ReadByte(), Field16 = r.ReadUInt16(),
            };
        }
        return new MenuItemState { Code = code, Kind = kind, Field2 = field2, WidgetIndex = widget, WidgetFlags = widgetFlags, Text = style };
    }

    private static MenuAction ReadAction(BinaryReader r)
    {
        int kind = r.ReadUInt16();
        byte field2 = r.ReadByte(), flags = r.ReadByte();
        ushort field4 = r.ReadUInt16();
        short x = r.ReadInt16(), y = r.ReadInt16(), w = r.ReadInt16(), h = r.ReadInt16();
        r.ReadUInt16();
        uint calls = r.ReadUInt32();
        ushort item = r.ReadUInt16();
        byte target = r.ReadByte(), field17 = r.ReadByte();
        return new MenuAction
        {
            Kind = kind, Field2 = field2, Flags = flags, Field4 = field4, RectX = x, RectY = y, RectW = w, RectH = h,
            Calls = List(r, calls, 4, () => ((int)r.ReadUInt16(), (int)r.ReadUInt16())), Item = item, TargetPage = target, Field17 = field17,
        };
    }

    /// <summary>The records of the list at offset, each read by read from its own place.</summary>
    private static List<T> List<T>(BinaryReader r, uint offset, int size, Func<T> read)
    {
        var list = new List<T>();
        if (offset == 0)
            return list;
        r.BaseStream.Position = offset;
        int count = r.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            r.BaseStream.Position = offset + 4 + i * size;
            list.Add(read());
        }
        return list;
    }

    private static string? Path(BinaryReader r, uint offset)
    {
        if (offset == 0)
            return null;
        r.BaseStream.Position = offset;
        return Encoding.UTF8.GetString(Bytes(r, r.ReadUInt16()));
    }

    private static byte[] Bytes(BinaryReader r, int count)
    {
        byte[] bytes = r.ReadBytes(count);
        return bytes.Length == count ? bytes : throw new EndOfStreamException();
    }

    /// <summary>A widget's name: its model's file name without "_Model.bin".</summary>
    public string WidgetName(int widget)
    {
        string path = _widgets[widget].ModelPath;
        string name = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.EndsWith("_Model.bin", StringComparison.OrdinalIgnoreCase) ? name[..^"_Model.bin".Length] : name;
    }

    /// <summary>The widget that draws that model, added (with no box) when no widget does yet.</summary>
    public int WidgetIndex(string modelPath, string? animationPath)
    {
        int index = _widgets.FindIndex(w => string.Equals(w.ModelPath, modelPath, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            return index;
        _widgets.Add(new MenuWidget(modelPath, animationPath, 1, 0, 0, 0, 0));
        return _widgets.Count - 1;
    }

    /// <summary>Puts the page make builds for that index in the place of page index.</summary>
    public MenuPage ReplacePage(int index, Func<int, MenuPage> make) => _pages[index] = make(index);
}

/// <summary>
/// A widget: the model (and its animation) an item draws, its frame count and its box around the item's place.
/// The model itself is the renderer's; here a widget is drawn as its box.
/// </summary>
public sealed record MenuWidget(string ModelPath, string? AnimationPath, int Frames, float X0, float Y0, float X1, float Y1);

/// <summary>The sounds of the game's own items, by page and item number: on a press, and when focus comes to it.</summary>
public sealed class MenuSounds
{
    private readonly Dictionary<(int, int), (int, int)> _sounds = new();

    internal void Set(int page, int item, int press, int focus) => _sounds[(page, item)] = (press, focus);

    /// <summary>The item's press and focus sounds, 0 for none.</summary>
    public (int Press, int Focus) Item(int page, int item) => _sounds.TryGetValue((page, item), out var s) ? s : (0, 0);
}
