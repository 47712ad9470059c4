/*
 * Nested helper classes for MultiplayerMenu that hold captured state while menu items are cloned
 * onto pages, plus a toggle for the license-import choice. Most copiers keep a target page and
 * source items. They append clones through the page's AddItem factory, which receives the new
 * item's index n. Each clone is passed through SoundsLike with the source item's Index or a fixed
 * sound, and the page's Items.Count read just before the add is kept as the clone's index. Several
 * copiers push that index into a shared added list, so callers get the clones in creation order.
 */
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
        private sealed partial class LicenseImportChoice
        {
            /// <summary>
            /// Each call flips merge, which switches the import between adding stats to the current
            /// license and replacing it with the save's values.
            /// </summary>
            internal void ToggleMerge(int d) => merge = !merge;
            /// <summary>
            /// Draws a full-size label at by+24 and a half-scale caption at by+35. Both texts are
            /// picked from the current merge value, so they change after each toggle.
            /// </summary>
            internal void DrawImportChoice(List<WidgetTri> tris, MenuFont font, int bx, int by, (int, int, int, int) a)
            {
                FileSelect.DrawChoiceAt(tris, font, licenseImport.popup.TextColour, bx, by + 24, merge ? "ADD TO MINE" : "AS IN SAVE", true, 1f);
                FileSelect.DrawChoiceAt(tris, font, licenseImport.popup.TextColour, bx, by + 35, merge ? "stats added" : "replaces mine", false, 0.5f);
            }
            internal void TapImportChoice(float x, float a)
            {
                // Taps whose x falls in [32, 64) are ignored. For example, x=40 does nothing,
                // while x=10 or x=70 flips merge and plays sound 4.
                if (x >= 32f && x < 64f) return;
                ToggleMerge(1);
                licenseImport.popup.Sound?.Invoke(4, "license import choice tap");
            }
            internal void AnswerImportChoice(bool yes)
            {
                // Only a yes answer imports, passing withName, merge and the picked file's name.
                // The return keeps the NO log line from being written after an import.
                if (yes)
                {
                    licenseImport.importOwner.ImportLicense(licenseImport.menu, licenseImport.unlocks, withName, merge, licenseImport.picked.Name);
                    return;
                }
                licenseImport.importOwner.Log?.Invoke("multiplayer: license import: left as it was (NO)");
            }
        }
        /// <summary>
        /// Copies one label/value/box row, whose page indices are held in source, to a new vertical
        /// position on the same page.
        /// </summary>
        private sealed class AdvancedRowCopier
        {
            public MenuPage page;
            public MenuStrings strings;
            public MenuFile file;
            public float sourceY;
            public (int, int, int) source;
            public List<int> added;
            public MenuItem box;
            public List<MenuLink> links;
            /// <summary>
            /// Matches text items whose first state's string equals text exactly. Use FindCallItem
            /// when the match must go by a call rather than a label.
            /// </summary>
            internal int FindTextItem(string text) => FindItem(page, it => it.IsText && strings[it.States[0].Text.StringId] == text);
            /// <summary>
            /// Matches items that have a Kind 9 action with any call whose second field equals
            /// call.
            /// </summary>
            internal int FindCallItem(int call) => FindItem(page, it => it.Actions.Any(a => a.Kind == 9 && a.Calls.Any(c => c.Item2 == call)));
            internal bool IsAdvancedBox(MenuItem it) => HasWidget(file, it, "popup");
            /// <summary>
            /// Prefix match, so any label that begins with "show hunters" counts.
            /// </summary>
            internal bool IsShowHuntersText(MenuItem it) => it.IsText && strings[it.States[0].Text.StringId].StartsWith("show hunters");
            internal void AddRowCopy(int label, int value, int call, float boxY)
            {
                // The offset is relative to the source row. With sourceY 80 and boxY 104, dy is 24
                // and all three clones shift down by 24.
                float dy = boxY - sourceY;
                MenuItem l = page.Items[source.Item1];
                MenuItem v = page.Items[source.Item2];
                MenuItem bx = page.Items[source.Item3];
                added.Add(page.Items.Count);
                // The label clone takes the label string id and the value clone takes the value
                // string id. Neither gets links or actions.
                page.AddItem(n => SoundsLike(RecompMenus.Clone(l, n, 0f, dy, label, null, null, null, 0f, 0f, 0, null, false), l.Index));
                added.Add(page.Items.Count);
                page.AddItem(n => SoundsLike(RecompMenus.Clone(v, n, 0f, dy, value, null, null, null, 0f, 0f, 0, null, false), v.Index));
                added.Add(page.Items.Count);
                page.AddItem(n =>
                {
                    // Each action of the source box is copied with its call list replaced by the
                    // single call (0, call), so the new row triggers its own call while keeping
                    // the box's links.
                    IReadOnlyList<MenuAction> actions = bx.Actions.Select(a => CopyAction(a, new[] { (0, call) }, n, -1)).ToList();
                    return SoundsLike(RecompMenus.Clone(bx, n, 0f, dy, -1, null, bx.Links, actions, 0f, 0f, 0, null, false), bx.Index);
                });
            }
            /// <summary>
            /// Clones the advanced box in place with zero offset, swapping in the links held in the
            /// links field while keeping the box's own actions.
            /// </summary>
            internal MenuItem CloneAdvancedBox(int n) => SoundsLike(RecompMenus.Clone(box, n, 0f, 0f, -1, null, links, box.Actions, 0f, 0f, 0, null, false), box.Index);
        }
        private sealed class AdvancedBoxStretch
        {
            public MultiplayerMenu stretchMenu;
            public float mid, tx0, fx0, tx1, fx1, midY, ty0, fy0, ty1, fy1;
            internal bool IsStretchBox(MenuItem it) => HasWidget(stretchMenu._file, it, "popup");
            /// <summary>
            /// Points left of mid move by tx0-fx0 and the others by tx1-fx1, and Y works the same
            /// way around midY. With mid 128, fx0 40 and tx0 30, a vertex at x=50 moves to x=40. A
            /// point exactly at mid uses the right-hand shift.
            /// </summary>
            internal UiVertex StretchVertex(UiVertex v) { v.X += (v.X < mid ? tx0 - fx0 : tx1 - fx1); v.Y += (v.Y < midY ? ty0 - fy0 : ty1 - fy1); return v; }
        }
        private sealed class MusicRowCloner
        {
            public MenuFile file;
            public MenuPage page;
            public List<int> added;
            public int right;
            public int box;
            internal bool IsMusicArrows(MenuItem it) => HasWidget(file, it, "arrows_type");
            /// <summary>
            /// The type box and the right arrow both need NextArenaCall, while the left arrow needs
            /// PrevArenaCall. The widget name alone does not decide the match.
            /// </summary>
            internal bool IsMusicTypeBox(MenuItem it) => HasWidget(file, it, "box_type") && Calls(it).Contains(NextArenaCall);
            internal bool IsMusicLeftArrow(MenuItem it) => HasWidget(file, it, "highlight_arrowleft") && Calls(it).Contains(PrevArenaCall);
            internal bool IsMusicRightArrow(MenuItem it) => HasWidget(file, it, "highlight_arrowright") && Calls(it).Contains(NextArenaCall);
            /// <summary>
            /// Appends an offset copy of page item src. right and box are source indices compared
            /// against src to pick the actions, and a stringId of -1 is passed through unchanged to
            /// Clone.
            /// </summary>
            internal void AddMusicClone(int src, float dx, float dy, int stringId = -1, float stretch = 0f, bool act = false)
            {
                MenuItem it = page.Items[src];
                added.Add(page.Items.Count);
                page.AddItem(n =>
                {
                    // Clones get actions only when act is set. The right arrow gets the SplitMusicActions
                    // actions, the box opens and the left arrow steps, and all other clones are
                    // inert.
                    IReadOnlyList<MenuAction> actions = !act
                        ? Array.Empty<MenuAction>()
                        : src != right ? MusicActions(it, n, src == box ? MusicOpenCall : MusicNextCall) : SplitMusicActions(it, n);
                    // The source links are kept even for inert clones, so navigation still reaches
                    // them.
                    return SoundsLike(RecompMenus.Clone(it, n, dx, dy, stringId, null, it.Links, actions, stretch, 0f, 0, null, false), it.Index);
                });
            }
        }
        /// <summary>
        /// Builds the mod-selection rows on the modes page, using the same widget-and-call tests as
        /// the music row.
        /// </summary>
        private sealed class ModRowCloner
        {
            public MenuFile file;
            public MenuItem desc0;
            public MultiplayerMenu modMenu;
            public List<int> added;
            public MenuPage modes;
            public int sound;
            internal bool IsModArrows(MenuItem it) => HasWidget(file, it, "arrows_type");
            internal bool IsModTypeBox(MenuItem it) => HasWidget(file, it, "box_type") && Calls(it).Contains(NextArenaCall);
            internal bool IsModLeftArrow(MenuItem it) => HasWidget(file, it, "highlight_arrowleft") && Calls(it).Contains(PrevArenaCall);
            internal bool IsModRightArrow(MenuItem it) => HasWidget(file, it, "highlight_arrowright") && Calls(it).Contains(NextArenaCall);
            /// <summary>
            /// The description clone shows the string id in modMenu._modBound.Desc, starts in state
            /// 1, and has no links or actions.
            /// </summary>
            internal MenuItem CloneModDescription(int n) => SoundsLike(RecompMenus.Clone(desc0, n, 0f, 0f, modMenu._modBound.Desc, (MenuState)1, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), desc0.Index);
            internal void AddModClone(MenuItem src, float dx, float dy, int stringId = -1, float stretch = 0f, IReadOnlyList<MenuLink> links = null, IReadOnlyList<MenuAction> actions = null)
            {
                added.Add(modes.Items.Count);
                // Null links or actions become empty arrays, so a clone is inert unless the caller
                // supplies them. The sound comes from the sound field rather than from the source
                // item.
                modes.AddItem(n => SoundsLike(RecompMenus.Clone(src, n, dx, dy, stringId, null, links ?? Array.Empty<MenuLink>(), actions ?? Array.Empty<MenuAction>(), stretch, 0f, 0, null, false), sound));
            }
        }
        private sealed class ResultsCopier
        {
            public MenuPage p;
            public MenuStrings strings;
            public MultiplayerMenu resultsMenu;
            public Func<int, int> resultsRemap;
            /// <summary>
            /// Returns the clone's index so callers can wire it up. The clone has no links or
            /// actions and keeps its source position.
            /// </summary>
            internal int CloneWithString(int item, int stringId)
            {
                MenuItem it = p.Items[item];
                int index = p.Items.Count;
                p.AddItem(n => SoundsLike(RecompMenus.Clone(it, n, 0f, 0f, stringId, null, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), it.Index));
                return index;
            }
            /// <summary>
            /// Adds an empty entry to strings and returns the id that strings.Add gives back.
            /// </summary>
            internal int AddBlankString(int a) => strings.Add("");
        }
        private sealed class ResultsRowCopier
        {
            public int r;
            public ResultsCopier resultsCopier;
            /// <summary>
            /// The value string comes from row r, column c of the _results8 ValueString table.
            /// </summary>
            internal int CopyValueItem(int item, int c) => resultsCopier.CloneWithString(item, resultsCopier.resultsMenu._results8.ValueString[r][c]);
        }
        private sealed class ResultsNameCopier
        {
            public int name;
            public ResultsRowCopier rowCopier;
            internal int CopyNameItem(int item) => rowCopier.resultsCopier.CloneWithString(item, name);
        }
        private sealed class Seat8Copier
        {
            public int s;
            /// <summary>
            /// A negative item returns -1 without adding anything. Otherwise every call keeps its
            /// first field and has its second mapped through Seat8Call for seat s, and the clone
            /// starts in state 1 with no links.
            /// </summary>
            internal int CopySeatItem(int item, [Optional, DefaultParameterValue(-1)] int stringId, ref Seat8Page a)
            {
                if (item < 0) return -1;
                MenuItem it = a.page.Items[item];
                int index = a.page.Items.Count;
                a.page.AddItem(n =>
                {
                    IReadOnlyList<MenuAction> actions = it.Actions
                        .Select(d => CopyAction(d, d.Calls.Select(c => (c.Item1, Seat8Call(s, c.Item2))).ToList(), n, -1))
                        .ToList();
                    return SoundsLike(RecompMenus.Clone(it, n, 0f, 0f, stringId, (MenuState)1, Array.Empty<MenuLink>(), actions, 0f, 0f, 0, null, false), it.Index);
                });
                return index;
            }
        }
        private sealed class SideRowCloner
        {
            public MenuFile file;
            public MenuItem desc0;
            public MultiplayerMenu sideMenu;
            public List<int> added;
            public MenuPage modes;
            public int sound;
            internal bool IsSideTypeBox(MenuItem it) => HasWidget(file, it, "box_type") && Calls(it).Contains(NextArenaCall);
            internal bool IsSideRightArrow(MenuItem it) => HasWidget(file, it, "highlight_arrowright") && Calls(it).Contains(NextArenaCall);
            internal MenuItem CloneSideDescription(int n) => SoundsLike(RecompMenus.Clone(desc0, n, 0f, 0f, sideMenu._sideBound.Desc, (MenuState)1, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), desc0.Index);
            /// <summary>
            /// Works like AddModClone but also forwards wrap to Clone. x and y are offsets from the
            /// source item.
            /// </summary>
            internal void AddSideClone(MenuItem from, float x, float y, int stringId = -1, float stretch = 0f, IReadOnlyList<MenuLink> links = null, IReadOnlyList<MenuAction> actions = null, int wrap = 0)
            {
                added.Add(modes.Items.Count);
                modes.AddItem(n => SoundsLike(RecompMenus.Clone(from, n, x, y, stringId, null, links ?? Array.Empty<MenuLink>(), actions ?? Array.Empty<MenuAction>(), stretch, 0f, wrap, null, false), sound));
            }
        }
        private sealed class PadBinder
        {
            public MenuStrings strings;
            public MenuFile file;
            public MenuPage rom;
            public int[] digitRow, keyRow, digitCol, keyCol;
            internal string LabelText(MenuItem it) => strings[it.States[0].Text.StringId];
            /// <summary>
            /// A number key needs the numkey widget and at least one call, none of which may be
            /// DotCall.
            /// </summary>
            internal bool IsNumberKey(int i) => HasWidget(file, rom.Items[i], "numkey") && Calls(rom.Items[i]).Any() && !Calls(rom.Items[i]).Contains(DotCall);
            internal bool IsDigitLabel(int i)
            {
                if (rom.Items[i].IsText)
                {
                    string t = LabelText(rom.Items[i]);
                    // A label counts as a digit only when its text is exactly one character from
                    // '0' to '9'. Null text makes the comparison false and falls through to return
                    // false.
                    if (t?.Length == 1) return t[0] is >= '0' and <= '9';
                }
                return false;
            }
            internal bool IsPadBackKey(MenuItem it) => HasWidget(file, it, "numback") && Calls(it).Any();
            internal float KeyRowY(int i) => rom.Items[i].Y;
            internal float KeyColX(int i) => rom.Items[i].X;
            internal float LabelRowY(int i) => rom.Items[i].Y;
            internal float LabelColX(int i) => rom.Items[i].X;
        }
        private sealed class PadKeyMatcher
        {
            public int k;
            public PadBinder padBinder;
            /// <summary>
            /// Label j belongs on key k when both its row and its column match that key's row and
            /// column.
            /// </summary>
            internal bool IsLabelOnKey(int j) => padBinder.digitRow[j] == padBinder.keyRow[k] && padBinder.digitCol[j] == padBinder.keyCol[k];
        }
        private struct BinnedColours
        {
            public float[] share;
            public List<(float, float, float, int)> pts;
        }
        private struct SplitTriState
        {
            public WidgetTri tri;
        }
        private struct Seat8Page
        {
            public MenuPage page;
        }
        /// <summary>
        /// Members take the values 0 to 8 in declared order, so reordering them changes any value
        /// cast to or from an int.
        /// </summary>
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
        /// <summary>
        /// Values run from 0 in declared order, so inserting a member shifts every later value.
        /// </summary>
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
