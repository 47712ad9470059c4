using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Formats;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Online;
using OpenTK.Mathematics;
using Action = System.Action;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// Lookup state for the results page: column and row positions, the menu file used for widget
    /// tests, and the medal widget names.
    /// </summary>
    private sealed class aly
    {
        public MenuPage p;

        public float[] columnX;

        public float[] rowY;

        public float[] valueY;

        public MenuFile file;

        public string[] medals;

        internal int izl(float y, float x)
        {
            // The fixed column at x 163 is tried first. The caller's x is used only when that
            // lookup returns a negative index.
            int found = MultiplayerMenu.TextAt(p, 163f, y);
            if (found < 0)
            {
                return MultiplayerMenu.TextAt(p, x, y);
            }
            return found;
        }

        internal bool izm(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "crossbar");
        }

        internal bool izn(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "topbar");
        }

        internal bool izo(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "lightning");
        }

        internal bool izp(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "teamdivide");
        }

        internal bool izq(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "blackarrowright");
        }

        internal bool izr(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "highlight_arrowleft");
        }

        internal bool izs(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "blackarrowleft");
        }

        internal bool izt(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "highlight_arrowright");
        }
    }

    private sealed class alz
    {
        public int row;

        public aly izu;

        internal int izv(uint c)
        {
            var closure = new MultiplayerMenu.ama();
            closure.izx = this;
            closure.c = c;
            return MultiplayerMenu.FindItem(this.izu.p, new System.Func<MenuItem, bool>(closure.izz));
        }

        internal int izw(float x)
        {
            return MultiplayerMenu.FindItem(this.izu.p, (MenuItem it) => {
                if (it.IsText && System.MathF.Abs(it.X - x) < 2f)
                {
                    // A text item matches when it is within 2 units of x horizontally and within
                    // 1.5 units of valueY[row] vertically. row must be a valid index into valueY.
                    return System.MathF.Abs(it.Y - this.izu.valueY[this.row]) < 1.5f;
                }
                return false;
            });
        }
    }

    private sealed class ama
    {
        public uint c;

        public alz izx;

        public System.Func<MenuItemState, bool> izy;

        internal bool izz(MenuItem it)
        {
            // Only text items between x 20 and columnX[0] minus TpX0, and within 1.5 units of the
            // row's Y, are considered. Among those, a match also needs a Focused state whose start
            // color equals c exactly.
            if (it.IsText && it.X > 20f && it.X < this.izx.izu.columnX[0] - MultiplayerMenu.TpX0 && System.MathF.Abs(it.Y - this.izx.izu.rowY[this.izx.row]) < 1.5f)
            {
                // The state predicate is built once and cached in izy. It reads c at call time, so
                // a later change to c is seen.
                return it.States.Any<MenuItemState>(this.izy ?? (this.izy = (MenuItemState st) => {
                    if (st.Code == MenuStateCode.Focused)
                    {
                        MenuTextStyle text = st.Text;
                        return text != null && text.StartColor == this.c;
                    }
                    return false;
                }));
            }
            return false;
        }

        internal bool jaa(MenuItemState st)
        {
            if (st.Code == MenuStateCode.Focused)
            {
                MenuTextStyle text = st.Text;
                return text != null && text.StartColor == this.c;
            }
            return false;
        }
    }

    private sealed class amf
    {
        public int m;

        public aly jaf;

        internal bool jag(MenuItem it)
        {
            // m must be a valid index into medals.
            return MultiplayerMenu.HasWidget(this.jaf.file, it, this.jaf.medals[this.m]);
        }
    }

    private sealed class aml
    {
        public bool entering;

        public MenuEngine menu;

        public MatchResults r;

        public MatchResults.Player local;

        internal void jam(int item, bool visible)
        {
            // While entering, visibility goes through ShowAtEntry with false; afterwards Show
            // applies it.
            if (this.entering)
            {
                MultiplayerMenu.ShowAtEntry(this.menu, item, visible, false);
                return;
            }
            MultiplayerMenu.Show(this.menu, item, visible);
        }

        internal bool jan(MultiplayerMenu.ModeInfo m)
        {
            return m.Id == MultiplayerMenu.ModeId(this.r.Mode);
        }

        internal bool jao(MatchResults.Player q)
        {
            // A tie is another seat with the same place. In team games, a teammate at the same
            // place does not count.
            if (q.Seat != this.local.Seat && q.Place == this.local.Place)
            {
                if (this.r.Teams)
                {
                    return q.Team != this.local.Team;
                }
                return true;
            }
            return false;
        }
    }

    private sealed class amr
    {
        public bool entering;

        public MenuEngine menu;

        internal void jaw(int item, bool visible)
        {
            if (this.entering)
            {
                MultiplayerMenu.ShowAtEntry(this.menu, item, visible, false);
                return;
            }
            MultiplayerMenu.Show(this.menu, item, visible);
        }
    }

    /// <summary>
    /// Lookup state for the digit keypad, which is built from the rom page and its strings.
    /// </summary>
    private sealed class amt
    {
        public MenuStrings strings;

        public MenuPage rom;

        public MenuFile file;

        public int[] digitRow;

        public int[] keyRow;

        public int[] digitCol;

        public int[] keyCol;

        internal string jay(MenuItem it)
        {
            // Labels are read through the string id of the first state, so every item passed here
            // must have at least one state that carries text.
            return this.strings[it.States[0].Text.StringId];
        }

        internal int[] jaz(System.Func<string, bool> match)
        {
            var closure = new MultiplayerMenu.amu();
            closure.jbo = this;
            closure.match = match;
            // Matching text items come back highest Y first. Items with equal Y keep their index
            // order, because OrderByDescending is a stable sort.
            return (from i in Enumerable.Range(0, this.rom.Items.Count)
                    where closure.jbp(i)
                    orderby this.jba(i) descending
                    select i).ToArray<int>();
        }

        internal float jba(int i)
        {
            return this.rom.Items[i].Y;
        }

        internal int jbb(System.Func<string, bool> match)
        {
            int[] array = this.jaz(match);
            // Any result other than exactly one match yields -1, whether there are no matches or
            // duplicates.
            if (array == null || array.Length != 1)
            {
                return -1;
            }
            return array[0];
        }

        internal bool jbc(int i)
        {
            if (MultiplayerMenu.HasWidget(this.file, this.rom.Items[i], "numkey"))
            {
                // A numkey counts only when it carries at least one call.
                return System.Linq.Enumerable.Any<int>(MultiplayerMenu.Calls(this.rom.Items[i]));
            }
            return false;
        }

        internal bool jbd(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "numback"))
            {
                return System.Linq.Enumerable.Any<int>(MultiplayerMenu.Calls(it));
            }
            return false;
        }

        internal bool jbe(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "small_highlight"))
            {
                return System.Linq.Enumerable.Any<int>(MultiplayerMenu.Calls(it));
            }
            return false;
        }

        internal bool jbf(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.file, it, "ok");
        }

        internal float jbg(int i)
        {
            return this.rom.Items[i].Y;
        }

        internal float jbh(int i)
        {
            return this.rom.Items[i].X;
        }

        internal float jbi(int i)
        {
            return this.rom.Items[i].Y;
        }

        internal float jbj(int i)
        {
            return this.rom.Items[i].X;
        }

        internal bool jbk(int i)
        {
            // This checks the widget names wifi1 to wifi4 and wireless1 to wireless4.
            return System.Linq.Enumerable.Any<int>(Enumerable.Range(1, 4), (int n) => {
                if (!MultiplayerMenu.HasWidget(this.file, this.rom.Items[i], "wifi" + n.ToString()))
                {
                    return MultiplayerMenu.HasWidget(this.file, this.rom.Items[i], "wireless" + n.ToString());
                }
                return true;
            });
        }

        internal MenuPage jbl(int index)
        {
            // The new page copies the header fields of rom and starts with no items. Its actions
            // are passed through cxm into a new array.
            return new MenuPage
            {
                Index = index,
                Field0 = this.rom.Field0,
                Field14 = this.rom.Field14,
                Field16 = this.rom.Field16,
                Field18 = this.rom.Field18,
                Field1D = this.rom.Field1D,
                Field1E = this.rom.Field1E,
                Flags = this.rom.Flags,
                Items = System.Array.Empty<MenuItem>(),
                Actions = Enumerable.ToArray<MenuAction>(Enumerable.Select<MenuAction, MenuAction>((System.Collections.Generic.IEnumerable<MenuAction>)this.rom.Actions, new System.Func<MenuAction, MenuAction>(MultiplayerMenu.cxm))),
                Timers = this.rom.Timers
            };
        }

        internal bool jbm(int i)
        {
            return this.jay(this.rom.Items[i]) == "2";
        }

        internal bool jbn(int i)
        {
            return this.jay(this.rom.Items[i]) == "0";
        }
    }

    private sealed class amu
    {
        public System.Func<string, bool> match;

        public amt jbo;

        internal bool jbp(int i)
        {
            return this.jbo.rom.Items[i].IsText && this.match(this.jbo.jay(this.jbo.rom.Items[i]));
        }
    }

    private sealed class amv
    {
        public int k;

        public amt jbq;

        internal bool jbr(int j)
        {
            // Key k and digit j match only when both their row and their column are equal.
            if (this.jbq.digitRow[j] == this.jbq.keyRow[this.k])
            {
                return this.jbq.digitCol[j] == this.jbq.keyCol[this.k];
            }
            return false;
        }
    }

    private sealed class amx
    {
        public Dictionary<int, int> ours;

        public MenuItem two;

        public float dy;

        public MenuAction press;

        public MenuItem twoText;

        public MenuItem zeroText;

        public amt jbu;

        internal MenuItem jbv(int i)
        {
            // The new key is the "2" key moved down by dy. It has no links and one press action
            // that calls DotCall for item i. SoundsLike receives the source item's index.
            return SoundsLike(RecompMenus.Clone(this.two, i, 0f, this.dy, -1, null, System.Array.Empty<MenuLink>(), new MenuAction[1] { CopyAction(this.press, new (int, int)[1] { (0, MultiplayerMenu.DotCall) }, i, -1) }, 0f, 0f, 0), this.two.Index);
        }

        internal MenuItem jbw(int i)
        {
            // The "." label is shifted by the vertical gap between the "2" and "0" labels.
            // Example: twoText.Y 100 and zeroText.Y 148 give a shift of 48, which puts "." on the
            // "0" row.
            return RecompMenus.Clone(this.twoText, i, 0f, this.zeroText.Y - this.twoText.Y, this.jbu.strings.Add("."), null, null, null, 0f, 0f, 0);
        }
    }

    private sealed class amy
    {
        public MenuItem it;

        public amx jbx;

        internal MenuItem jby(int i)
        {
            MenuItem item = it;
            int newIndex = i;
            float dx = 0f;
            float dy = 0f;
            // Items with an entry in ours get that select value; the rest get -1.
            int select = (jbx.ours.TryGetValue(i, out var value) ? value : (-1));
            System.Collections.Generic.IReadOnlyList<MenuLink> links = Enumerable.ToList(it.Links);
            // Links are copied into a new list and actions are passed through cxm, so the clone
            // does not hold the source's collections.
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = Enumerable.ToList(Enumerable.Select<MenuAction, MenuAction>((System.Collections.Generic.IEnumerable<MenuAction>)it.Actions, new System.Func<MenuAction, MenuAction>(MultiplayerMenu.cxm)));
            return RecompMenus.Clone(item, newIndex, dx, dy, select, null, links, actions, 0f, 0f, 0);
        }
    }

    private sealed class ang
    {
        public MenuFile file;

        public MenuPage page;

        public MenuItem srcBig;

        public MenuItem srcIcon;

        public MenuItem srcOff;

        public MenuItem srcName;

        public MenuStrings strings;

        public MenuItem srcAlt;

        public MenuItem srcHi;

        public System.Func<MenuLink, bool> jcf;

        public System.Func<int, float> jcg;

        internal bool jch(MenuLink l)
        {
            // Only Any-to-Focused links are read. Their target must be a valid index into
            // page.Items, and that check runs before indexing.
            if (l.Event == MenuStateCode.Transition(MenuState.Any, MenuState.Focused) && l.Target >= 0 && l.Target < this.page.Items.Count)
            {
                return this.page.Items[l.Target].IsText;
            }
            return false;
        }

        internal float jci(int i)
        {
            return this.page.Items[i].Y;
        }
    }

    private sealed class anh
    {
        public string name;

        public int slot;

        public ang jcj;

        internal bool jck(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.jcj.file, it, this.name);
        }

        internal bool jcl(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.jcj.file, it, this.name + "off");
        }

        internal bool jcm(MenuItem it)
        {
            // Both calls 132+slot and 139+slot must be present. Example: slot 2 needs calls 134
            // and 141.
            if (Enumerable.Contains<int>(MultiplayerMenu.Calls(it), 132 + this.slot))
            {
                return Enumerable.Contains<int>(MultiplayerMenu.Calls(it), 139 + this.slot);
            }
            return false;
        }

        internal bool jcn(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.jcj.file, it, "big_" + this.name);
        }
    }

    private sealed class ani
    {
        public float dx;
    }

    private sealed class anj
    {
        public MenuItem it;

        public ani jco;

        internal MenuItem jcp(int n)
        {
            MenuItem item = this.it;
            int newIndex = n;
            return RecompMenus.Clone(item, newIndex, this.jco.dx, 0f, -1, null, this.it.Links, this.it.Actions, 0f, 0f, 0);
        }
    }

    private sealed class ank
    {
        public string nameText;

        public string altText;

        public ang jcq;

        internal MenuItem jcr(int n)
        {
            return RecompMenus.Clone(this.jcq.srcName, n, 0f, 0f, this.jcq.strings.Add(this.nameText), null, null, null, 0f, 0f, 0);
        }

        internal MenuItem jcs(int n)
        {
            return RecompMenus.Clone(this.jcq.srcAlt, n, 0f, 0f, this.jcq.strings.Add(this.altText), null, null, null, 0f, 0f, 0);
        }
    }

    private sealed class anl
    {
        public int s;

        public float dx;

        public Dictionary<int, int> map;

        public System.Collections.Generic.List<MenuLink> links;

        public ank jct;

        internal MenuItem jcu(int n)
        {
            MenuItem srcBig = this.jct.jcq.srcBig;
            int newIndex = n;
            float dx = 0f;
            float dy = 0f;
            int select = -1;
            System.Collections.Generic.IReadOnlyList<MenuLink> links = System.Array.Empty<MenuLink>();
            // Every action's calls are remapped through Recall for slot s and bound to item n.
            // Links are dropped, so the copy has none.
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = Enumerable.ToList(Enumerable.Select<MenuAction, MenuAction>((System.Collections.Generic.IEnumerable<MenuAction>)this.jct.jcq.srcBig.Actions, (MenuAction a) => MultiplayerMenu.CopyAction(a, MultiplayerMenu.Recall(a.Calls, this.s), n, -1)));
            return SoundsLike(RecompMenus.Clone(srcBig, newIndex, dx, dy, select, null, links, actions, 0f, 0f, 0), this.jct.jcq.srcBig.Index);
        }

        internal MenuItem jcv(int n)
        {
            return SoundsLike(RecompMenus.Clone(this.jct.jcq.srcIcon, n, this.dx, 0f, -1, null, null, null, 0f, 0f, 0), this.jct.jcq.srcIcon.Index);
        }

        internal MenuItem jcw(int n)
        {
            return SoundsLike(RecompMenus.Clone(this.jct.jcq.srcOff, n, this.dx, 0f, -1, null, null, null, 0f, 0f, 0), this.jct.jcq.srcOff.Index);
        }

        internal MenuLink jcx(MenuLink l)
        {
            // A target that is not in map is returned as it is.
            if (!this.map.TryGetValue(l.Target, out var value))
            {
                return l;
            }
            MenuLink result = l;
            result.Target = value;
            return result;
        }

        internal MenuItem jcy(int n)
        {
            MenuItem srcHi = this.jct.jcq.srcHi;
            int newIndex = n;
            float dx = this.dx;
            float dy = 0f;
            int select = -1;
            System.Collections.Generic.IReadOnlyList<MenuLink> links = this.links;
            // The highlight copy takes the remapped links list, and its actions are rebound to
            // slot s and item n in the same way as the big button.
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = Enumerable.ToList(Enumerable.Select<MenuAction, MenuAction>((System.Collections.Generic.IEnumerable<MenuAction>)this.jct.jcq.srcHi.Actions, (MenuAction a) => MultiplayerMenu.CopyAction(a, MultiplayerMenu.Recall(a.Calls, this.s), n, -1)));
            return SoundsLike(RecompMenus.Clone(srcHi, newIndex, dx, dy, select, null, links, actions, 0f, 0f, 0), this.jct.jcq.srcHi.Index);
        }
    }

    /// <summary>
    /// Lookups for the chat and name-entry page.
    /// </summary>
    private sealed class anq
    {
        public MenuStrings strings;

        public MenuPage page;

        public MenuFile file;

        internal string jdf(MenuItem it)
        {
            return this.strings[it.States[0].Text.StringId];
        }

        internal int jdg(string name)
        {
            return MultiplayerMenu.FindItem(this.page, (MenuItem it) => MultiplayerMenu.HasWidget(this.file, it, name));
        }

        internal bool jdh(MenuItem it)
        {
            if (it.IsText)
            {
                return this.jdf(it) == "newname here";
            }
            return false;
        }

        internal bool jdi(MenuItem it)
        {
            if (it.IsText)
            {
                return this.jdf(it).StartsWith("enter the new name", StringComparison.Ordinal);
            }
            return false;
        }

        internal bool jdj(int i)
        {
            MenuItem it = this.page.Items[i];
            if (it.IsText)
            {
                string text = this.jdf(it);
                return text == "chat here" || text == "tempname here" || text.StartsWith("enter a message", StringComparison.Ordinal) || text.StartsWith("enter a temporary name", StringComparison.Ordinal);
            }
            // Besides the prompt labels, this also counts keytoggle widgets, items that call 295
            // or 296, and wifi/wireless icons.
            if (MultiplayerMenu.HasWidget(this.file, it, "keytoggle") || Enumerable.Any<int>(MultiplayerMenu.Calls(it), (int c) => c == 295 || c == 296))
            {
                return true;
            }
            return Enumerable.Any<int>(Enumerable.Range(1, 4), (int n) => {
                if (!MultiplayerMenu.HasWidget(this.file, it, "wifi" + n.ToString()))
                {
                    return MultiplayerMenu.HasWidget(this.file, it, "wireless" + n.ToString());
                }
                return true;
            });
        }
    }

    /// <summary>
    /// State for rebuilding the roster page and adding the import row beside the edit row.
    /// </summary>
    private sealed class ant
    {
        public MenuStrings strings;

        public MenuPage rom;

        public MenuFile file;

        public MultiplayerMenu jdo;

        public int keyboardMask;

        public System.Collections.Generic.HashSet<int> conditional;

        public string[] rosterWidgets;

        public int editHighlight;

        public Dictionary<int, int> ours;

        public int rankBox;

        public MenuItem editIcon;

        public MenuItem editLabel;

        public float labelDx;

        public int importString;

        public int importIcon;

        public int importLabel;

        public MenuItem editLight;

        public MenuLink[] importLinks;

        public MenuAction press;

        public System.Func<MenuAction, bool> jdp;

        internal string jdq(MenuItem it)
        {
            return this.strings[it.States[0].Text.StringId];
        }

        internal int jdr(string name)
        {
            return MultiplayerMenu.FindItem(this.rom, (MenuItem it) => MultiplayerMenu.HasWidget(this.file, it, name));
        }

        internal int[] jds(System.Func<MenuItem, bool> match)
        {
            return (from i in Enumerable.Range(0, this.rom.Items.Count)
                    where match(this.rom.Items[i])
                    select i).ToArray<int>();
        }

        internal int jdt(string text)
        {
            var closure = new MultiplayerMenu.anx();
            closure.jeq = this;
            closure.text = text;
            return MultiplayerMenu.FindItem(this.rom, new System.Func<MenuItem, bool>(closure.jer));
        }

        internal int[] jdu(System.Func<string, bool> match)
        {
            var closure = new MultiplayerMenu.anz();
            closure.jes = this;
            closure.match = match;
            return this.jds(new System.Func<MenuItem, bool>(closure.jet));
        }

        internal int jdv(int n)
        {
            return this.jdr("tab" + n.ToString());
        }

        internal int jdw(int n)
        {
            return this.jdt("gc title " + n.ToString());
        }

        internal int jdx(int i)
        {
            // Only the low 24 bits of the start color are kept (mask 0xFFFFFF), so the top byte
            // never affects the comparisons. Example: 0x7F000000 masks to 0.
            return (int)this.rom.Items[i].States[0].Text.StartColor & 16777215;
        }

        internal bool jdy(int i)
        {
            // True when the masked start color is zero.
            return this.jdx(i) == 0;
        }

        internal bool jdz(int i)
        {
            // This compares the masked start color with the fixed value 2038793.
            return this.jdx(i) == 2038793;
        }

        internal bool jea(int i)
        {
            // Only items that are neither _nameBlack nor _nameGold pass.
            if (i != this.jdo._nameBlack)
            {
                return i != this.jdo._nameGold;
            }
            return false;
        }

        internal bool jeb(MenuItem it)
        {
            // An item must have frame200gold and must not also have frame200.
            if (MultiplayerMenu.HasWidget(this.file, it, "frame200gold"))
            {
                return !MultiplayerMenu.HasWidget(this.file, it, "frame200");
            }
            return false;
        }

        internal bool jec(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "small_highlight"))
            {
                // The predicate for a keyboardMask action with no calls is built once and kept in
                // jdp.
                return it.Actions.Any<MenuAction>(this.jdp ?? (this.jdp = (MenuAction a) => a.Item == this.keyboardMask && a.Calls.Count == 0));
            }
            return false;
        }

        internal bool jed(MenuAction a)
        {
            if (a.Item == this.keyboardMask)
            {
                return a.Calls.Count == 0;
            }
            return false;
        }

        internal bool jee(MenuItem it)
        {
            // Items listed in conditional are always rejected, whatever widget or text they carry.
            bool keep = !this.conditional.Contains(it.Index);
            if (keep)
            {
                bool matched = this.rosterWidgets.Any<string>((string w) => MultiplayerMenu.HasWidget(this.file, it, w)) || Enumerable.Any<int>(Enumerable.Range(1, 4), (int n) => {
                    if (!MultiplayerMenu.HasWidget(this.file, it, "wifi" + n.ToString()))
                    {
                        return MultiplayerMenu.HasWidget(this.file, it, "wireless" + n.ToString());
                    }
                    return true;
                }) || MultiplayerMenu.HasWidget(this.file, it, "small_highlight") && it.Index != this.editHighlight;
                if (!matched)
                {
                    bool isLabel = it.IsText;
                    if (isLabel)
                    {
                        string text = this.jdq(it);
                        // These are exact, case-sensitive matches. A label with any other wording
                        // or spacing falls through to the prefix test below.
                        if (text == "XXXX" || text == "F/88" || text == "C/88" || text == "your last encounter result:" || text == "DEFEAT" || text == "RIVALS" || text == "VICTORY" || text == "FRIENDS" || text == "TIE" || text == "total rounds against:" || text == "victories against:" || text == "delete player" || text == "add friend")
                        {
                            isLabel = true;
                        }
                        else
                        {
                            isLabel = false;
                        }
                    }
                    matched = isLabel;
                }
                if (!matched)
                {
                    if (it.IsText)
                    {
                        string text = this.jdq(it);
                        // The prefix tests are ordinal, so case must match the stored strings
                        // exactly.
                        if (!text.StartsWith("BORING", StringComparison.Ordinal) && !text.StartsWith("LAME", StringComparison.Ordinal))
                        {
                            return text.StartsWith("if you still see this screen", StringComparison.Ordinal);
                        }
                        return true;
                    }
                    return false;
                }
                return true;
            }
            return false;
        }

        internal MenuPage jef(int index)
        {
            // This builds the same empty copy of rom as jbl, except that actions go through cxo
            // instead of cxm.
            return new MenuPage
            {
                Index = index,
                Field0 = this.rom.Field0,
                Field14 = this.rom.Field14,
                Field16 = this.rom.Field16,
                Field18 = this.rom.Field18,
                Field1D = this.rom.Field1D,
                Field1E = this.rom.Field1E,
                Flags = this.rom.Flags,
                Items = System.Array.Empty<MenuItem>(),
                Actions = Enumerable.ToArray<MenuAction>(Enumerable.Select<MenuAction, MenuAction>((System.Collections.Generic.IEnumerable<MenuAction>)this.rom.Actions, new System.Func<MenuAction, MenuAction>(MultiplayerMenu.cxo))),
                Timers = this.rom.Timers
            };
        }

        internal MenuItem jeg(int i)
        {
            // The icon copy is shifted by ImportDx and gets empty links and actions.
            return RecompMenus.Clone(this.editIcon, i, ImportDx, 0f, -1, null, System.Array.Empty<MenuLink>(), System.Array.Empty<MenuAction>(), 0f, 0f, 0);
        }

        internal MenuItem jeh(int i)
        {
            MenuItem item = this.editLabel;
            int newIndex = i;
            // The label moves with the icon by ImportDx, plus its own labelDx. Example: ImportDx
            // 40 and labelDx 12 give 52.
            float dx = ImportDx + this.labelDx;
            float dy = 0f;
            int stringId = this.importString;
            return RecompMenus.Clone(item, newIndex, dx, dy, stringId, null, System.Array.Empty<MenuLink>(), System.Array.Empty<MenuAction>(), 0f, 0f, 32);
        }

        internal MenuLink jei(MenuLink l)
        {
            MenuLink result = l;
            // Links that targeted the two edit items are sent to their import copies instead:
            // _edit[0] goes to importIcon and _edit[1] goes to importLabel. Any other target is
            // kept.
            result.Target = ((l.Target == this.jdo._edit[0]) ? this.importIcon : ((l.Target == this.jdo._edit[1]) ? this.importLabel : l.Target));
            return result;
        }

        internal bool jej(MenuAction a)
        {
            if (a.Item == this.keyboardMask)
            {
                return a.Calls.Count == 0;
            }
            return false;
        }

        internal MenuItem jek(int i)
        {
            MenuItem item = this.editLight;
            int newIndex = i;
            float dx = ImportDx;
            float dy = 0f;
            int select = -1;
            System.Collections.Generic.IReadOnlyList<MenuLink> links = this.importLinks;
            MenuAction[] actions = new MenuAction[1];
            // The single press action is rebuilt field by field from press. Its calls become one
            // CardImportCall entry and Item points at the new item i. The cast to ushort needs i
            // to stay at or below 65535.
            actions[0] = new MenuAction
            {
                Kind = this.press.Kind,
                Field2 = this.press.Field2,
                Flags = this.press.Flags,
                Field4 = this.press.Field4,
                RectX = this.press.RectX,
                RectY = this.press.RectY,
                RectW = this.press.RectW,
                RectH = this.press.RectH,
                Calls = new (int, int)[1] { (0, CardImportCall) },
                Item = (ushort)i,
                TargetPage = CardNameCall,
                Field17 = this.press.Field17
            };
            return RecompMenus.Clone(item, newIndex, dx, dy, select, null, links, actions, 0f, 0f, 0);
        }
    }

    private sealed class anx
    {
        public string text;

        public ant jeq;

        internal bool jer(MenuItem it)
        {
            if (it.IsText)
            {
                return this.jeq.jdq(it) == this.text;
            }
            return false;
        }
    }

    private sealed class anz
    {
        public System.Func<string, bool> match;

        public ant jes;

        internal bool jet(MenuItem it)
        {
            if (it.IsText)
            {
                return this.match(this.jes.jdq(it));
            }
            return false;
        }
    }

    private sealed class aob
    {
        public MenuItem it;

        public ant jex;

        internal MenuAction jey(MenuAction a)
        {
            // Only the edit highlight's keyboardMask action with no calls becomes EditNow. Every
            // other action goes through cxo, including keyboard actions that already have calls.
            if (this.it.Index == this.jex.editHighlight && a.Item == this.jex.keyboardMask && a.Calls.Count == 0)
            {
                return MultiplayerMenu.EditNow(a);
            }
            return MultiplayerMenu.cxo(a);
        }
    }

    private sealed class aoc
    {
        public float dx;

        public float dy;

        public System.Collections.Generic.List<MenuAction> actions;

        public aob jez;

        internal MenuItem jfa(int i)
        {
            MenuItem item = this.jez.it;
            int newIndex = i;
            float dx = this.dx;
            float dy = this.dy;
            // Items with an entry in ours keep the mapped select value; all others get -1.
            int select = (this.jez.jex.ours.TryGetValue(i, out var value) ? value : (-1));
            System.Collections.Generic.IReadOnlyList<MenuLink> links = Enumerable.ToList<MenuLink>(this.jez.it.Links);
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = this.actions;
            // Only the rank box passes -96 and -11 as the two extra offsets; every other item
            // passes 0 for both.
            return RecompMenus.Clone(item, newIndex, dx, dy, select, null, links, actions, (this.jez.it.Index == this.jez.jex.rankBox) ? (-96f) : 0f, (this.jez.it.Index == this.jez.jex.rankBox) ? (-11f) : 0f, 0);
        }
    }

    private sealed class aoh
    {
        public MenuFile file;
    }

    private sealed class aoi
    {
        public int k;

        public aoh jfk;

        internal bool jfl(MenuItem it)
        {
            // Example: k 3 matches items whose calls include 142.
            return Enumerable.Contains<int>(MultiplayerMenu.Calls(it), 139 + this.k);
        }
    }

    private sealed class aoj
    {
        public string name;

        public aoi jfm;

        internal bool jfn(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.jfm.jfk.file, it, this.name);
        }

        internal bool jfo(MenuItem it)
        {
            // name plus "off" names the widget's off variant.
            return MultiplayerMenu.HasWidget(this.jfm.jfk.file, it, this.name + "off");
        }
    }

    /// <summary>
    /// State for the license import questions: the popup, the name read from the save, and the
    /// owning menu for logging.
    /// </summary>
    private sealed class aom
    {
        public MenuPopup popup;

        public MultiplayerMenu jft;

        public MenuEngine menu;

        public CartUnlocks unlocks;

        public ImportPicked picked;

        public string name;

        internal void jfu(bool withName)
        {
            var closure = new MultiplayerMenu.aon();
            closure.jfx = this;
            closure.withName = withName;
            // The popup body's handlers read this closure, so withName and merge are set before
            // Ask runs. merge starts true every time the question opens.
            closure.merge = true;
            // The popup body is 96 wide and 59 high, and jgb receives the answer.
            this.popup.Ask("how should it\nbe imported?", new MenuPopup.Body
            {
                Width = 96,
                Height = 59,
                Draw = closure.jfz,
                Touch = closure.jga,
                Step = closure.jfy
            }, closure.jgb);
        }

        internal void jfv()
        {
            // A nickname still equal to DefaultNickname has nothing worth importing, so the name
            // question is skipped and the popup opens with withName false.
            if (this.name == MultiplayerMenu.DefaultNickname)
            {
                this.jfu(false);
            }
            else if (StreamerPrivacy.HideName)
            {
                this.popup.Ask("import the name\nfrom the save too?", jfu);
            }
            else
            {
                // The name is lowercased with the invariant culture, so the prompt does not depend
                // on the current locale. Example: a save name "Ace" shows as "ace" on the middle
                // line.
                this.popup.Ask("import the name\n" + this.name.ToLowerInvariant() + "\nfrom the save too?", jfu);
            }
        }

        internal void jfw(bool yes)
        {
            if (yes)
            {
                this.jfv();
            }
            else
            {
                // Answering no only writes a log line; nothing here changes the license.
                this.jft.Log?.Invoke("multiplayer: license import: left as it was (one-license notice NO)");
            }
        }
    }

    private sealed partial class aon
    {
        public bool merge;

        public bool withName;

        public aom jfx;
    }
}
