using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MphRead;
using static MphRecomp.Frontend.FileSelect;

namespace MphRecomp.Frontend
{
    public sealed partial class MultiplayerMenu
    {
        private sealed partial class aon
        {
            /// <summary>
            /// Each call flips merge, so two taps bring it back.
            /// </summary>
            internal void jfy(int d) => merge = !merge;
            internal void jfz(List<WidgetTri> tris, MenuFont font, int bx, int by, (int, int, int, int) a)
            {
                // The big line names the choice and the half-scale line below spells out its
                // effect. Both follow merge, so they redraw correctly after a toggle.
                FileSelect.DrawChoiceAt(tris, font, jfx.popup.TextColour, bx, by + 24, merge ? "ADD TO MINE" : "AS IN SAVE", true, 1f);
                FileSelect.DrawChoiceAt(tris, font, jfx.popup.TextColour, bx, by + HunterPage, merge ? "stats added" : "replaces mine", false, 0.5f);
            }
            internal void jga(float x, float a)
            {
                // Taps with x from 32 up to but not including 64 are ignored. Any other x flips
                // the choice and plays sound 4.
                if (x >= 32f && x < 64f) return;
                jfy(1);
                jfx.popup.Sound?.Invoke(4, "license import choice tap");
            }
            internal void jgb(bool yes)
            {
                // Only a YES imports, and merge decides whether the saved stats are added to the
                // current ones or replace them. NO only logs, and the licence is left as it was.
                if (yes)
                {
                    jfx.jft.ImportLicense(jfx.menu, jfx.unlocks, withName, merge, jfx.picked.Name);
                    return;
                }
                jfx.jft.Log?.Invoke("multiplayer: license import: left as it was (NO)");
            }
        }
        private sealed class aos
        {
            public MenuPage page;
            public MenuStrings strings;
            public MenuFile file;
            public float sourceY;
            public (int, int, int) source;
            public List<int> added;
            public MenuItem box;
            public List<MenuLink> links;
            internal int jgh(string text) => FindItem(page, it => it.IsText && strings[it.States[0].Text.StringId] == text);
            internal int jgi(int call) => FindItem(page, it => it.Actions.Any(a => a.Kind == 9 && a.Calls.Any(c => c.Item2 == call)));
            internal bool jgj(MenuItem it) => HasWidget(file, it, "popup");
            internal bool jgk(MenuItem it) => it.IsText && strings[it.States[0].Text.StringId].StartsWith("show hunters");
            internal void jgl(int label, int value, int call, float boxY)
            {
                // All three clones shift by the box's distance from the source row, so their
                // spacing is kept. For example, sourceY 40 and boxY 72 give dy 32.
                float dy = boxY - sourceY;
                MenuItem l = page.Items[source.Item1];
                MenuItem v = page.Items[source.Item2];
                MenuItem bx = page.Items[source.Item3];
                // Count is read before each AddItem, so added holds the slots the clones take, in
                // label, value, box order.
                added.Add(page.Items.Count);
                page.AddItem(n => SoundsLike(RecompMenus.Clone(l, n, 0f, dy, label, null, null, null, 0f, 0f, 0, null, false), l.Index));
                added.Add(page.Items.Count);
                page.AddItem(n => SoundsLike(RecompMenus.Clone(v, n, 0f, dy, value, null, null, null, 0f, 0f, 0, null, false), v.Index));
                added.Add(page.Items.Count);
                page.AddItem(n =>
                {
                    // Each copied action keeps its kind, but its calls are replaced by the single
                    // pair (0, call), so the new box triggers only this row's call.
                    IReadOnlyList<MenuAction> actions = bx.Actions.Select(a => CopyAction(a, new[] { (0, call) }, n, -1)).ToList();
                    return SoundsLike(RecompMenus.Clone(bx, n, 0f, dy, -1, null, bx.Links, actions, 0f, 0f, 0, null, false), bx.Index);
                });
            }
            internal MenuItem jgm(int n) => SoundsLike(RecompMenus.Clone(box, n, 0f, 0f, -1, null, links, box.Actions, 0f, 0f, 0, null, false), box.Index);
        }
        private sealed class aoy
        {
            public MultiplayerMenu jhb;
            public float mid, tx0, fx0, tx1, fx1, midY, ty0, fy0, ty1, fy1;
            internal bool jhc(MenuItem it) => HasWidget(jhb._file, it, "popup");
            /// <summary>
            /// Vertices left of mid take the left offset and the rest take the right one, so the
            /// two halves can move apart and stretch the shape. For example, with mid 100, tx0 10,
            /// fx0 0, tx1 150 and fx1 120, left vertices move by 10 and right ones by 30, so the
            /// shape widens by 20.
            /// </summary>
            internal UiVertex jhd(UiVertex v) { v.X += (v.X < mid ? tx0 - fx0 : tx1 - fx1); v.Y += (v.Y < midY ? ty0 - fy0 : ty1 - fy1); return v; }
        }
        private sealed class apa
        {
            public MenuFile file;
            public MenuPage page;
            public List<int> added;
            public int right;
            public int box;
            internal bool jhg(MenuItem it) => HasWidget(file, it, "arrows_type");
            /// <summary>
            /// The box and the right arrow share call 113 while the left arrow uses 114, so the
            /// widget name and the call are both needed to tell them apart.
            /// </summary>
            internal bool jhh(MenuItem it) => HasWidget(file, it, "box_type") && Calls(it).Contains(113);
            internal bool jhi(MenuItem it) => HasWidget(file, it, "highlight_arrowleft") && Calls(it).Contains(114);
            internal bool jhj(MenuItem it) => HasWidget(file, it, "highlight_arrowright") && Calls(it).Contains(113);
            internal void jhk(int src, float dx, float dy, int stringId = -1, float stretch = 0f, bool act = false)
            {
                MenuItem it = page.Items[src];
                added.Add(page.Items.Count);
                page.AddItem(n =>
                {
                    // Clones get actions only when act is set. The right arrow gets the cxx
                    // actions, the box opens and the left arrow steps, and all other clones are
                    // inert.
                    IReadOnlyList<MenuAction> actions = !act
                        ? Array.Empty<MenuAction>()
                        : src != right ? cxw(it, n, src == box ? MusicOpenCall : MusicNextCall) : cxx(it, n);
                    return SoundsLike(RecompMenus.Clone(it, n, dx, dy, stringId, null, it.Links, actions, stretch, 0f, 0, null, false), it.Index);
                });
            }
        }
        private sealed class apk
        {
            public MenuFile file;
            public MenuItem desc0;
            public MultiplayerMenu jhy;
            public List<int> added;
            public MenuPage modes;
            public int sound;
            internal bool jhz(MenuItem it) => HasWidget(file, it, "arrows_type");
            internal bool jia(MenuItem it) => HasWidget(file, it, "box_type") && Calls(it).Contains(113);
            internal bool jib(MenuItem it) => HasWidget(file, it, "highlight_arrowleft") && Calls(it).Contains(114);
            internal bool jic(MenuItem it) => HasWidget(file, it, "highlight_arrowright") && Calls(it).Contains(113);
            /// <summary>
            /// This clone shows the bound description with state 1 and has no links or actions, so
            /// it cannot be selected or activated.
            /// </summary>
            internal MenuItem jid(int n) => SoundsLike(RecompMenus.Clone(desc0, n, 0f, 0f, jhy._modBound.Desc, (MenuState)1, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), desc0.Index);
            internal void jie(MenuItem src, float dx, float dy, int stringId = -1, float stretch = 0f, IReadOnlyList<MenuLink> links = null, IReadOnlyList<MenuAction> actions = null)
            {
                added.Add(modes.Items.Count);
                // Every clone uses the shared sound index rather than its source's own.
                modes.AddItem(n => SoundsLike(RecompMenus.Clone(src, n, dx, dy, stringId, null, links ?? Array.Empty<MenuLink>(), actions ?? Array.Empty<MenuAction>(), stretch, 0f, 0, null, false), sound));
            }
        }
        private sealed class apr
        {
            public MenuPage p;
            public MenuStrings strings;
            public MultiplayerMenu jim;
            public Func<int, int> jin;
            internal int jio(int item, int stringId)
            {
                MenuItem it = p.Items[item];
                // The index is read before the clone is added and returned so the caller can refer
                // to the new item.
                int index = p.Items.Count;
                p.AddItem(n => SoundsLike(RecompMenus.Clone(it, n, 0f, 0f, stringId, null, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), it.Index));
                return index;
            }
            /// <summary>
            /// This adds a fresh empty string and returns its new id.
            /// </summary>
            internal int jip(int a) => strings.Add("");
        }
        private sealed class aps
        {
            public int r;
            public apr jiq;
            internal int jir(int item, int c) => jiq.jio(item, jiq.jim._results8.ValueString[r][c]);
        }
        private sealed class apt
        {
            public int name;
            public aps jis;
            internal int jit(int item) => jis.jiq.jio(item, name);
        }
        private sealed class apz
        {
            public int s;
            internal int jjc(int item, [Optional, DefaultParameterValue(-1)] int stringId, ref apy a)
            {
                // A negative source index adds nothing and passes -1 on, so a missing item carries
                // through to the caller.
                if (item < 0) return -1;
                MenuItem it = a.page.Items[item];
                int index = a.page.Items.Count;
                a.page.AddItem(n =>
                {
                    // Every call is remapped through Seat8Call for seat s, so one template row
                    // serves each seat.
                    IReadOnlyList<MenuAction> actions = it.Actions
                        .Select(d => CopyAction(d, d.Calls.Select(c => (c.Item1, Seat8Call(s, c.Item2))).ToList(), n, -1))
                        .ToList();
                    return SoundsLike(RecompMenus.Clone(it, n, 0f, 0f, stringId, (MenuState)1, Array.Empty<MenuLink>(), actions, 0f, 0f, 0, null, false), it.Index);
                });
                return index;
            }
        }
        private sealed class aqf
        {
            public MenuFile file;
            public MenuItem desc0;
            public MultiplayerMenu jjl;
            public List<int> added;
            public MenuPage modes;
            public int sound;
            internal bool jjm(MenuItem it) => HasWidget(file, it, "box_type") && Calls(it).Contains(113);
            internal bool jjn(MenuItem it) => HasWidget(file, it, "highlight_arrowright") && Calls(it).Contains(113);
            internal MenuItem jjo(int n) => SoundsLike(RecompMenus.Clone(desc0, n, 0f, 0f, jjl._sideBound.Desc, (MenuState)1, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), desc0.Index);
            internal void jjp(MenuItem from, float x, float y, int stringId = -1, float stretch = 0f, IReadOnlyList<MenuLink> links = null, IReadOnlyList<MenuAction> actions = null, int wrap = 0)
            {
                added.Add(modes.Items.Count);
                modes.AddItem(n => SoundsLike(RecompMenus.Clone(from, n, x, y, stringId, null, links ?? Array.Empty<MenuLink>(), actions ?? Array.Empty<MenuAction>(), stretch, 0f, wrap, null, false), sound));
            }
        }
        private sealed class aqm
        {
            public MenuStrings strings;
            public MenuFile file;
            public MenuPage rom;
            public int[] digitRow, keyRow, digitCol, keyCol;
            internal string jjy(MenuItem it) => strings[it.States[0].Text.StringId];
            /// <summary>
            /// A number key must carry at least one call and must not be the dot key.
            /// </summary>
            internal bool jjz(int i) => HasWidget(file, rom.Items[i], "numkey") && Calls(rom.Items[i]).Any() && !Calls(rom.Items[i]).Contains(DotCall);
            internal bool jka(int i)
            {
                if (rom.Items[i].IsText)
                {
                    string t = jjy(rom.Items[i]);
                    // Only a single character from 0 to 9 counts as a digit label. Null or longer
                    // text gives false.
                    if (t?.Length == 1) return t[0] is >= '0' and <= '9';
                }
                return false;
            }
            internal bool jkb(MenuItem it) => HasWidget(file, it, "numback") && Calls(it).Any();
            internal float jkc(int i) => rom.Items[i].Y;
            internal float jkd(int i) => rom.Items[i].X;
            internal float jke(int i) => rom.Items[i].Y;
            internal float jkf(int i) => rom.Items[i].X;
        }
        private sealed class aqn
        {
            public int k;
            public aqm jkg;
            /// <summary>
            /// A digit label belongs to key k only when both its row and its column match the
            /// key's.
            /// </summary>
            internal bool jkh(int j) => jkg.digitRow[j] == jkg.keyRow[k] && jkg.digitCol[j] == jkg.keyCol[k];
        }
        private struct akm
        {
            public float[] share;
            public List<(float, float, float, int)> pts;
        }
        private struct alo
        {
            public WidgetTri tri;
        }
        private struct apy
        {
            public MenuPage page;
        }
        private enum Rule
        {
            PointGoal,
            NodesGoal,
            OctolithGoal,
            Lives,
            TimeLimit,
            TimeGoal,
            TeamPlay,
            AutoReset,
            Advanced,
        }
        private enum Stat
        {
            Points,
            Time,
            Kills,
            Deaths,
            Efficiency,
            SelfDestructs,
            DamageDealt,
            BestWeapon,
            AltFormKills,
            HeadshotKills,
            FriendKills,
            Interceptions,
            Field260,
            Field268,
        }
    }
}
