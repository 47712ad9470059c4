/*
 * Draws the multiplayer picker's character chooser and builds the character pictures it shows as
 * textures in the menu engine's store, each cached under a string key. For each slot the chooser
 * picks a texture source: the shuffle picture, a hunter's menu art, the base hunter's rim art, or
 * a face picture composed into a rim. All icon routes end in ComposeIcon, which blends a face and
 * a rim sample into a 128×128 RGBA buffer. The other helpers rework the tris one item has emitted
 * from a `start` index on: finding its box, scaling it, retexturing it, or swapping it for a
 * fitted full-body quad. Body pictures are cropped to their visible part, loaded once, and their
 * hue-bin shares kept in _colourShares for later colour picking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MphRecomp.Import;
using MphRecomp.Multiplayer;
using Hunter = MphRead.Hunter;

namespace MphRecomp.Frontend;

// The picker screen's drawing: the character chooser, the round character icons composed
// from a rim and a face picture, and the full-body pictures that stand in for a card's art.
public sealed partial class MultiplayerMenu
{
    // The icon of one of the game's own hunters, off the rim kept for it. Hunters without
    // one get none.
    private int RomIconTexture(MenuEngine menu, Hunter hunter)
    {
        // Only Sylux and Samus have rim art to draw from. Samus uses the same _rim that frames the
        // composed face icons, and any other hunter gets -1.
        var found = hunter switch
        {
            Hunter.Sylux => _syluxIcon,
            Hunter.Samus => _rim,
            _ => null,
        };
        if (found is not { } rim)
        {
            // -1 is the "no texture" value throughout; DrawChooser skips the slot's quad when it
            // gets it.
            return -1;
        }
        // The key string is built once per hunter and reused, so each frame does not allocate a
        // new string.
        if (!_romIconKeys.TryGetValue(hunter, out var key))
        {
            _romIconKeys[hunter] = key = "character icon rom " + hunter.ToString().ToLowerInvariant();
        }
        if (!menu.Widgets.Textures.TryGet(key, out var texture))
        {
            return AddRomIcon(menu, key, rim);
        }
        return texture.Id;
    }

    /// <summary>
    /// With keepFace set, the rim's sampled art fills the whole 128×128 icon and no face is drawn.
    /// </summary>
    private int AddRomIcon(MenuEngine menu, string key, (byte[] Px, int W, int H, float U0, float V0, float U1, float V1) rim)
    {
        return menu.Widgets.Textures.GetOrAdd(key, () => (128, 128, ComposeIcon(rim, null, false, true))).Id;
    }

    // A hunter's icon off the Hunter page's own menu art for it.
    private int HunterIconTexture(MenuEngine menu, Hunter hunter)
    {
        // HunterOrder and the page's Icon list run in parallel. A hunter missing from HunterOrder,
        // a missing Hunter page, or an icon slot of -1 all give -1.
        int index = Array.IndexOf(HunterOrder, hunter);
        if (index < 0 || !_picker.TryGetValue(HunterPage, out var items) || items.Icon[index] < 0)
        {
            return -1;
        }
        string key = "character icon menu art " + hunter.ToString().ToLowerInvariant();
        if (menu.Widgets.Textures.TryGet(key, out var cached) && cached != null)
        {
            return cached.Id;
        }
        MenuPage page = menu.File.Pages[HunterPage];
        // Gathers the texture and UV box that the hunter's icon item samples when the page is in
        // the state IdleLook gives, scanning from tri 0.
        if (RimOf(menu, IdleLook(menu, page, items.Icon[index]), 0, items.Icon[index]) is not { } rim)
        {
            return -1;
        }
        return menu.Widgets.Textures.GetOrAdd(key, () => (128, 128, ComposeIcon(rim, null, false, true))).Id;
    }

    private void DrawChooser(MenuEngine menu, List<WidgetTri> tris, int layer, Chooser ch)
    {
        // Counts draws of this chooser; the count is passed to Halo for the focus halo.
        ch.Tick++;
        // The chooser's Y values are negated for the tris, so y grows upwards. For example, Y0 =
        // 20 and Y1 = 100 give a top of -20 and a bottom of -100.
        float x0 = ch.X0, x1 = ch.X1, y0 = -ch.Y0, y1 = -ch.Y1;
        // Amber frame, dark inside, and the title band along the top.
        Fill(tris, layer, x0, y0, x1, y1, 160, 110, 30);
        // Inset by 0.7 on every side, so a 0.7-wide amber border shows around the dark fill.
        Fill(tris, layer, x0 + 0.7f, y0 - 0.7f, x1 - 0.7f, y1 + 0.7f, 6, 4, 2);
        // The title band runs from the inner top down to 10 below the frame's top.
        Fill(tris, layer, x0 + 0.7f, y0 - 0.7f, x1 - 0.7f, y0 - 10f, 125, 98, 40);
        // Centred 5 below the top, which is the middle of the 10-high title band.
        Text(menu, tris, layer, ch.Title, (x0 + x1) / 2f, y0 - 5f, 0.84f, 16, 8, 0);

        int highlight = HighlightWidget(menu);
        // Centres must hold at least as many entries as Skins, one position per slot.
        for (int i = 0; i < ch.Skins.Count; i++)
        {
            var (cx, cy) = ch.Centres[i];
            float r = ch.Diameter / 2f;
            // The halo appears only on the focused slot, and only when the Hunter page has a
            // highlight widget. It is drawn before the icon, so the icon sits over it.
            if (i == ch.Focus && highlight >= 0)
            {
                Halo(menu, tris, layer, highlight, cx, cy, ch.Diameter * 1.55f, ch.Tick);
            }
            string skin = ch.Skins[i];
            int texture;
            // The order of these checks decides the source. Shuffle comes first, then skins with
            // hunter menu art, then original skins, which take the base character's rim icon, then
            // composed face icons.
            if (skin == ShuffleChoice)
            {
                texture = ShuffleTexture(menu);
            }
            else if (StandinPictures.MenuArtHunter(skin) is Hunter hunter)
            {
                texture = HunterIconTexture(menu, hunter);
            }
            else if (Characters.IsOriginal(skin))
            {
                texture = RomIconTexture(menu, ch.Character.Base);
            }
            else
            {
                texture = IconTexture(menu, skin, false);
            }
            if (texture >= 0)
            {
                // The quad runs from the top-left corner (cx - r, cy + r) to the bottom-right
                // corner (cx + r, cy - r), because y grows upwards here.
                Quad(tris, layer, texture, cx - r, cy + r, cx + r, cy - r, 1f, 1f, 1f, 1f);
            }
        }

        // The menu-art label comes first; Characters.Label is the fallback when there is none.
        string CharacterName(string skin) => skin == ShuffleChoice
            ? "SHUFFLE"
            : StandinPictures.MenuArtLabel(skin) ?? Characters.Label(skin);

        // The focused character's name, shrunk to fit inside the frame.
        string name = CharacterName(ch.Skins[ch.Focus]);
        // The room is the frame width less the two 0.7 borders and 4 of margin. For an 80-wide
        // frame the room is 74.6: a name measuring 100 draws at 0.746, and one measuring 50 stays
        // at the 0.84 cap.
        float room = x1 - x0 - 1.4f - 4f;
        float width = menu.Font.Measure(name);
        // A name that measures 0 keeps 0.84, which avoids a division by zero.
        float scale = width > 0f ? Math.Min(0.84f, room / width) : 0.84f;
        // With the hint shown, the name is raised to 14.6 above the bottom so the hint line at 6.2
        // fits under it.
        Text(menu, tris, layer, name, (x0 + x1) / 2f, y1 + (ch.Hint ? 14.6f : 4.6f), scale, 255, 247, 156);
        if (ch.Hint)
        {
            Text(menu, tris, layer, "tap outside to close", (x0 + x1) / 2f, y1 + 6.2f, 0.58f, 150, 150, 150);
        }
    }

    // The screen box of one item's tris from `start' on.
    private static bool TriBounds(List<WidgetTri> tris, int start, int item, out float x0, out float y0, out float x1, out float y1)
    {
        // If no tri of the item lies at or after `start`, x1 stays at MinValue and the result is
        // false. An item with zero width also gives false.
        x0 = y0 = float.MaxValue;
        x1 = y1 = float.MinValue;
        // Only tris from `start` on are scanned, so earlier tris with the same item number are
        // ignored.
        for (int i = start; i < tris.Count; i++)
        {
            if (tris[i].Item == item)
            {
                foreach (UiVertex v in new[] { tris[i].A, tris[i].B, tris[i].C })
                {
                    x0 = MathF.Min(x0, v.X);
                    x1 = MathF.Max(x1, v.X);
                    y0 = MathF.Min(y0, v.Y);
                    y1 = MathF.Max(y1, v.Y);
                }
            }
        }
        return x1 > x0;
    }

    // Scales each item's tris about the item's own centre.
    private static void ScaleItems(List<WidgetTri> tris, int start, HashSet<int> items, float scale)
    {
        // Every centre is worked out before any tri moves, so each item scales about the centre of
        // its unscaled box. Items with no box are left alone.
        var centres = new Dictionary<int, (float X, float Y)>();
        foreach (int item in items)
        {
            if (TriBounds(tris, start, item, out float x0, out float y0, out float x1, out float y1))
            {
                centres[item] = ((x0 + x1) / 2f, (y0 + y1) / 2f);
            }
        }
        for (int i = start; i < tris.Count; i++)
        {
            WidgetTri t = tris[i];
            if (centres.TryGetValue(t.Item, out var centre))
            {
                t.A = Scaled(t.A, centre.X, centre.Y, scale);
                t.B = Scaled(t.B, centre.X, centre.Y, scale);
                t.C = Scaled(t.C, centre.X, centre.Y, scale);
                // The updated tri is stored back into the list at the same index.
                tris[i] = t;
            }
        }
    }

    private static UiVertex Scaled(UiVertex v, float cx, float cy, float s)
    {
        // Moves a point towards or away from the centre. For example, cx = 10, x = 14 and s = 0.5
        // give x = 12.
        v.X = cx + (v.X - cx) * s;
        v.Y = cy + (v.Y - cy) * s;
        return v;
    }

    // Puts a texture on one item's tris, its UVs spread over the whole texture.
    private static void Retexture(List<WidgetTri> tris, int start, int item, int texture)
    {
        // A negative texture id means there is nothing to apply, and the tris are left as they
        // are.
        if (texture < 0)
        {
            return;
        }
        float u0 = float.MaxValue, u1 = float.MinValue;
        float v0 = float.MaxValue, v1 = float.MinValue;

        // Spread reads u0..v1 after the first loop has set them. It maps the item's old UV range
        // onto 0..1; for instance U from 0.25 to 0.75 maps 0.5 to 0.5 and 0.75 to 1.
        UiVertex Spread(UiVertex v)
        {
            v.U = (v.U - u0) / (u1 - u0);
            v.V = (v.V - v0) / (v1 - v0);
            return v;
        }

        for (int i = start; i < tris.Count; i++)
        {
            if (tris[i].Item == item)
            {
                foreach (UiVertex v in new[] { tris[i].A, tris[i].B, tris[i].C })
                {
                    u0 = MathF.Min(u0, v.U);
                    u1 = MathF.Max(u1, v.U);
                    v0 = MathF.Min(v0, v.V);
                    v1 = MathF.Max(v1, v.V);
                }
            }
        }
        // If the item is absent or its UVs do not span a range, the tris are left as they are,
        // which avoids dividing by a near-zero width.
        if (u1 - u0 < 1e-06f || v1 - v0 < 1e-06f)
        {
            return;
        }
        for (int i = start; i < tris.Count; i++)
        {
            WidgetTri t = tris[i];
            if (t.Item == item)
            {
                t.A = Spread(t.A);
                t.B = Spread(t.B);
                t.C = Spread(t.C);
                t.TextureId = texture;
                // The wrap is switched to Repeat on every tri changed here.
                t.WrapS = t.WrapT = UiWrap.Repeat;
                tris[i] = t;
            }
        }
    }

    // The texture an item draws with and the UV box it samples of it.
    private static (byte[] Px, int W, int H, float U0, float V0, float U1, float V1)? RimOf(MenuEngine menu, List<WidgetTri> tris, int start, int item)
    {
        if (item < 0)
        {
            return null;
        }
        float u0 = float.MaxValue, u1 = float.MinValue;
        float v0 = float.MaxValue, v1 = float.MinValue;
        int texture = -1;
        for (int i = start; i < tris.Count; i++)
        {
            // Untextured tris such as plain fills are skipped. The texture id comes from the last
            // textured tri found, while the UV box spans all textured tris of the item.
            if (tris[i].Item == item && tris[i].TextureId >= 0)
            {
                texture = tris[i].TextureId;
                foreach (UiVertex v in new[] { tris[i].A, tris[i].B, tris[i].C })
                {
                    u0 = MathF.Min(u0, v.U);
                    u1 = MathF.Max(u1, v.U);
                    v0 = MathF.Min(v0, v.V);
                    v1 = MathF.Max(v1, v.V);
                }
            }
        }
        if (texture < 0)
        {
            return null;
        }
        // The store is indexed by the texture id taken from the tris.
        UiTexture found = menu.Widgets.Textures[texture];
        return (found.Rgba, found.Width, found.Height, u0, v0, u1, v1);
    }

    /// <summary>
    /// Caches one key string per face picture path, so every skin using the same face shares one
    /// texture.
    /// </summary>
    private string IconKey(string head)
    {
        if (!_iconKeys.TryGetValue(head, out var key))
        {
            _iconKeys[head] = key = "character icon " + head;
        }
        return key;
    }

    /// <summary>
    /// The face PNG at Item2 is read only inside the factory passed to GetOrAdd. Read errors
    /// therefore surface from this call, where IconTexture catches them.
    /// </summary>
    private int AddIcon(MenuEngine menu, string key, (byte[] Px, int W, int H, float U0, float V0, float U1, float V1) rim, (string, string)? pics, bool grey)
    {
        return menu.Widgets.Textures.GetOrAdd(key, () =>
        {
            (byte[] Px, int W, int H)? head = null;
            if (pics is { } p)
            {
                byte[] px = PngOut.Read(p.Item2, out int w, out int h);
                head = (px, w, h);
            }
            return (128, 128, ComposeIcon(rim, head, grey, false));
        }).Id;
    }

    // A character's icon: the rim with the character's face picture in it, or the grey
    // rim alone.
    private int IconTexture(MenuEngine menu, string skin, bool grey)
    {
        // Grey icons use _greyRim and never load a face. All grey icons share one key, and skins
        // with no pictures share the "empty" key.
        var rim = grey ? _greyRim : _rim;
        if (rim is null)
        {
            return -1;
        }
        (string, string)? pics = grey ? null : CharacterPictures.For(PickerHdRoot, PickerPicturesDir, skin);
        string key = grey
            ? "character icon grey"
            : pics is { } p ? IconKey(p.Item2) : "character icon empty";
        if (menu.Widgets.Textures.TryGet(key, out var texture))
        {
            return texture.Id;
        }
        // Only I/O, bad-data and access errors are caught, logged and turned into -1; any other
        // exception propagates.
        try
        {
            return AddIcon(menu, key, rim.Value, pics, grey);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log?.Invoke("multiplayer: no icon for " + skin + ": " + e.Message);
            return -1;
        }
    }

    // A 128×128 RGBA icon: the face inside a disc of radius 55, the rim's ring from 50.5
    // outwards over it; with `keepFace' the rim's art is the whole icon.
    private static byte[] ComposeIcon((byte[] Px, int W, int H, float U0, float V0, float U1, float V1) rim, (byte[] Px, int W, int H)? head, bool grey, bool keepFace)
    {
        // 4 bytes per pixel, in RGBA order.
        byte[] icon = new byte[128 * 128 * 4];
        // Grey icons sit on a dark ground of 16, the others on black.
        int ground = grey ? 16 : 0;
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Distances are measured from pixel centres to the icon's centre at (64, 64).
                float dx = x + 0.5f - 64f;
                float dy = y + 0.5f - 64f;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                float r = ground, g = ground, b = ground;
                // The disc's edge is antialiased. Alpha is 1 within 54 and falls to 0 at 55; a
                // pixel at distance 54.6 gets 0.4.
                float a = Math.Clamp(55f - dist, 0f, 1f);
                if (head is { } face && dist < 55f && !keepFace)
                {
                    // The 106-pixel span from icon pixel 11 to 117 maps across the face's full
                    // width. Vertically it starts a sixth of the way down and uses the same scale.
                    // For a 300×600 face, rows 100 to 400 are shown.
                    float size = face.W;
                    float top = face.H * (1f / 6f);
                    float hx = (x + 0.5f - 11f) / 106f * size;
                    float hy = top + (y + 0.5f - 11f) / 106f * size;
                    // A blur of 1.2 makes Sample return alpha in 0..1, so fa blends the face over
                    // the ground directly.
                    var (fr, fg, fb, fa) = Sample(face.Px, face.W, face.H, hx / face.W, hy / face.H, 1.2f);
                    r = r * (1f - fa) + fr * fa;
                    g = g * (1f - fa) + fg * fa;
                    b = b * (1f - fa) + fb * fa;
                }
                // Without keepFace, the rim is sampled only in the ring from 50.5 to 66, which
                // overlaps the face disc's edge and leaves the corners beyond 66 clear.
                if (keepFace || dist >= 50.5f && dist < 66f)
                {
                    // The rim's UV box is stretched across the 128 icon pixels.
                    float u = rim.U0 + (x + 0.5f) / 128f * (rim.U1 - rim.U0);
                    float v = rim.V0 + (y + 0.5f) / 128f * (rim.V1 - rim.V0);
                    // A blur of 0 gives a single bilinear tap with alpha in 0..255, hence the
                    // division by 255 on the next line.
                    var (rr, rg, rb, ra) = Sample(rim.Px, rim.W, rim.H, u, v, 0f);
                    float ring = ra / 255f;
                    r = r * (1f - ring) + rr * ring;
                    g = g * (1f - ring) + rg * ring;
                    b = b * (1f - ring) + rb * ring;
                    // The alpha is composited as "over": the ring covers whatever part of the disc
                    // is still transparent.
                    a += ring * (1f - a);
                }
                int at = (y * 128 + x) * 4;
                icon[at] = (byte)Math.Clamp(r, 0f, 255f);
                icon[at + 1] = (byte)Math.Clamp(g, 0f, 255f);
                icon[at + 2] = (byte)Math.Clamp(b, 0f, 255f);
                icon[at + 3] = (byte)Math.Clamp(a * 255f, 0f, 255f);
            }
        }
        return icon;
    }

    // With a blur, four alpha-weighted taps around the point and the alpha as 0..1;
    // without, one bilinear tap with the alpha as 0..255.
    private static (float R, float G, float B, float A) Sample(byte[] px, int w, int h, float u, float v, float blur)
    {
        // The -0.5 moves the sample to texel centres. For example, u = 0.5 with w = 4 gives 1.5,
        // halfway between texels 1 and 2.
        float fx = u * w - 0.5f;
        float fy = v * h - 0.5f;
        if (blur > 0f)
        {
            float r = 0f, g = 0f, b = 0f, weight = 0f;
            for (int i = 0; i < 4; i++)
            {
                // The taps sit at ±blur/2 on each axis; with a blur of 1.2 they fall at (±0.6,
                // ±0.6) around the point.
                float ox = (i % 2 - 0.5f) * blur;
                float oy = (i / 2 - 0.5f) * blur;
                var (tr, tg, tb, ta) = Bilinear(px, w, h, fx + ox, fy + oy);
                // Colours are weighted by their alpha, so transparent texels add no colour to the
                // average.
                r += tr * ta;
                g += tg * ta;
                b += tb * ta;
                weight += ta;
            }
            if (!(weight <= 0f))
            {
                // The colour is the alpha-weighted mean, and the alpha is the plain mean of the
                // four taps, scaled to 0..1.
                return (r / weight, g / weight, b / weight, weight / 4f / 255f);
            }
            // When all four taps are fully transparent, the result is transparent black.
            return (0f, 0f, 0f, 0f);
        }
        return Bilinear(px, w, h, fx, fy);
    }

    private static (float R, float G, float B, float A) Bilinear(byte[] px, int w, int h, float fx, float fy)
    {
        // Floor, not a cast, is used so that negative positions round down: -0.5 becomes -1, not
        // 0.
        int x = (int)MathF.Floor(fx);
        int y = (int)MathF.Floor(fy);
        float tx = fx - x;
        float ty = fy - y;
        float r = 0f, g = 0f, b = 0f, a = 0f;
        for (int i = 0; i < 4; i++)
        {
            // Neighbours past the edge are clamped to the border texel; px must hold w*h*4 bytes.
            int sx = Math.Clamp(x + i % 2, 0, w - 1);
            int sy = Math.Clamp(y + i / 2, 0, h - 1);
            // The four weights sum to 1. For example, tx = 0.25 and ty = 0 give 0.75 and 0.25 to
            // the top pair and 0 to the bottom pair.
            float weight = (i % 2 == 0 ? 1f - tx : tx) * (i / 2 == 0 ? 1f - ty : ty);
            int at = (sy * w + sx) * 4;
            r += px[at] * weight;
            g += px[at + 1] * weight;
            b += px[at + 2] * weight;
            a += px[at + 3] * weight;
        }
        return (r, g, b, a);
    }

    // Replaces an item's tris with the character's full-body picture, fitted into `fit',
    // where the item first drew.
    private void Body(MenuEngine menu, List<WidgetTri> tris, int start, int item, string skin, (float X, float Y, float Width, float Height) fit)
    {
        // Original skins keep their own art.
        if (item < 0 || Characters.IsOriginal(skin))
        {
            return;
        }
        int at = -1;
        float alpha = 1f;
        float z = 0f;
        // The first tri of the item from `start` on sets where the quad goes and supplies the
        // alpha and depth it keeps.
        for (int i = start; i < tris.Count; i++)
        {
            if (tris[i].Item == item)
            {
                at = i;
                alpha = tris[i].A.A;
                z = tris[i].Z;
                break;
            }
        }
        // _bodyQuad is a scratch list that is reused on each call and cleared first.
        List<WidgetTri> quad = _bodyQuad;
        quad.Clear();
        // If the item has no tris or no body picture loads, the item's tris stay untouched.
        if (at < 0 || !BodyQuad(menu, item, skin, fit, alpha, z, quad))
        {
            return;
        }
        // This in-place compaction removes the item's tris from the whole list, not only from
        // `start`.
        int kept = 0;
        for (int i = 0; i < tris.Count; i++)
        {
            if (tris[i].Item != item)
            {
                tris[kept++] = tris[i];
            }
        }
        tris.RemoveRange(kept, tris.Count - kept);
        // The clamp keeps InsertRange within the list once the removal has shortened it.
        at = Math.Min(at, tris.Count);
        tris.InsertRange(at, quad);
    }

    private bool BodyQuad(MenuEngine menu, int item, string skin, (float X, float Y, float Width, float Height) fit, float alpha, float z, List<WidgetTri> into)
    {
        if (BodyTexture(menu, skin) is not { } body)
        {
            return false;
        }
        // The visible UV box is sized as a share of 256×384, which sets the quad's proportions.
        float w = (body.U1 - body.U0) * 256f;
        float h = (body.V1 - body.V0) * 384f;
        // The picture is fitted while keeping its aspect ratio. A box of 0.5×0.75 UV gives
        // 128×288, and fitting that into 64×96 scales it by 1/3 to about 42.7×96.
        float scale = MathF.Min(fit.Width / w, fit.Height / h);
        float sw = w * scale;
        float sh = h * scale;
        // fit.X is the quad's horizontal centre and fit.Y its bottom edge, negated because y grows
        // upwards here.
        float left = fit.X - sw / 2f;
        float bottom = -fit.Y;
        Quad(into, item, body.Texture, left, bottom + sh, left + sw, bottom, 1f, 1f, 1f, alpha, body.U0, body.V0, body.U1, body.V1, z);
        return true;
    }

    private (int Texture, float U0, float V0, float U1, float V1)? BodyTexture(MenuEngine menu, string skin)
    {
        if (CharacterPictures.For(PickerHdRoot, PickerPicturesDir, skin) is not { } pics)
        {
            return null;
        }
        // Item1 of the pictures pair is the full-body path; Item2 holds the face.
        return BodyTextureAt(menu, pics.Item1, skin);
    }

    // A body picture's texture and the UV box of its visible part.
    private (int Texture, float U0, float V0, float U1, float V1)? BodyTextureAt(MenuEngine menu, string full, string what)
    {
        // Results are cached by file path, so each picture is read and scanned only once.
        if (_bodyTextures.TryGetValue(full, out var known))
        {
            return known;
        }
        try
        {
            byte[] px = PngOut.Read(full, out int w, out int h);
            int left = w, top = h, right = -1, bottom = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Pixels with alpha below 24 do not count as visible when cropping.
                    if (px[(y * w + x) * 4 + 3] >= 24)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            // A fully transparent picture gives null.
            if (right < 0)
            {
                return null;
            }
            int id = menu.Widgets.Textures.GetOrAdd("character body " + full, () => (w, h, px)).Id;
            (int Texture, float U0, float V0, float U1, float V1) body =
                (id, (float)left / w, (float)top / h, (float)(right + 1) / w, (float)(bottom + 1) / h);
            _bodyTextures[full] = body;
            // The picture's hue-bin shares are kept so DominantColours can later compare other art
            // against it.
            _colourShares[full] = ColourBins(px).Share;
            return body;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log?.Invoke("multiplayer: no picture for " + what + ": " + e.Message);
            return null;
        }
    }

    // Every other opaque, not-too-dark pixel binned by hue: 36 bins of 10°, then one for
    // light greys and one for dark ones, with each bin's share of the pixels.
    private static (List<(float Hue, float Sat, float Val, int Bin)> Points, float[] Share) ColourBins(byte[] px)
    {
        var points = new List<(float Hue, float Sat, float Val, int Bin)>();
        float[] share = new float[38];
        // The step of 8 bytes samples every other pixel.
        for (int i = 0; i + 3 < px.Length; i += 8)
        {
            // Pixels with alpha under 200, or whose brightest channel is under 0.16, are skipped.
            if (px[i + 3] < 200)
            {
                continue;
            }
            float r = px[i] / 255f;
            float g = px[i + 1] / 255f;
            float b = px[i + 2] / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float chroma = max - min;
            if (max < 0.16f)
            {
                continue;
            }
            float hue = chroma <= 0f ? 0f
                : max == r ? (g - b) / chroma
                : max == g ? 2f + (b - r) / chroma
                : 4f + (r - g) / chroma;
            // Shifts negative hues into 0..360. For example, a hue sextant of -1 becomes -60 + 360
            // = 300.
            hue = (hue * 60f + 360f) % 360f;
            // Low chroma or low saturation counts as grey, split at a value of 0.55. For example,
            // (200, 190, 180) has a chroma of about 0.08 and a value of about 0.78, so it lands in
            // LightBin.
            int bin = chroma < 0.12f || chroma / max < 0.18f
                ? max >= 0.55f ? LightBin : DarkBin
                : Math.Min(Hues - 1, (int)(hue / 10f));
            points.Add((hue, chroma / max, max, bin));
            share[bin]++;
        }
        for (int i = 0; i < share.Length; i++)
        {
            // When no points were kept, the divisor of 1 leaves every share at 0 instead of
            // dividing by zero.
            share[i] /= Math.Max(1, points.Count);
        }
        return (points, share);
    }

    // Each hue bin with half of its two neighbours; the grey bins as they are.
    private static float[] Smoothed(float[] share)
    {
        float[] smooth = new float[38];
        for (int i = 0; i < Hues; i++)
        {
            // The hue bins form a ring, so bin 0 takes half of the last hue bin and half of bin 1.
            smooth[i] = share[i] + 0.5f * (share[(i + Hues - 1) % Hues] + share[(i + 1) % Hues]);
        }
        smooth[LightBin] = share[LightBin];
        smooth[DarkBin] = share[DarkBin];
        return smooth;
    }

    // A picture's two main colours; with `baseShare', those it has more of than the base.
    private static ((byte R, byte G, byte B) Main, (byte R, byte G, byte B) Second) DominantColours(byte[] px, float[] baseShare)
    {
        var (pts, share) = ColourBins(px);
        // With fewer than two usable pixels, a fixed pair of greys is returned.
        if (pts.Count < 2)
        {
            return ((110, 110, 110), (60, 60, 60));
        }
        float[] smooth = Smoothed(share);
        float[] wanted = smooth;
        if (baseShare != null)
        {
            float[] under = Smoothed(baseShare);
            wanted = new float[smooth.Length];
            for (int i = 0; i < smooth.Length; i++)
            {
                // Only the surplus over the base picture's smoothed shares counts. Grey surpluses
                // are damped by 0.6, so a tinted hue tends to win over extra grey.
                wanted[i] = Math.Max(0f, smooth[i] - under[i]) * (i >= Hues ? 0.6f : 1f);
            }
        }
        int first = Peak(wanted, -1, pts, share);
        // If nothing stands out over the base (0.02 or less), the plain smoothed shares are used
        // instead.
        if (wanted[first] <= 0.02f)
        {
            first = Peak(smooth, -1, pts, share);
            wanted = smooth;
        }
        int second = Peak(wanted, first, pts, share);
        // A second colour from the surplus must reach a quarter of the first. Otherwise Peak is
        // asked again over the plain smoothed shares, with `first` passed in.
        if (second < 0 || wanted[second] < 0.25f * wanted[first])
        {
            second = Peak(smooth, first, pts, share);
        }
        (byte R, byte G, byte B) main = BinColour(first, pts, share);
        (byte R, byte G, byte B) other = second >= 0
            ? BinColour(second, pts, share)
            : ((byte)(main.R * 0.5f), (byte)(main.G * 0.5f), (byte)(main.B * 0.5f));
        return (main, other);
    }

    /// <summary>
    /// Converts HSV to RGB, with h in degrees. For example, h = 120, s = 1 and v = 1 give c = 1 and
    /// x = 0 in sector 2, which is (0, 255, 0).
    /// </summary>
    private static (byte R, byte G, byte B) Rgb(float h, float s, float v)
    {
        float c = v * s;
        float x = c * (1f - MathF.Abs(h / 60f % 2f - 1f));
        float m = v - c;
        float sector = h / 60f;
        var (r, g, b) = sector < 1f ? (c, x, 0f)
            : sector < 2f ? (x, c, 0f)
            : sector < 3f ? (0f, c, x)
            : sector < 4f ? (0f, x, c)
            : sector < 5f ? (x, 0f, c)
            : (c, 0f, x);
        return ((byte)Math.Round((r + m) * 255f), (byte)Math.Round((g + m) * 255f), (byte)Math.Round((b + m) * 255f));
    }

    // A grey question mark in the middle of an item.
    private static void Question(MenuEngine menu, List<WidgetTri> tris, int start, int item)
    {
        // An item with no tris from `start` on gets no question mark.
        if (!TriBounds(tris, start, item, out float x0, out float y0, out float x1, out float y1))
        {
            return;
        }
        // The alpha is taken from the item's first tri anywhere in the list, so the mark fades
        // with the item.
        float alpha = tris.First(t => t.Item == item).A.A;
        // The glyphs are tagged with the same item number, so later passes treat them as part of
        // the item.
        Text(menu, tris, item, "?", (x0 + x1) / 2f, (y0 + y1) / 2f, 1.5f, 120, 120, 120, alpha);
    }

    private static void Text(MenuEngine menu, List<WidgetTri> tris, int item, string text, float x, float y, float scale, int r, int g, int b, float alpha = 1f)
    {
        var glyphs = new List<WidgetTri>();
        // The glyphs are emitted at scale 1 into a local list, then scaled about (x, y) and tagged
        // with `item` before joining the tris.
        menu.Font.Emit(text, x, y + 192f - 4f, 2, 0, 8f, r / 255f, g / 255f, b / 255f, alpha, 5000f, glyphs);
        for (int i = 0; i < glyphs.Count; i++)
        {
            WidgetTri t = glyphs[i];
            t.A = Scaled(t.A, x, y, scale);
            t.B = Scaled(t.B, x, y, scale);
            t.C = Scaled(t.C, x, y, scale);
            t.Item = item;
            tris.Add(t);
        }
    }

    private static void Fill(List<WidgetTri> tris, int item, float x0, float y0, float x1, float y1, int r, int g, int b)
    {
        // Texture -1 draws a flat, opaque colour.
        Quad(tris, item, -1, x0, y0, x1, y1, r / 255f, g / 255f, b / 255f, 1f);
    }

    private static void Quad(List<WidgetTri> tris, int item, int texture, float x0, float y0, float x1, float y1, float r, float g, float b, float a, float u0 = 0f, float v0 = 0f, float u1 = 1f, float v1 = 1f, float z = 5000f)
    {
        // The quad is split into two tris, p0-p1-p2 and p0-p2-p3. (u0, v0) sits at (x0, y0) and
        // (u1, v1) at (x1, y1), so the caller chooses which corner is up.
        var p0 = new UiVertex(x0, y0, u0, v0, r, g, b, a);
        var p1 = new UiVertex(x1, y0, u1, v0, r, g, b, a);
        var p2 = new UiVertex(x1, y1, u1, v1, r, g, b, a);
        var p3 = new UiVertex(x0, y1, u0, v1, r, g, b, a);
        tris.Add(new WidgetTri { A = p0, B = p1, C = p2, Z = z, TextureId = texture, Item = item, WrapS = UiWrap.Clamp, WrapT = UiWrap.Clamp });
        tris.Add(new WidgetTri { A = p0, B = p2, C = p3, Z = z, TextureId = texture, Item = item, WrapS = UiWrap.Clamp, WrapT = UiWrap.Clamp });
    }

    // The Hunter page's highlight widget, for the chooser's focus halo.
    private int HighlightWidget(MenuEngine menu)
    {
        // No Hunter page, or no first highlight item, gives -1.
        if (!_picker.TryGetValue(HunterPage, out var items) || items.Highlight[0] < 0)
        {
            return -1;
        }
        // The widget index comes from state 4 of the first highlight item; if that state is
        // missing, the result is -1.
        return menu.File.Pages[HunterPage].Items[items.Highlight[0]].GetState(4)?.WidgetIndex ?? -1;
    }
}
