/*
 * Handles hunter picking and the colour pop-up for multiplayer seats, for both local lobby seats
 * and a single online badge. A badge tap (ColourBadgeTouch for local seats, OnlineBadgeTouch for
 * the registered online badge) builds a ColourPop and hands it to AskColourPop. AskColourPop wires
 * drawing, touch and stepping into the shared Popup and commits through ConfirmColourPop when the
 * answer is yes. The open pop-up is tracked in _colourPop, which ColourPopLive clears or closes
 * once its page, seat or popup body is gone. Free colours come from LookAlikes over a player list
 * built from the used seats. Badge textures blend a body and a strap colour taken from each
 * character picture's dominant colours.
 */
using System.Diagnostics;
using System.Linq;
using MphRead;
using MphRecomp.Config;
using MphRecomp.Import;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>Slot colour pop-up: page, seat and the displayed colour in force.</summary>
    private sealed class ColourPop
    {
        /// <summary>
        /// Page index the pop-up was opened on; ColourPopLive and ConfirmColourPop drop or ignore
        /// the pop-up once the menu is on another page.
        /// </summary>
        public int Page;
        /// <summary>
        /// For local seats this is the seat index; for the online badge it holds the position in
        /// the callback's player list instead.
        /// </summary>
        public int Seat;
        /// <summary>
        /// Candidate colour being shown, stepped through the free list; 0 is the default colour.
        /// </summary>
        public int Colour;
        /// <summary>
        /// Set by AskColourPop; ColourPopLive checks that Popup still holds this exact body.
        /// </summary>
        public MenuPopup.Body Body;
        /// <summary>Online use only: who is picking and the means to commit — absent for the local seats.</summary>
        public Func<(List<MatchPlayer> Players, int At)?>? Online;
        /// <summary>
        /// Online only: receives the confirmed colour after _setup.MyColour has been updated.
        /// </summary>
        public Action<int>? Pick;
    }

    /// <summary>
    /// Bot picking is handled first so _setup is untouched, then the join hunter page joins
    /// directly and any other page writes the pick into seat 0.
    /// </summary>
    private void Pick(MenuEngine menu, Hunter hunter, string skin)
    {
        // Original skins are kept as null, so setup and seats only carry a skin name for
        // non-original skins.
        string? mySkin = Characters.IsOriginal(skin) ? null : skin;
        string? character = Characters.IdFor(hunter, mySkin);
        if (BotPicking)
        {
            BotPicked(menu, hunter, mySkin, character);
            return;
        }
        _setup.MyHunter = hunter;
        _setup.MySkin = mySkin;
        _setup.MyCharacter = character;
        Log?.Invoke($"multiplayer: picked {hunter}{(mySkin != null ? " in " + mySkin : "")}{(character != null ? " (" + character + ")" : "")}");
        if (menu.Page?.Index == JoinHunterPage)
        {
            JoinAs(menu, hunter, character, mySkin);
            return;
        }
        // Seat 0 takes the pick along with the remembered _setup.MyColour as its colour.
        Seat seat = _setup.Seats[0];
        seat.Hunter = hunter;
        seat.Skin = mySkin;
        seat.Character = character;
        seat.ColourPick = _setup.MyColour;
        OnlineHunterPicked = true;
        menu.GoTo(AfterHunter);
    }

    /// <summary>
    /// While this is true the local colour badges ignore taps and an open local pop-up is closed.
    /// </summary>
    private static bool TeamLobby => MatchSettings.IsTeamMode(_setup.TeamPlay ? CurrentMode.Teams : CurrentMode.Solo);

    /// <summary>
    /// Index maps each seat to its position in the compact player list, or -1 when unused; seats 0
    /// and 2 used out of four give [0, -1, 1, -1].
    /// </summary>
    private static (List<MatchPlayer> Players, int[] Index) LobbyPlayers()
    {
        var players = new List<MatchPlayer>();
        int[] index = new int[_setup.Seats.Length];
        for (int s = 0; s < _setup.Seats.Length; s++)
        {
            Seat seat = _setup.Seats[s];
            index[s] = -1;
            if (seat.Used)
            {
                index[s] = players.Count;
                players.Add(new MatchPlayer
                {
                    Hunter = seat.Hunter,
                    Bot = seat.Bot,
                    Remote = seat.Remote,
                    Skin = seat.Skin,
                    Character = seat.Character,
                    ColourPick = seat.ColourPick,
                });
            }
        }
        return (players, index);
    }

    /// <summary>
    /// Cached result is reused only while every seat still matches it and less than one second
    /// (Stopwatch.Frequency ticks) has passed; otherwise the list and its copy indices are rebuilt.
    /// </summary>
    private static (List<MatchPlayer> Players, int[] Index, int[] Colour) LobbyColours()
    {
        long now = Stopwatch.GetTimestamp();
        if (_lobbyColours is { } cached)
        {
            var (cachedPlayers, cachedIndex, _) = cached;
            if (SameSeats(cachedPlayers, cachedIndex) && now - _lobbyColoursAt < Stopwatch.Frequency)
            {
                return cached;
            }
        }
        var (players, index) = LobbyPlayers();
        _lobbyColoursAt = now;
        _lobbyColours = (players, index, LookAlikes.CopyIndices(players, true));
        return _lobbyColours.Value;
    }

    private static bool SameSeats(List<MatchPlayer> players, int[] index)
    {
        if (index.Length != _setup.Seats.Length)
        {
            return false;
        }
        for (int s = 0; s < index.Length; s++)
        {
            Seat seat = _setup.Seats[s];
            // A used seat must have a cached position and an unused one must have -1, otherwise
            // the cache is stale.
            if (seat.Used != index[s] >= 0)
            {
                return false;
            }
            if (seat.Used)
            {
                MatchPlayer player = players[index[s]];
                if (player.Hunter != seat.Hunter || player.Bot != seat.Bot || player.Remote != seat.Remote
                    || player.Skin != seat.Skin || player.Character != seat.Character || player.ColourPick != seat.ColourPick)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Shown one-based for non-zero values, so c = 2 gives "colour  3"; 0 is always the default
    /// colour.
    /// </summary>
    private static string ColourName(int c)
    {
        if (c != 0)
        {
            return $"colour  {c + 1}";
        }
        return "default colour";
    }

    /// <summary>
    /// Returns whether the pop-up is still open, and drops the pop-up when it should no longer be
    /// shown.
    /// </summary>
    private bool ColourPopLive(MenuEngine menu)
    {
        if (_colourPop == null)
        {
            return false;
        }
        // Popup closed or replaced elsewhere: only forget the state, there is nothing left to
        // close.
        if (Popup == null || !Popup.Holds(_colourPop.Body))
        {
            _colourPop = null;
            return false;
        }
        // Online pop-ups end when the callback returns null; local ones end when the seat empties
        // or the lobby turns into a team lobby.
        bool gone = _colourPop.Online != null
            ? !_colourPop.Online().HasValue
            : !_setup.Seats[_colourPop.Seat].Used || TeamLobby;
        if (menu.Page?.Index != _colourPop.Page || menu.PendingPage != -1 || gone)
        {
            Popup.Close();
            _colourPop = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// An unused seat gives an empty list and a null player.
    /// </summary>
    private static List<int> FreeFor(int s, out MatchPlayer? player)
    {
        var (players, index) = LobbyPlayers();
        player = index[s] >= 0 ? players[index[s]] : null;
        if (index[s] < 0)
        {
            return new List<int>();
        }
        return LookAlikes.FreeColours(players, index[s], true);
    }

    /// <summary>
    /// Online pop-ups use the callback's list; a null result or an out-of-range position gives an
    /// empty list and a null player.
    /// </summary>
    private static List<int> FreeFor(ColourPop pop, out MatchPlayer? player)
    {
        if (pop.Online == null)
        {
            return FreeFor(pop.Seat, out player);
        }
        player = null;
        if (pop.Online() is not { } online)
        {
            return new List<int>();
        }
        var (players, at) = online;
        if (at < 0 || at >= players.Count)
        {
            return new List<int>();
        }
        player = players[at];
        return LookAlikes.FreeColours(players, at, true);
    }

    private void OpenColourPop(MenuEngine menu, int s)
    {
        if (Popup == null)
        {
            return;
        }
        // Starts from the seat's current colour taken from a freshly built list rather than the
        // cached one.
        var (players, index) = LobbyPlayers();
        if (index[s] < 0)
        {
            return;
        }
        var pop = new ColourPop
        {
            Page = menu.Page!.Index,
            Seat = s,
            Colour = LookAlikes.CopyIndices(players, true)[index[s]],
        };
        AskColourPop(menu, pop, players, index[s], SeatWho(s));
    }

    private void AskColourPop(MenuEngine menu, ColourPop pop, List<MatchPlayer> players, int at, string who)
    {
        MatchPlayer player = players[at];
        int s = pop.Seat;
        // Results are discarded; the calls request each free colour's picture before the user
        // steps to it.
        foreach (int colour in LookAlikes.FreeColours(players, at, true))
        {
            CharacterPictures.ForColour(PickerHdRoot, PickerPicturesDir, player, colour);
        }
        // Captured in a local so the touch handler plays its sound through the popup that asked.
        MenuPopup popup = Popup;
        pop.Body = new MenuPopup.Body
        {
            Width = PopW,
            Height = PopH,
            Draw = (tris, _, bx, by, strip) => DrawColourPop(menu, tris, pop, bx, by, strip),
            Touch = (x, _) =>
            {
                // Left 36 units step back, from 72 onwards step forward, and taps in between do
                // nothing and play no sound.
                if (x < 36f)
                {
                    StepColourPop(pop, -1);
                }
                else if (x >= 72f)
                {
                    StepColourPop(pop, 1);
                }
                else
                {
                    return;
                }
                popup.Sound?.Invoke(4, "colour step tap");
            },
            Step = d => StepColourPop(pop, d),
        };
        _colourPop = pop;
        popup.Ask(who + "\ncolour", pop.Body, yes =>
        {
            // Clears the shared state only if it still refers to this pop, so a newer pop-up
            // opened meanwhile keeps its state.
            if (ReferenceEquals(_colourPop, pop))
            {
                _colourPop = null;
            }
            if (yes)
            {
                ConfirmColourPop(menu, pop);
                return;
            }
            Log?.Invoke($"multiplayer: seat {s} colour pop-up closed (X)");
        });
        Log?.Invoke($"multiplayer: colour pop-up for seat {s} (on {ColourName(pop.Colour)})");
    }

    /// <summary>
    /// Steps through the colours free right now; with zero or one free there is nothing to step to.
    /// </summary>
    private static void StepColourPop(ColourPop pop, int step)
    {
        List<int> free = FreeFor(pop, out _);
        if (free.Count <= 1)
        {
            return;
        }
        int at = free.IndexOf(pop.Colour);
        // A colour that has left the free list restarts at the first free colour instead of
        // stepping.
        pop.Colour = free[at < 0 ? 0 : Wrap(at, step, free.Count)];
    }

    /// <summary>
    /// Rechecks the page and that the colour is still free, since the lobby can change while the
    /// pop-up is open; a failed check silently discards the choice.
    /// </summary>
    private void ConfirmColourPop(MenuEngine menu, ColourPop pop)
    {
        if (pop.Online != null)
        {
            if (menu.Page?.Index != pop.Page || !FreeFor(pop, out _).Contains(pop.Colour))
            {
                return;
            }
            _setup.MyColour = pop.Colour;
            Log?.Invoke("multiplayer: online seat picked " + ColourName(pop.Colour));
            pop.Pick?.Invoke(pop.Colour);
            return;
        }
        Seat seat = _setup.Seats[pop.Seat];
        if (menu.Page?.Index != pop.Page || !seat.Used || !FreeFor(pop.Seat, out _).Contains(pop.Colour))
        {
            return;
        }
        seat.ColourPick = pop.Colour;
        // MyColour follows seat 0 outside the join lobby, and any human seat inside it.
        bool joining = pop.Page == JoinLobbyPage;
        if (pop.Seat == 0 && !joining || joining && !seat.Bot)
        {
            _setup.MyColour = pop.Colour;
        }
        Log?.Invoke($"multiplayer: seat {pop.Seat} picked {ColourName(pop.Colour)}");
        // The lobby page is rebuilt via Lobby; in the join lobby the new colour is sent through
        // Lan instead.
        if (menu.Page?.Index == LobbyPage)
        {
            Lobby(menu, false);
            return;
        }
        if (joining)
        {
            Lan?.SendLook(pop.Colour);
        }
    }

    private bool ColourBadgeTouch(MenuEngine menu, float x, float my)
    {
        bool joining = menu.Page?.Index == JoinLobbyPage;
        // Taps only count on the lobby page or on the join lobby with _joinState 2, with no page
        // switch pending, outside team lobbies and with a Popup available.
        if (menu.Page?.Index != LobbyPage && (!joining || _joinState != 2)
            || menu.PendingPage != -1 || TeamLobby || Popup == null)
        {
            return false;
        }
        for (int s = 0; s < _setup.Seats.Length; s++)
        {
            var (cx, cy, r) = _colourBadges[s];
            // A radius of zero or less marks a seat with no drawn badge; the hit area is a square
            // 2 units wider than the badge circle.
            if (r <= 0f || MathF.Abs(x - cx) > r + 2f || MathF.Abs(my - cy) > r + 2f)
            {
                continue;
            }
            Seat seat = _setup.Seats[s];
            // Remote seats never open; seat 0 and bots open on the lobby page, and any local seat
            // opens when joining.
            if (seat.Used && !seat.Remote && (s == 0 || seat.Bot || joining))
            {
                Sound(menu, 4, "colour badge");
                OpenColourPop(menu, s);
                return true;
            }
        }
        return false;
    }

    private void DrawColourBadge(MenuEngine menu, List<WidgetTri> tris, int layer, int s, MatchPlayer p, int colour, float bx, float by, float r)
    {
        // Stores the badge centre and radius for ColourBadgeTouch's hit test, even when no texture
        // is drawn.
        _colourBadges[s] = (bx, by, r);
        var (body, strap) = BadgePair(menu, p, colour);
        int texture = SplitIconTexture(menu, body, strap);
        if (texture >= 0)
        {
            Quad(tris, layer, texture, bx - r, by + r, bx + r, by - r, 1f, 1f, 1f, 1f, 0f, 0f, 1f, 1f, 5000f);
        }
    }

    private ((byte, byte, byte) Body, (byte, byte, byte) Strap) BadgePair(MenuEngine menu, MatchPlayer p, int colour)
    {
        // A HandBadge result overrides the picture-based colours.
        if (HandBadge(p, colour) is { } hand)
        {
            return hand;
        }
        ((byte, byte, byte) Body, (byte, byte, byte) Strap) pair =
            ((110, 110, 110), (60, 60, 60));
        string name = p.Skin ?? p.Hunter.ToString();
        if (CharacterPictures.ForColour(PickerHdRoot, PickerPicturesDir, p, colour) is { } picture
            && BodyTextureAt(menu, picture.Item1, name).HasValue)
        {
            // Dominant colours are cached per picture path, so each picture is read once.
            if (!_dominant.TryGetValue(picture.Item1, out var dominant))
            {
                float[]? shares = null;
                // For a non-default colour, cached shares from the default-colour picture are
                // passed along when that picture differs and has a texture.
                if (colour != 0
                    && CharacterPictures.ForColour(PickerHdRoot, PickerPicturesDir, p, 0) is { } plain
                    && plain.Item1 != picture.Item1
                    && BodyTextureAt(menu, plain.Item1, name).HasValue)
                {
                    _colourShares.TryGetValue(plain.Item1, out shares);
                }
                try
                {
                    dominant = DominantColours(PngOut.Read(picture.Item1, out _, out _), shares);
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
                {
                    // Read failures fall back to grey, and that fallback is cached so the file is
                    // not read again.
                    dominant = pair;
                }
                _dominant[picture.Item1] = dominant;
            }
            pair = dominant;
        }
        return pair;
    }

    public int ColourBadgeTexture(MenuEngine menu, MatchPlayer p, int colour)
    {
        // EnsureRims runs first so SplitIconTexture has a rim to draw on.
        EnsureRims(menu);
        var (body, strap) = BadgePair(menu, p, colour);
        return SplitIconTexture(menu, body, strap);
    }

    public void OnlineColourBadge(MenuEngine menu, float x, float y, float r, string who, Func<(List<MatchPlayer> Players, int At)?> players, Action<int> pick)
    {
        // Remembers the page so OnlineBadgeTouch only responds on the page that registered the
        // badge.
        _onlineBadge = (menu.Page?.Index ?? -1, x, y, r, who, players, pick);
    }

    public void NoOnlineColourBadge()
    {
        _onlineBadge = null;
    }

    public void OnlineColourLive(MenuEngine menu)
    {
        // Only online pop-ups are checked here.
        if (_colourPop?.Online != null)
        {
            ColourPopLive(menu);
        }
    }

    private bool OnlineBadgeTouch(MenuEngine menu, float x, float my)
    {
        if (_onlineBadge is not { } badge)
        {
            return false;
        }
        var (page, bx, by, r, who, players, pick) = badge;
        if (menu.Page?.Index != page || menu.PendingPage != -1 || Popup == null)
        {
            return false;
        }
        // Same square hit test as the local badges, with 2 units of slack.
        if (MathF.Abs(x - bx) > r + 2f || MathF.Abs(my - by) > r + 2f)
        {
            return false;
        }
        if (players() is not { } online)
        {
            return false;
        }
        var (list, at) = online;
        if (at < 0 || at >= list.Count)
        {
            return false;
        }
        Sound(menu, 4, "colour badge");
        var pop = new ColourPop
        {
            Page = page,
            Seat = at,
            Colour = LookAlikes.CopyIndices(list, true)[at],
            Online = players,
            Pick = pick,
        };
        AskColourPop(menu, pop, list, at, who);
        return true;
    }

    /// <summary>
    /// Returns -1 until a rim is loaded; otherwise one texture is cached per body and strap colour
    /// pair.
    /// </summary>
    private int SplitIconTexture(MenuEngine menu, (byte, byte, byte) body, (byte, byte, byte) strap)
    {
        if (_rim is not { } rim)
        {
            return -1;
        }
        return menu.Widgets.Textures.GetOrAdd($"colour badge {body.Item1},{body.Item2},{body.Item3}-{strap.Item1},{strap.Item2},{strap.Item3}", () =>
        {
            byte[] pixels = ComposeIcon(rim, null, false, false);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Distances are measured from pixel centres to the image centre at (64, 64);
                    // pixels 51.5 or further out keep the rim icon.
                    float dx = x + 0.5f - 64f;
                    float dy = y + 0.5f - 64f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    if (dist >= 51.5f)
                    {
                        continue;
                    }
                    // Signed distance from the anti-diagonal through the centre, negative towards
                    // the top-left.
                    float across = (x + 0.5f + y + 0.5f - 128f) / MathF.Sqrt(2f);
                    // Pixel (40, 40) gives about -33.2, so t = 0 and it takes the body colour;
                    // pixels towards the bottom-right take the strap colour.
                    float t = Math.Clamp(0.5f + across, 0f, 1f);
                    // Within 2.2 units of the diagonal, edge falls to 0 and the colour moves to a
                    // near-black seam; pixel (64, 63) sits on the diagonal and gets exactly (8, 6,
                    // 3).
                    float edge = Math.Clamp(MathF.Abs(across) - 2.2f, 0f, 1f);
                    float red = (body.Item1 * (1f - t) + strap.Item1 * t) * edge + 8f * (1f - edge);
                    float green = (body.Item2 * (1f - t) + strap.Item2 * t) * edge + 6f * (1f - edge);
                    float blue = (body.Item3 * (1f - t) + strap.Item3 * t) * edge + 3f * (1f - edge);
                    // Blends the disc over the rim across a one-pixel band at radius 51.5 to
                    // smooth its edge.
                    float cover = Math.Clamp(51.5f - dist, 0f, 1f);
                    int at = (y * 128 + x) * 4;
                    pixels[at] = (byte)Math.Clamp(pixels[at] * (1f - cover) + red * cover, 0f, 255f);
                    pixels[at + 1] = (byte)Math.Clamp(pixels[at + 1] * (1f - cover) + green * cover, 0f, 255f);
                    pixels[at + 2] = (byte)Math.Clamp(pixels[at + 2] * (1f - cover) + blue * cover, 0f, 255f);
                    pixels[at + 3] = 255;
                }
            }
            return (128, 128, pixels);
        }).Id;
    }

    private void DrawColourPop(MenuEngine menu, List<WidgetTri> tris, ColourPop pop, int bx, int by, (int, int, int, int) strip)
    {
        // Nothing is drawn without a player.
        List<int> free = FreeFor(pop, out MatchPlayer? player);
        if (player == null)
        {
            return;
        }
        if (free.Count > 0 && !free.Contains(pop.Colour))
        {
            // If the shown colour was taken meanwhile, move to the next higher free colour, or
            // wrap to the first: free [1, 4] turns 2 into 4 and 5 into 1.
            pop.Colour = free.FirstOrDefault(c => c > pop.Colour, free[0]);
        }
        float left = bx;
        float right = bx + PopW;
        // Popup y runs downward, so it is negated for drawing.
        float top = -by;
        float bottom = -(by + PopH);
        float middle = (top + bottom) / 2f;
        float innerLeft = left + 16f + 2f;
        float innerRight = right - 16f - 2f;
        var picture = CharacterPictures.ForColour(PickerHdRoot, PickerPicturesDir, player, pop.Colour);
        var texture = picture is { } found
            ? BodyTextureAt(menu, found.Item1, player.Skin ?? player.Hunter.ToString())
            : null;
        if (texture is { } body)
        {
            var (id, u0, v0, u1, v1) = body;
            // UV spans are scaled by 256 by 384 to get the picture's size before fitting.
            float w = (u1 - u0) * 256f;
            float h = (v1 - v0) * 384f;
            // Fits the inner width (inside both arrows) and the height less 4 units, keeping the
            // aspect ratio, then centres horizontally and sits on the bottom edge.
            float scale = MathF.Min((innerRight - innerLeft) / w, (top - bottom - 4f) / h);
            float width = w * scale;
            float height = h * scale;
            float x = (innerLeft + innerRight) / 2f - width / 2f;
            float y = bottom + 2f;
            Quad(tris, -1, id, x, y + height, x + width, y, 1f, 1f, 1f, 1f, u0, v0, u1, v1, 5000f);
        }
        else
        {
            // Shows "drawing..." while the colour's picture or the skin is still pending.
            bool pending = CharacterPictures.Pending(CharacterPictures.ColourKey(player, pop.Colour))
                || player.Skin != null && CharacterPictures.Pending(player.Skin);
            Text(menu, tris, -1, pending ? "drawing..." : "no picture", (left + right) / 2f, middle, 0.7f, 150, 150, 150, 1f);
        }
        int r, g, b;
        // Arrows are greyed when there is nothing to step to.
        if (free.Count <= 1)
        {
            r = 90;
            g = 90;
            b = 90;
        }
        else
        {
            r = 255;
            g = 247;
            b = 156;
        }
        Triangle(tris, -1, left + 2f, middle, left + 16f, middle + 9f, left + 16f, middle - 9f, r, g, b);
        Triangle(tris, -1, right - 2f, middle, right - 16f, middle - 9f, right - 16f, middle + 9f, r, g, b);
        // Text scale is capped at 0.84 and shrunk so the name fits the strip width less 2 units.
        float room = strip.Item3 - strip.Item1 - 2;
        float measured = menu.Font.Measure(ColourName(pop.Colour));
        Text(menu, tris, -1, ColourName(pop.Colour), (strip.Item1 + strip.Item3) / 2f, -(strip.Item2 + strip.Item4) / 2f,
            measured > 0f ? Math.Min(0.84f, room / measured) : 0.84f, 255, 247, 156, 1f);
    }

    /// <summary>
    /// Untextured, clamped triangle; colour channels are converted from 0-255 to 0-1.
    /// </summary>
    private static void Triangle(List<WidgetTri> tris, int item, float ax, float ay, float bx, float by, float cx, float cy, int r, int g, int b)
    {
        float red = r / 255f;
        float green = g / 255f;
        float blue = b / 255f;
        tris.Add(new WidgetTri
        {
            A = new UiVertex(ax, ay, 0f, 0f, red, green, blue, 1f),
            B = new UiVertex(bx, by, 0f, 0f, red, green, blue, 1f),
            C = new UiVertex(cx, cy, 0f, 0f, red, green, blue, 1f),
            Z = 5000f,
            TextureId = -1,
            Item = item,
            WrapS = UiWrap.Clamp,
            WrapT = UiWrap.Clamp,
        });
    }

    private string SeatWho(int s)
    {
        // Seat 0's human shows the nickname through StreamerPrivacy; other humans show their seat
        // name or an empty string, lowercased; bots show BotWord.
        Seat seat = _setup.Seats[s];
        if (!seat.Bot)
        {
            if (s != 0)
            {
                return (seat.Name ?? "").ToLowerInvariant();
            }
            return StreamerPrivacy.Name(_setup.Nickname, true).ToLowerInvariant();
        }
        return BotWord(seat);
    }

    /// <summary>
    /// Moves a used seat up to nine slots in the step direction, stopping at the first open one.
    /// </summary>
    private void StepSlot(int seat, int step)
    {
        Seat held = _setup.Seats[seat];
        if (!held.Used)
        {
            return;
        }
        int slot = SlotOf(held.Hunter, held.Skin);
        for (int tries = 0; tries < 9; tries++)
        {
            slot = Wrap(slot, step, 9);
            if (SlotOpen(slot))
            {
                break;
            }
        }
        Character? character = SlotCharacter(slot);
        Hunter hunter = SlotHunter(slot);
        string? skin = null;
        // A character without an original keeps the held skin if listed (case-insensitively), else
        // its first skin or null.
        if (character != null && !character.HasOriginal)
        {
            List<string> skins = SkinsOf(character);
            skin = skins.Contains(held.Skin ?? "", StringComparer.OrdinalIgnoreCase) ? held.Skin : skins.FirstOrDefault();
        }
        else if (character != null && ReferenceEquals(Characters.Of(held.Hunter, held.Skin), character))
        {
            skin = held.Skin;
        }
        held.Hunter = hunter;
        held.Skin = skin;
        held.Character = Characters.IdFor(hunter, skin);
    }

    private string BotWord(Seat seat)
    {
        // A missing character or one with an original uses the hunter's bot name; otherwise the
        // character's name, lowercased here.
        Character? character = CharacterOf(seat);
        if (character == null || character.HasOriginal)
        {
            return Word(BotNames[seat.Hunter]);
        }
        return character.Name.ToLowerInvariant();
    }

    private static string BotNickname(Seat seat)
    {
        // Same choice as BotWord, but the hunter's bot name is upper-cased and a character name is
        // kept as is.
        Character? character = CharacterOf(seat);
        if (character == null || character.HasOriginal)
        {
            return BotNames[seat.Hunter].ToUpperInvariant();
        }
        return character.Name;
    }

    private static Character? CharacterOf(Seat seat)
    {
        return Characters.Of(seat.Hunter, seat.Skin);
    }
}
