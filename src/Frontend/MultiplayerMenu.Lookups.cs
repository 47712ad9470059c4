/*
 * Helper objects that carry captured state for menu item searches and item cloning. Callers fill
 * their public fields, then pass their methods to FindItem, LINQ queries, RecompMenus.Clone or
 * MenuPopup.Ask. The objects cover several screens: the match results page, the address keypad,
 * the hunter picker, the name keyboard, the license card page and the license import prompt.
 * Several objects point to a parent lookup (a row lookup to its page lookup, a match object to its
 * keypad or card bind), so a predicate sees both its own values and the shared page, file and
 * strings.
 */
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
    /// Holds the results page, its column X and row Y positions, the value-text Y positions, the
    /// file used for widget tests and the medal widget names. MedalLookup and ResultsRowLookup read
    /// these fields through a reference.
    /// </summary>
    private sealed class ResultsLookup
    {
        public MenuPage p;

        public float[] columnX;

        public float[] rowY;

        public float[] valueY;

        public MenuFile file;

        public string[] medals;

        /// <summary>
        /// Looks for text at x 163 on row y first, and uses the caller's x only when TextAt returns
        /// a negative index. For example, if (163, y) has no text but (x, y) does, the second index
        /// is returned.
        /// </summary>
        internal int TopScreenTextAt(float y, float x)
        {
            int found = MultiplayerMenu.TextAt(p, 163f, y);
            if (found < 0)
            {
                return MultiplayerMenu.TextAt(p, x, y);
            }
            return found;
        }

        /// <summary>
        /// Each Is… test here asks HasWidget whether the item uses the widget with the given fixed
        /// name in file. None of them check calls or states.
        /// </summary>
        internal bool IsCrossbar(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "crossbar");
        }

        internal bool IsTopBar(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "topbar");
        }

        internal bool IsLightning(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "lightning");
        }

        internal bool IsTeamDivide(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "teamdivide");
        }

        internal bool IsBlackArrowRight(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "blackarrowright");
        }

        internal bool IsHighlightArrowLeft(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "highlight_arrowleft");
        }

        internal bool IsBlackArrowLeft(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "blackarrowleft");
        }

        internal bool IsHighlightArrowRight(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(file, it, "highlight_arrowright");
        }
    }

    /// <summary>
    /// row indexes both pageLookup.rowY and pageLookup.valueY, so it must be valid for both arrays.
    /// </summary>
    private sealed class ResultsRowLookup
    {
        public int row;

        public ResultsLookup pageLookup;

        /// <summary>
        /// Packs this row and the color into a RowNameMatch and returns what FindItem gives for its
        /// IsRowNameWithColor test.
        /// </summary>
        internal int FindRowName(uint c)
        {
            var closure = new MultiplayerMenu.RowNameMatch();
            closure.rowLookup = this;
            closure.c = c;
            return MultiplayerMenu.FindItem(this.pageLookup.p, closure.IsRowNameWithColor);
        }

        internal int FindRowValue(float x)
        {
            // A value cell is a text item whose X is strictly within 2 of x and whose Y is
            // strictly within 1.5 of valueY[row]. With x 100, an item at X 101.9 passes and one at
            // 102 does not.
            return MultiplayerMenu.FindItem(this.pageLookup.p, (MenuItem it) => {
                if (it.IsText && System.MathF.Abs(it.X - x) < 2f)
                {
                    return System.MathF.Abs(it.Y - this.pageLookup.valueY[this.row]) < 1.5f;
                }
                return false;
            });
        }
    }

    /// <summary>
    /// Holds the wanted start color c and the row lookup whose page, columnX and rowY the name test
    /// reads.
    /// </summary>
    private sealed class RowNameMatch
    {
        public uint c;

        public ResultsRowLookup rowLookup;

        public System.Func<MenuItemState, bool> focusColorTest;

        internal bool IsRowNameWithColor(MenuItem it)
        {
            // Only text items between x 20 and columnX[0] minus 40, and within 1.5 units of the
            // row's Y, are considered. Among those, a match also needs a Focused state whose start
            // color equals c exactly.
            if (it.IsText && it.X > 20f && it.X < this.rowLookup.pageLookup.columnX[0] - 40f && System.MathF.Abs(it.Y - this.rowLookup.pageLookup.rowY[this.rowLookup.row]) < 1.5f)
            {
                // The state predicate is built once and cached in focusColorTest. It reads c at call time, so
                // a later change to c is seen.
                return it.States.Any<MenuItemState>(this.focusColorTest ?? (this.focusColorTest = (MenuItemState st) => {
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

        /// <summary>
        /// Runs the same state test as the cached predicate in IsRowNameWithColor: the state must
        /// be Focused, and a null Text style fails.
        /// </summary>
        internal bool IsFocusedWithColor(MenuItemState st)
        {
            if (st.Code == MenuStateCode.Focused)
            {
                MenuTextStyle text = st.Text;
                return text != null && text.StartColor == this.c;
            }
            return false;
        }
    }

    /// <summary>
    /// m indexes resultsLookup.medals, and the name at that index is the widget looked for.
    /// </summary>
    private sealed class MedalLookup
    {
        public int m;

        public ResultsLookup resultsLookup;

        internal bool IsMedal(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.resultsLookup.file, it, this.resultsLookup.medals[this.m]);
        }
    }

    /// <summary>
    /// entering chooses how visibility is applied. r and local give the match mode and the local
    /// player for the tie and mode tests.
    /// </summary>
    private sealed class ResultsVisibility
    {
        public bool entering;

        public MenuEngine menu;

        public MatchResults r;

        public MatchResults.Player local;

        /// <summary>
        /// While entering, visibility goes through ShowAtEntry with false as the last argument.
        /// Otherwise it goes through Show.
        /// </summary>
        internal void SetResultsItemVisible(int item, bool visible)
        {
            if (this.entering)
            {
                MultiplayerMenu.ShowAtEntry(this.menu, item, visible, false);
                return;
            }
            MultiplayerMenu.Show(this.menu, item, visible);
        }

        /// <summary>
        /// Matches when the mode entry's Id equals ModeId of the results' mode.
        /// </summary>
        internal bool IsResultsMode(MultiplayerMenu.ModeInfo m)
        {
            return m.Id == MultiplayerMenu.ModeId(this.r.Mode);
        }

        /// <summary>
        /// Another seat with the same place counts as a tie. In team matches it counts only when
        /// the other player is on a different team, so a teammate with the same place does not. For
        /// example, local seat 0 place 1 team 0 against seat 2 place 1 team 0 gives false with
        /// Teams and true without. The local seat itself always gives false.
        /// </summary>
        internal bool IsTiedWithLocal(MatchResults.Player q)
        {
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

    /// <summary>
    /// Same entering switch as ResultsVisibility, used for lobby items.
    /// </summary>
    private sealed class LobbyVisibility
    {
        public bool entering;

        public MenuEngine menu;

        internal void SetLobbyItemVisible(int item, bool visible)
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
    /// rom is the source keypad page. The four rank arrays hold each digit's and each key's row and
    /// column rank, and KeyDigitPair compares them.
    /// </summary>
    private sealed class AddressKeypadLookup
    {
        public MenuStrings strings;

        public MenuPage rom;

        public MenuFile file;

        public int[] digitRow;

        public int[] keyRow;

        public int[] digitCol;

        public int[] keyCol;

        /// <summary>
        /// Expects the item's first state to exist and to have a non-null Text style. The label is
        /// that style's string looked up in strings.
        /// </summary>
        internal string KeypadLabel(MenuItem it)
        {
            return this.strings[it.States[0].Text.StringId];
        }

        /// <summary>
        /// Returns the indices of text items whose label passes match, ordered by Y with the
        /// largest first. OrderByDescending is stable, so items with equal Y keep their page order.
        /// </summary>
        internal int[] FindKeypadTexts(System.Func<string, bool> match)
        {
            var closure = new MultiplayerMenu.KeypadTextMatch();
            closure.keypadLookup = this;
            closure.match = match;
            return (from i in Enumerable.Range(0, this.rom.Items.Count)
                    where closure.IsMatchingKeypadText(i)
                    orderby this.KeypadTextY(i) descending
                    select i).ToArray<int>();
        }

        internal float KeypadTextY(int i)
        {
            return this.rom.Items[i].Y;
        }

        /// <summary>
        /// Gives an index only when exactly one text matches. Zero matches or two and more give -1.
        /// </summary>
        internal int FindSingleKeypadText(System.Func<string, bool> match)
        {
            int[] array = this.FindKeypadTexts(match);
            if (array == null || array.Length != 1)
            {
                return -1;
            }
            return array[0];
        }

        /// <summary>
        /// A number key needs the numkey widget and at least one entry from Calls. A widget with no
        /// calls does not count.
        /// </summary>
        internal bool IsNumKey(int i)
        {
            if (MultiplayerMenu.HasWidget(this.file, this.rom.Items[i], "numkey"))
            {
                return System.Linq.Enumerable.Any<int>(MultiplayerMenu.Calls(this.rom.Items[i]));
            }
            return false;
        }

        /// <summary>
        /// Needs the numback widget plus at least one call.
        /// </summary>
        internal bool IsNumBack(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "numback"))
            {
                return System.Linq.Enumerable.Any<int>(MultiplayerMenu.Calls(it));
            }
            return false;
        }

        /// <summary>
        /// The OK highlight needs small_highlight plus at least one call. IsOkLabel below checks
        /// only the ok widget.
        /// </summary>
        internal bool IsOkHighlight(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "small_highlight"))
            {
                return System.Linq.Enumerable.Any<int>(MultiplayerMenu.Calls(it));
            }
            return false;
        }

        internal bool IsOkLabel(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.file, it, "ok");
        }

        /// <summary>
        /// These position getters read the X or Y of the item at index i. Callers use them as sort
        /// or rank keys.
        /// </summary>
        internal float KeyBoxY(int i)
        {
            return this.rom.Items[i].Y;
        }

        internal float KeyBoxX(int i)
        {
            return this.rom.Items[i].X;
        }

        internal float DigitGlyphY(int i)
        {
            return this.rom.Items[i].Y;
        }

        internal float DigitGlyphX(int i)
        {
            return this.rom.Items[i].X;
        }

        /// <summary>
        /// True when the item uses any of wifi1 to wifi4 or wireless1 to wireless4.
        /// </summary>
        internal bool IsKeypadSignalIcon(int i)
        {
            return System.Linq.Enumerable.Any<int>(Enumerable.Range(1, 4), (int n) => {
                if (!MultiplayerMenu.HasWidget(this.file, this.rom.Items[i], "wifi" + n.ToString()))
                {
                    return MultiplayerMenu.HasWidget(this.file, this.rom.Items[i], "wireless" + n.ToString());
                }
                return true;
            });
        }

        internal MenuPage NewEmptyAddressPage(int index)
        {
            // The new page copies the header fields of rom and starts with no items. Its actions
            // are passed through RetargetToCreateJoin into a new array.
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
                Actions = Enumerable.ToArray<MenuAction>(Enumerable.Select<MenuAction, MenuAction>(this.rom.Actions, MultiplayerMenu.RetargetToCreateJoin)),
                Timers = this.rom.Timers
            };
        }

        /// <summary>
        /// Exact label match against "2". IsZeroGlyph does the same for "0".
        /// </summary>
        internal bool IsTwoGlyph(int i)
        {
            return this.KeypadLabel(this.rom.Items[i]) == "2";
        }

        internal bool IsZeroGlyph(int i)
        {
            return this.KeypadLabel(this.rom.Items[i]) == "0";
        }
    }

    /// <summary>
    /// Holds the label test and the keypad lookup whose rom and strings it reads.
    /// </summary>
    private sealed class KeypadTextMatch
    {
        public System.Func<string, bool> match;

        public AddressKeypadLookup keypadLookup;

        /// <summary>
        /// Non-text items fail before the label is read, so KeypadLabel only runs on text items.
        /// </summary>
        internal bool IsMatchingKeypadText(int i)
        {
            return this.keypadLookup.rom.Items[i].IsText && this.match(this.keypadLookup.KeypadLabel(this.keypadLookup.rom.Items[i]));
        }
    }

    /// <summary>
    /// k indexes keyRow and keyCol, while j indexes digitRow and digitCol.
    /// </summary>
    private sealed class KeyDigitPair
    {
        public int k;

        public AddressKeypadLookup keypadRanks;

        /// <summary>
        /// A digit belongs to key k only when both its row rank and its column rank equal the
        /// key's.
        /// </summary>
        internal bool SharesCellWithKey(int j)
        {
            if (this.keypadRanks.digitRow[j] == this.keypadRanks.keyRow[this.k])
            {
                return this.keypadRanks.digitCol[j] == this.keypadRanks.keyCol[this.k];
            }
            return false;
        }
    }

    /// <summary>
    /// Builds the "." key from the "2" key. The box is moved by dy, and the label copies twoText
    /// onto zeroText's row. ours maps new item indices to a value used as the select argument by
    /// AddressItemCopy.
    /// </summary>
    private sealed class DotKeyBuilder
    {
        public Dictionary<int, int> ours;

        public MenuItem two;

        public float dy;

        public MenuAction press;

        public MenuItem twoText;

        public MenuItem zeroText;

        public AddressKeypadLookup keypadSource;

        /// <summary>
        /// Clones two at index i, moved down by dy, with no links. Its single action is press
        /// copied with its calls replaced by (0, DotCall). The result goes through SoundsLike with
        /// the source item's index.
        /// </summary>
        internal MenuItem CloneDotKey(int i)
        {
            return SoundsLike(RecompMenus.Clone(this.two, i, 0f, this.dy, -1, null, System.Array.Empty<MenuLink>(), new MenuAction[1] { CopyAction(this.press, new (int, int)[1] { (0, MultiplayerMenu.DotCall) }, i, -1) }, 0f, 0f, 0), this.two.Index);
        }

        internal MenuItem CloneDotLabel(int i)
        {
            // The vertical offset zeroText.Y minus twoText.Y puts the label on the zero's row.
            // With twoText at Y 40 and zeroText at Y 100, the offset is 60. strings.Add is called
            // on every clone.
            return RecompMenus.Clone(this.twoText, i, 0f, this.zeroText.Y - this.twoText.Y, this.keypadSource.strings.Add("."), null, null, null, 0f, 0f, 0);
        }
    }

    /// <summary>
    /// it is the source item. dotBuilder supplies the ours map that gives each copy its select
    /// value.
    /// </summary>
    private sealed class AddressItemCopy
    {
        public MenuItem it;

        public DotKeyBuilder dotBuilder;

        internal MenuItem CopyAddressItem(int i)
        {
            // An index missing from ours gets -1. With ours {5: 12}, index 5 gets 12 and index 6
            // gets -1.
            int select = (dotBuilder.ours.TryGetValue(i, out var value) ? value : (-1));
            System.Collections.Generic.IReadOnlyList<MenuLink> links = Enumerable.ToList(it.Links);
            // Links are copied into a new list and actions are passed through RetargetToCreateJoin, so the clone
            // does not hold the source's collections.
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = Enumerable.ToList(Enumerable.Select<MenuAction, MenuAction>(it.Actions, MultiplayerMenu.RetargetToCreateJoin));
            return RecompMenus.Clone(it, i, 0f, 0f, select, null, links, actions, 0f, 0f, 0);
        }
    }

    /// <summary>
    /// Keeps the picker page, its file and strings, and the source items for each slot piece:
    /// portrait, icon, off icon, name, alt text and highlight. focusTextLinkTest and textYKey are
    /// slots for cached delegates.
    /// </summary>
    private sealed class HunterPickerLookup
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

        public System.Func<MenuLink, bool> focusTextLinkTest;

        public System.Func<int, float> textYKey;

        internal bool IsFocusTextLink(MenuLink l)
        {
            // The link must fire on any state turning Focused. Its target is range-checked before
            // it is used as an index, and the target must be a text item.
            if (l.Event == MenuStateCode.Transition(MenuState.Any, MenuState.Focused) && l.Target >= 0 && l.Target < this.page.Items.Count)
            {
                return this.page.Items[l.Target].IsText;
            }
            return false;
        }

        internal float PickerItemY(int i)
        {
            return this.page.Items[i].Y;
        }
    }

    /// <summary>
    /// name is the hunter's base widget name. The icon, off icon and portrait use name, name +
    /// "off" and "big_" + name.
    /// </summary>
    private sealed class HunterSlotLookup
    {
        public string name;

        public int slot;

        public HunterPickerLookup hunterPicker;

        internal bool IsPickerIcon(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.hunterPicker.file, it, this.name);
        }

        internal bool IsPickerOff(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.hunterPicker.file, it, this.name + "off");
        }

        /// <summary>
        /// A highlight must carry both calls 132 + slot and 139 + slot. For slot 2 these are 134
        /// and 141.
        /// </summary>
        internal bool IsPickerHighlight(MenuItem it)
        {
            if (Enumerable.Contains<int>(MultiplayerMenu.Calls(it), 132 + this.slot))
            {
                return Enumerable.Contains<int>(MultiplayerMenu.Calls(it), 139 + this.slot);
            }
            return false;
        }

        internal bool IsPickerPortrait(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.hunterPicker.file, it, "big_" + this.name);
        }
    }

    /// <summary>
    /// Holds one horizontal offset that SlotItemShift reads through a reference.
    /// </summary>
    private sealed class SlotShift
    {
        public float dx;
    }

    private sealed class SlotItemShift
    {
        public MenuItem it;

        public SlotShift slotOffset;

        /// <summary>
        /// Moves the clone right by dx and passes the source's own Links and Actions, not new lists
        /// as CopyAddressItem does.
        /// </summary>
        internal MenuItem CloneShifted(int n)
        {
            return RecompMenus.Clone(this.it, n, this.slotOffset.dx, 0f, -1, null, this.it.Links, this.it.Actions, 0f, 0f, 0);
        }
    }

    /// <summary>
    /// Holds the name and alt strings for one slot and the picker whose srcName, srcAlt and strings
    /// the clones use.
    /// </summary>
    private sealed class SlotTextCopy
    {
        public string nameText;

        public string altText;

        public HunterPickerLookup pickerSources;

        /// <summary>
        /// Adds nameText to strings and clones srcName in place at index n with that string.
        /// CloneAltText does the same with srcAlt and altText.
        /// </summary>
        internal MenuItem CloneNameText(int n)
        {
            return RecompMenus.Clone(this.pickerSources.srcName, n, 0f, 0f, this.pickerSources.strings.Add(this.nameText), null, null, null, 0f, 0f, 0);
        }

        internal MenuItem CloneAltText(int n)
        {
            return RecompMenus.Clone(this.pickerSources.srcAlt, n, 0f, 0f, this.pickerSources.strings.Add(this.altText), null, null, null, 0f, 0f, 0);
        }
    }

    /// <summary>
    /// s is the slot that Recall rewrites calls for, and dx moves the icon, off icon and highlight.
    /// map sends source item indices to new ones for RemapLink, and links is the list that
    /// CloneHighlight attaches.
    /// </summary>
    private sealed class SlotPieceCopy
    {
        public int s;

        public float dx;

        public Dictionary<int, int> map;

        public System.Collections.Generic.List<MenuLink> links;

        public SlotTextCopy slotTexts;

        internal MenuItem ClonePortrait(int n)
        {
            // The portrait is not shifted and gets no links. Each action of srcBig is copied for
            // item n with its calls passed through Recall for slot s.
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = Enumerable.ToList(Enumerable.Select<MenuAction, MenuAction>(this.slotTexts.pickerSources.srcBig.Actions, (MenuAction a) => MultiplayerMenu.CopyAction(a, MultiplayerMenu.Recall(a.Calls, this.s), n, -1)));
            return SoundsLike(RecompMenus.Clone(this.slotTexts.pickerSources.srcBig, n, 0f, 0f, -1, null, System.Array.Empty<MenuLink>(), actions, 0f, 0f, 0), this.slotTexts.pickerSources.srcBig.Index);
        }

        internal MenuItem CloneIcon(int n)
        {
            // Icon and off icon are moved by dx and get null links and actions, then go through
            // SoundsLike with the source index.
            return SoundsLike(RecompMenus.Clone(this.slotTexts.pickerSources.srcIcon, n, this.dx, 0f, -1, null, null, null, 0f, 0f, 0), this.slotTexts.pickerSources.srcIcon.Index);
        }

        internal MenuItem CloneOff(int n)
        {
            return SoundsLike(RecompMenus.Clone(this.slotTexts.pickerSources.srcOff, n, this.dx, 0f, -1, null, null, null, 0f, 0f, 0), this.slotTexts.pickerSources.srcOff.Index);
        }

        /// <summary>
        /// Links whose target is not a key in map are returned as they are. With map {3: 17}, a
        /// link to 3 comes back pointing at 17.
        /// </summary>
        internal MenuLink RemapLink(MenuLink l)
        {
            if (!this.map.TryGetValue(l.Target, out var value))
            {
                return l;
            }
            MenuLink result = l;
            result.Target = value;
            return result;
        }

        internal MenuItem CloneHighlight(int n)
        {
            // Action calls are rewritten with Recall for slot s. The clone is moved by dx and uses
            // the shared links list.
            System.Collections.Generic.IReadOnlyList<MenuAction> actions = Enumerable.ToList(Enumerable.Select<MenuAction, MenuAction>(this.slotTexts.pickerSources.srcHi.Actions, (MenuAction a) => MultiplayerMenu.CopyAction(a, MultiplayerMenu.Recall(a.Calls, this.s), n, -1)));
            return SoundsLike(RecompMenus.Clone(this.slotTexts.pickerSources.srcHi, n, this.dx, 0f, -1, null, this.links, actions, 0f, 0f, 0), this.slotTexts.pickerSources.srcHi.Index);
        }
    }

    /// <summary>
    /// Holds the name keyboard page, its file and the strings its text labels are read from.
    /// </summary>
    private sealed class NameKeyboardLookup
    {
        public MenuStrings strings;

        public MenuPage page;

        public MenuFile file;

        internal string NameLabel(MenuItem it)
        {
            return this.strings[it.States[0].Text.StringId];
        }

        internal int FindNameWidget(string name)
        {
            return MultiplayerMenu.FindItem(this.page, (MenuItem it) => MultiplayerMenu.HasWidget(this.file, it, name));
        }

        /// <summary>
        /// Exact, case-sensitive match against the name field's label.
        /// </summary>
        internal bool IsNameText(MenuItem it)
        {
            if (it.IsText)
            {
                return this.NameLabel(it) == "newname here";
            }
            return false;
        }

        /// <summary>
        /// Ordinal prefix test, so case and culture are not ignored.
        /// </summary>
        internal bool IsNamePrompt(MenuItem it)
        {
            if (it.IsText)
            {
                return this.NameLabel(it).StartsWith("enter the new name", StringComparison.Ordinal);
            }
            return false;
        }

        internal bool IsHiddenForRename(int i)
        {
            // Text items return from the label branch alone and never reach the widget or call
            // tests below.
            MenuItem it = this.page.Items[i];
            if (it.IsText)
            {
                string text = this.NameLabel(it);
                return text == "chat here" || text == "tempname here" || text.StartsWith("enter a message", StringComparison.Ordinal) || text.StartsWith("enter a temporary name", StringComparison.Ordinal);
            }
            // Non-text items are hidden when they use keytoggle, carry call 295 or 296, or are one
            // of the wifi or wireless 1 to 4 icons.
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
    /// Keeps the card page rom, its file and strings, and the owner menu whose _nameBlack,
    /// _nameGold and _edit fields some tests read. The other fields hold the widget names, item
    /// indices, offsets and source items used to hide stock items and to build the import entry.
    /// </summary>
    private sealed class CardPageBind
    {
        public MenuStrings strings;

        public MenuPage rom;

        public MenuFile file;

        public MultiplayerMenu cardOwner;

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

        public System.Func<MenuAction, bool> bareKeyboardPress;

        internal string CardItemText(MenuItem it)
        {
            return this.strings[it.States[0].Text.StringId];
        }

        internal int FindCardWidget(string name)
        {
            return MultiplayerMenu.FindItem(this.rom, (MenuItem it) => MultiplayerMenu.HasWidget(this.file, it, name));
        }

        internal int[] FindCardItems(System.Func<MenuItem, bool> match)
        {
            return (from i in Enumerable.Range(0, this.rom.Items.Count)
                    where match(this.rom.Items[i])
                    select i).ToArray<int>();
        }

        /// <summary>
        /// Packs the text into a CardTextMatch and returns FindItem's result for an exact text
        /// match.
        /// </summary>
        internal int FindCardText(string text)
        {
            var closure = new MultiplayerMenu.CardTextMatch();
            closure.textBind = this;
            closure.text = text;
            return MultiplayerMenu.FindItem(this.rom, closure.IsCardTextMatch);
        }

        internal int[] FindCardTexts(System.Func<string, bool> match)
        {
            var closure = new MultiplayerMenu.CardTextFilter();
            closure.filterBind = this;
            closure.match = match;
            return this.FindCardItems(closure.CardTextMatches);
        }

        /// <summary>
        /// Looks up the widget "tab" + n. FindCardGcTitle looks for the exact text "gc title " + n.
        /// </summary>
        internal int FindCardTab(int n)
        {
            return this.FindCardWidget("tab" + n.ToString());
        }

        internal int FindCardGcTitle(int n)
        {
            return this.FindCardText("gc title " + n.ToString());
        }

        /// <summary>
        /// Masks the first state's start color to its low 24 bits, so the top byte is dropped. For
        /// example, 0xFF000000 gives 0 and so counts as black below.
        /// </summary>
        internal int CardStartRgb(int i)
        {
            return (int)this.rom.Items[i].States[0].Text.StartColor & 16777215;
        }

        internal bool IsBlackName(int i)
        {
            return this.CardStartRgb(i) == 0;
        }

        /// <summary>
        /// Compares the masked color with a fixed value.
        /// </summary>
        internal bool IsGoldName(int i)
        {
            return this.CardStartRgb(i) == 2038793;
        }

        /// <summary>
        /// Relies on the owner's _nameBlack and _nameGold being set first. Every other index counts
        /// as other.
        /// </summary>
        internal bool IsOtherName(int i)
        {
            if (i != this.cardOwner._nameBlack)
            {
                return i != this.cardOwner._nameGold;
            }
            return false;
        }

        /// <summary>
        /// Needs frame200gold and must not also match frame200.
        /// </summary>
        internal bool IsGoldFrame(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "frame200gold"))
            {
                return !MultiplayerMenu.HasWidget(this.file, it, "frame200");
            }
            return false;
        }

        internal bool IsEditHighlight(MenuItem it)
        {
            if (MultiplayerMenu.HasWidget(this.file, it, "small_highlight"))
            {
                // The predicate for a keyboardMask action with no calls is built once and kept in
                // bareKeyboardPress.
                return it.Actions.Any<MenuAction>(this.bareKeyboardPress ?? (this.bareKeyboardPress = (MenuAction a) => a.Item == this.keyboardMask && a.Calls.Count == 0));
            }
            return false;
        }

        /// <summary>
        /// Same test as the cached bareKeyboardPress predicate. IsEditPress below is identical.
        /// </summary>
        internal bool IsBareKeyboardPress(MenuAction a)
        {
            if (a.Item == this.keyboardMask)
            {
                return a.Calls.Count == 0;
            }
            return false;
        }

        internal bool IsHiddenOnCard(MenuItem it)
        {
            // Items whose index is in conditional are never hidden. The method returns false for
            // them at once.
            bool keep = !this.conditional.Contains(it.Index);
            if (keep)
            {
                // An item is hidden when it uses any roster widget or a wifi or wireless 1 to 4
                // icon. It is also hidden when it uses small_highlight and is not the edit
                // highlight.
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
                        string text = this.CardItemText(it);
                        // Exact, case-sensitive list of stock labels that are hidden.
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
                    // Last check: text starting with BORING, LAME or "if you still see this
                    // screen" is hidden. Any other item stays visible.
                    if (it.IsText)
                    {
                        string text = this.CardItemText(it);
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

        internal MenuPage EmptyCardPage(int index)
        {
            // This builds the same empty copy of rom as NewEmptyAddressPage, except that actions go through RetargetWifiToType
            // instead of RetargetToCreateJoin.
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
                Actions = Enumerable.ToArray<MenuAction>(Enumerable.Select<MenuAction, MenuAction>(this.rom.Actions, MultiplayerMenu.RetargetWifiToType)),
                Timers = this.rom.Timers
            };
        }

        /// <summary>
        /// Moves the edit icon by ImportDx with no links and no actions, so the copy does nothing
        /// by itself.
        /// </summary>
        internal MenuItem CloneImportIcon(int i)
        {
            return RecompMenus.Clone(this.editIcon, i, ImportDx, 0f, -1, null, System.Array.Empty<MenuLink>(), System.Array.Empty<MenuAction>(), 0f, 0f, 0);
        }

        internal MenuItem CloneImportLabel(int i)
        {
            // The label goes ImportDx right, plus labelDx, and shows importString.
            float dx = ImportDx + this.labelDx;
            return RecompMenus.Clone(this.editLabel, i, dx, 0f, this.importString, null, System.Array.Empty<MenuLink>(), System.Array.Empty<MenuAction>(), 0f, 0f, 32);
        }

        internal MenuLink RetargetImportLink(MenuLink l)
        {
            // Links to the owner's first edit item move to importIcon, and links to the second
            // move to importLabel. All other targets stay as they are.
            MenuLink result = l;
            result.Target = ((l.Target == this.cardOwner._edit[0]) ? this.importIcon : ((l.Target == this.cardOwner._edit[1]) ? this.importLabel : l.Target));
            return result;
        }

        internal bool IsEditPress(MenuAction a)
        {
            if (a.Item == this.keyboardMask)
            {
                return a.Calls.Count == 0;
            }
            return false;
        }

        internal MenuItem CloneImportHighlight(int i)
        {
            // The single action copies press's kind, flags, rectangle and other fields. It
            // replaces the calls with (0, CardImportCall), points at item i cast to ushort, and
            // has no target page.
            MenuAction[] actions = new MenuAction[1];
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
                TargetPage = MenuAction.NoPage,
                Field17 = this.press.Field17
            };
            // The highlight is moved by ImportDx and uses importLinks.
            return RecompMenus.Clone(this.editLight, i, ImportDx, 0f, -1, null, this.importLinks, actions, 0f, 0f, 0);
        }
    }

    /// <summary>
    /// Holds the exact text to find and the bind whose strings supply each item's label.
    /// </summary>
    private sealed class CardTextMatch
    {
        public string text;

        public CardPageBind textBind;

        internal bool IsCardTextMatch(MenuItem it)
        {
            if (it.IsText)
            {
                return this.textBind.CardItemText(it) == this.text;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds the label test and the bind used to read labels. Non-text items are rejected before
    /// reading.
    /// </summary>
    private sealed class CardTextFilter
    {
        public System.Func<string, bool> match;

        public CardPageBind filterBind;

        internal bool CardTextMatches(MenuItem it)
        {
            if (it.IsText)
            {
                return this.match(this.filterBind.CardItemText(it));
            }
            return false;
        }
    }

    /// <summary>
    /// it is the stock item whose actions are rewritten, and stockBind supplies editHighlight and
    /// keyboardMask.
    /// </summary>
    private sealed class CardStockItem
    {
        public MenuItem it;

        public CardPageBind stockBind;

        internal MenuAction RewriteStockAction(MenuAction a)
        {
            // Only the edit highlight's keyboardMask action with no calls becomes EditNow. Every
            // other action goes through RetargetWifiToType, including keyboard actions that already have calls.
            if (this.it.Index == this.stockBind.editHighlight && a.Item == this.stockBind.keyboardMask && a.Calls.Count == 0)
            {
                return MultiplayerMenu.EditNow(a);
            }
            return MultiplayerMenu.RetargetWifiToType(a);
        }
    }

    /// <summary>
    /// dx and dy move the stock item. actions is one list handed to every clone built by this
    /// object.
    /// </summary>
    private sealed class CardStockClone
    {
        public float dx;

        public float dy;

        public System.Collections.Generic.List<MenuAction> actions;

        public CardStockItem stockItem;

        internal MenuItem CloneStockItem(int i)
        {
            // Indices missing from ours get -1 as select.
            int select = (this.stockItem.stockBind.ours.TryGetValue(i, out var value) ? value : (-1));
            System.Collections.Generic.IReadOnlyList<MenuLink> links = Enumerable.ToList<MenuLink>(this.stockItem.it.Links);
            // Only the rank box gets the last two offsets, the negated RankBoxNarrower and
            // RankBoxLower. Every other item gets 0 and 0.
            return RecompMenus.Clone(this.stockItem.it, i, this.dx, this.dy, select, null, links, this.actions, (this.stockItem.it.Index == this.stockItem.stockBind.rankBox) ? (-MultiplayerMenu.RankBoxNarrower) : 0f, (this.stockItem.it.Index == this.stockItem.stockBind.rankBox) ? (-MultiplayerMenu.RankBoxLower) : 0f, 0);
        }
    }

    private sealed class HunterLockFile
    {
        public MenuFile file;
    }

    /// <summary>
    /// k is the hunter slot. HunterLockPiece reaches the file through hunterFile.
    /// </summary>
    private sealed class HunterLockSlot
    {
        public int k;

        public HunterLockFile hunterFile;

        internal bool IsHunterHighlight(MenuItem it)
        {
            // Unlike IsPickerHighlight, only call 139 + k is needed.
            return Enumerable.Contains<int>(MultiplayerMenu.Calls(it), 139 + this.k);
        }
    }

    private sealed class HunterLockPiece
    {
        public string name;

        public HunterLockSlot hunterSlot;

        /// <summary>
        /// Tests the name widget. IsHunterOff tests name + "off".
        /// </summary>
        internal bool IsHunterIcon(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.hunterSlot.hunterFile.file, it, this.name);
        }

        internal bool IsHunterOff(MenuItem it)
        {
            return MultiplayerMenu.HasWidget(this.hunterSlot.hunterFile.file, it, this.name + "off");
        }
    }

    /// <summary>
    /// Drives the import question chain. Each answer calls the next step through popup, and name is
    /// the nickname read from the save.
    /// </summary>
    private sealed class LicenseImportPrompt
    {
        public MenuPopup popup;

        public MultiplayerMenu importOwner;

        public MenuEngine menu;

        public CartUnlocks unlocks;

        public ImportPicked picked;

        public string name;

        /// <summary>
        /// Each call makes a new choice object, and merge starts as true. The body's Draw, Touch
        /// and Step members go to that object, so its state lasts only for this one question.
        /// </summary>
        internal void AskImportMode(bool withName)
        {
            var closure = new MultiplayerMenu.LicenseImportChoice();
            closure.licenseImport = this;
            closure.withName = withName;
            closure.merge = true;
            // The popup body is 96 wide and 59 high, and AnswerImportChoice receives the answer.
            this.popup.Ask("how should it\nbe imported?", new MenuPopup.Body
            {
                Width = 96,
                Height = 59,
                Draw = closure.DrawImportChoice,
                Touch = closure.TapImportChoice,
                Step = closure.ToggleMerge
            }, closure.AnswerImportChoice);
        }

        /// <summary>
        /// The default nickname skips the name question and goes straight to the mode question with
        /// false. Otherwise the yes/no answer is passed to AskImportMode as withName.
        /// </summary>
        internal void AskImportName()
        {
            if (this.name == MultiplayerMenu.DefaultNickname)
            {
                this.AskImportMode(false);
            }
            else if (StreamerPrivacy.HideName)
            {
                // With the streamer privacy option on, the question leaves the name out. Otherwise
                // it shows the name in lower case.
                this.popup.Ask("import the name\nfrom the save too?", AskImportMode);
            }
            else
            {
                this.popup.Ask("import the name\n" + this.name.ToLowerInvariant() + "\nfrom the save too?", AskImportMode);
            }
        }

        internal void OnLicenseNotice(bool yes)
        {
            // Yes goes on to the name question. No only writes a log line, and the
            // null-conditional call skips it when Log is null.
            if (yes)
            {
                this.AskImportName();
            }
            else
            {
                this.importOwner.Log?.Invoke("multiplayer: license import: left as it was (one-license notice NO)");
            }
        }
    }

    private sealed partial class LicenseImportChoice
    {
        /// <summary>
        /// merge holds the current import choice, and withName is the answer to the name question.
        /// licenseImport links back to the prompt.
        /// </summary>
        public bool merge;

        public bool withName;

        public LicenseImportPrompt licenseImport;
    }
}
