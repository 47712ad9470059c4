/*
 * Rewrites the triangles the multiplayer menu emits each frame, and routes its button calls to
 * handlers that change the shared `_setup` state. `ReplacePreview` works only on the triangles
 * from `start` onward. In a fixed order it draws the picker, swaps textures, drops the keyboard
 * overlay items and splits the results page's bar at y = 0. Otherwise it replaces the small arena
 * preview with the widget's full-size picture. `OnCall` picks a handler by the current page index.
 * Most handlers finish by refilling strings or rerunning `Lobby`, so the visible items match
 * `_setup`. `Lobby` binds seat items through `BindLobby` on entry and then toggles each item with
 * `Show`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRecomp.Config;

namespace MphRecomp.Frontend
{
    public sealed partial class MultiplayerMenu
    {
        /// <summary>
        /// The passes run in a fixed order. The results-page split returns before the preview pass,
        /// so on that page the mini preview is never replaced.
        /// </summary>
        public void ReplacePreview(MenuEngine menu, List<WidgetTri> tris, int start)
        {
            if (Bound) DrawPicker(menu, tris, start);
            if (Bound && menu.Page?.Index == TypePage) UseLicenseDoorPicture(menu, tris, start);
            if (_card && menu.Page?.Index == LicensePage && _import.Length > 0)
            {
                // `GetOrAdd` fetches the texture by its key or creates it. The texture then goes
                // onto every emitted triangle of the first import item, not only the first one
                // found.
                int texture = menu.Widgets.Textures.GetOrAdd("save data button", SaveDataPicture.Draw).Id;
                for (int i = start; i < tris.Count; i++)
                {
                    if (tris[i].Item == _import[0])
                    {
                        WidgetTri retex = tris[i];
                        retex.TextureId = texture;
                        tris[i] = retex;
                    }
                }
            }
            if (_card && menu.Page?.Index == LicensePage) AddChoicePicture(menu, tris, start, _license);
            if (menu.Page != null && KeyboardOverCard(menu.Page.Index))
            {
                // The loop walks backwards so that `RemoveAt` never shifts an index still to be
                // visited.
                for (int i = tris.Count - 1; i >= start; i--)
                {
                    if (tris[i].Item == _keyMask || tris[i].Item == _keyDrop) tris.RemoveAt(i);
                }
            }

            // The results screen's letterbox bars: split at the screen's edge, the
            // upper half drawn as the top bar.
            if (Bound && menu.Page?.Index == ResultsPage && _crossbar >= 0 && _topbar >= 0)
            {
                // `_splitTris` is a reused buffer. It is cleared before each triangle is split, so
                // halves from one bar triangle never leak into the next.
                var output = _splitTris;
                // The loop walks backwards because the lower halves keep `_crossbar` as their
                // item. After `InsertRange` at i they sit at indices already passed, so they are
                // never split again.
                for (int i = tris.Count - 1; i >= start; i--)
                {
                    if (tris[i].Item != _crossbar) continue;
                    output.Clear();
                    SplitAtScreenEdge(tris[i], output);
                    for (int k = 0; k < output.Count; k++)
                    {
                        WidgetTri half = output[k];
                        // A half goes to the top bar by its centroid. For example, vertex y values
                        // 10, 10 and -5 average to 5, which is above 0, so `Item` becomes
                        // `_topbar`. Triangles that did not cross the edge come back whole and are
                        // sorted the same way.
                        if ((half.A.Y + half.B.Y + half.C.Y) / 3f > 0) half.Item = _topbar;
                        output[k] = half;
                    }
                    tris.RemoveAt(i);
                    tris.InsertRange(i, output);
                }
                return;
            }

            // The preview needs the item and widget indices to be set and the current page to
            // belong to this menu. `_previewWidget` is set to -1 after a failed evaluation, which
            // stops this pass on later frames.
            if (!Bound || _previewItem < 0 || _previewWidget < 0 || menu.Page == null || !Owns(menu.Page.Index)) return;
            int at = -1;
            float atZ = 0;
            // Every triangle of the mini preview is removed. Because the loop runs backwards, `at`
            // and `atZ` end up holding the lowest index and that triangle's Z, so the picture is
            // inserted where the mini started in draw order.
            for (int i = tris.Count - 1; i >= start; i--)
            {
                if (tris[i].Item != _previewItem) continue;
                atZ = tris[i].Z;
                at = i;
                tris.RemoveAt(i);
            }
            // If the preview item emitted no triangles this frame, nothing is inserted.
            if (at < 0) return;
            // the HD version of the preview: the widget's full-size picture
            var picture = _pictureTris;
            picture.Clear();
            // On failure the mini's triangles have already been removed. The error is logged, and
            // `_previewWidget` is set to -1 so the early return above skips this pass from then
            // on.
            try { menu.Widgets.Evaluate(_previewWidget, 0, true, 1, picture); }
            catch (Exception ex) { Log?.Invoke("multiplayer: no arena picture: " + ex.Message); _previewWidget = -1; return; }
            if (_previewPicture != null && picture.Count > 0) UsePicture(menu, picture);
            // The picture is moved by the slot's position. For example, with the slot at (40, 20),
            // a vertex at (0, 0) lands at (40, 20). Each triangle also takes the preview item and
            // the mini's Z, so it is treated like the mini it replaces.
            MenuItem slot = menu.Page.Items[_previewItem];    // sits where the mini was
            for (int k = 0; k < picture.Count; k++)
            {
                WidgetTri p = picture[k];
                p.A.X += slot.X; p.B.X += slot.X; p.C.X += slot.X;
                p.A.Y += slot.Y; p.B.Y += slot.Y; p.C.Y += slot.Y;
                p.Item = _previewItem; p.Z = atZ;
                picture[k] = p;
            }
            tris.InsertRange(at, picture);
        }

        // Splits a triangle at the screen's y = 0 edge, so each half can be drawn
        // on its own.
        private static void SplitAtScreenEdge(WidgetTri tri, List<WidgetTri> output)
        {
            // Linearly interpolates every vertex attribute to the point where Y reaches 0. For
            // example, p.Y = 6 and q.Y = -2 give t = 6 / 8 = 0.75, so X, U, V and the colour move
            // three quarters of the way toward q. It is only called with p and q on opposite
            // sides, so p.Y - q.Y is never zero.
            UiVertex Cut(UiVertex p, UiVertex q)
            {
                float t = p.Y / (p.Y - q.Y);
                return new UiVertex(
                    p.X + ((q.X - p.X) * t), 0, p.U + ((q.U - p.U) * t), p.V + ((q.V - p.V) * t),
                    p.R + ((q.R - p.R) * t), p.G + ((q.G - p.G) * t), p.B + ((q.B - p.B) * t),
                    p.A + ((q.A - p.A) * t));
            }

            UiVertex a = tri.A, b = tri.B, c = tri.C;
            // Vertices lying exactly on y = 0 count as neither above nor below.
            int above = (a.Y > 0 ? 1 : 0) + (b.Y > 0 ? 1 : 0) + (c.Y > 0 ? 1 : 0);
            int below = (a.Y < 0 ? 1 : 0) + (b.Y < 0 ? 1 : 0) + (c.Y < 0 ? 1 : 0);
            // A triangle that is wholly on one side, or only touches the edge, is passed through
            // unchanged.
            if (above == 0 || below == 0)
            {
                output.Add(tri);
                return;
            }
            // one vertex on its own side of the edge, two against one
            bool lone = above == 1;
            int loneIndex = 0;
            while (lone ? Vertex(loneIndex).Y <= 0 : Vertex(loneIndex).Y >= 0)
            {
                loneIndex++;
            }
            // `near` and `far` follow the lone vertex in the original order, so the three output
            // triangles keep the input's winding. One triangle holds the apex, and the quad
            // `aNear`, `near`, `far`, `aFar` is split into two.
            UiVertex apex = Vertex(loneIndex), near = Vertex((loneIndex + 1) % 3), far = Vertex((loneIndex + 2) % 3);
            UiVertex aNear = Cut(apex, near), aFar = Cut(apex, far);
            WidgetTri Tri(UiVertex p, UiVertex q, UiVertex r)
            {
                // Each piece starts as a copy of the input triangle, so its item, Z and texture
                // carry over and only the corners change.
                WidgetTri part = tri;
                part.A = p;
                part.B = q;
                part.C = r;
                return part;
            }
            output.Add(Tri(apex, aNear, aFar));
            output.Add(Tri(aNear, near, far));
            output.Add(Tri(aNear, far, aFar));

            UiVertex Vertex(int k) => new[] { a, b, c }[k];
        }

        /// <summary>
        /// Returns true when the press is consumed and false to leave it to the menu engine. The
        /// page switch runs first; pages that break out of it fall through to the shared checks
        /// below, whose order decides which handler wins.
        /// </summary>
        public bool OnCall(MenuEngine menu, MenuAction action, int b, int item)
        {
            if (!Bound || menu.Page == null || !Owns(menu.Page.Index))
            {
                return false;
            }
            int page = menu.Page.Index;
            switch (page)
            {
                case TypePage:
                    return OnTypeCall(menu, b);
                case ResultsPage:
                    return OnResultsCall(menu, b);
                case AddressPage:
                    return OnAddressCall(menu, b);
                case NamePage:
                    return OnNameCall(menu, b);
                case LicensePage:
                    return OnCardCall(menu, action, b);
                case CreateJoinPage:
                    // Call 94 resets the session setup. It ends the LAN session, clears the mode
                    // and rules flags, drops any mod mode and replaces every seat after the first,
                    // then marks seat 0 ready.
                    if (b == 94)
                    {
                        EndLan();
                        _setup.ModeChosen = false;
                        _setup.RulesSeen = false;
                        if (_setup.ModMode != null)
                        {
                            _setup.ModMode = null;
                            _defaultsSet = false;
                        }
                        for (int seat = 1; seat < _setup.Seats.Length; seat++)
                        {
                            _setup.Seats[seat] = new Seat();
                        }
                        _setup.Seats[0].Ready = true;
                        return true;
                    }
                    // Calls 95 to 98 select rows 0 to 3; for example, 97 picks row 2. Pressing
                    // `_addressRow` does nothing, and a row past `_rows` leaves `_joinTarget`
                    // null, so no beacon is loaded.
                    if (b >= 95 && b <= 98)
                    {
                        int row = b - 95;
                        if (row == _addressRow)
                        {
                            return true;
                        }
                        _joinFromKeypad = false;
                        _joinTarget = row < _rows.Length ? _rows[row] : null;
                        if (_joinTarget != null)
                        {
                            LoadBeacon(_joinTarget);
                        }
                        return true;
                    }
                    if (b == 76 || b == 78)
                    {
                        return true;
                    }
                    if (b == 17)
                    {
                        menu.GoTo(TypePage);
                        return true;
                    }
                    // Any other call on the create/join page falls through to the shared checks
                    // below.
                    break;
            }
            if (b == 17)
            {
                // With call 17, an open advanced popup on pages 28 to 34 is closed before anything
                // else. `AdvancedOpen` also caches `_advancedBox`, which `CloseAdvanced` falls
                // back on, so it must run first.
                if (page >= 28 && page <= 34 && AdvancedOpen(menu))
                {
                    CloseAdvanced(menu);
                    return true;
                }
                if (page >= ModePage && page <= JoinLobbyPage)
                {
                    AskEndSession(menu);
                    return true;
                }
                return false;
            }
            // On the join pages, calls 0 to 2 are swallowed, and on the hunter page when
            // `s_onlineHunterOnly` is set, so the tab logic below never runs there.
            if ((page == JoinHunterPage || page == 37 || page == JoinLobbyPage) && b >= 0 && b <= 2)
            {
                return true;
            }
            if (page == HunterPage && s_onlineHunterOnly && b >= 0 && b <= 2)
            {
                return true;
            }
            // The three tabs only navigate when the action targets no page. Any other press
            // is taken and ignored. Tab 0 goes to the mode page, 1 to the current mode's page and
            // 2 to the hunter page.
            if (page >= ModePage && page <= LobbyPage && b >= 0 && b <= 2)
            {
                if (action.TargetPage != MenuAction.NoPage)
                {
                    return true;
                }
                // For example, b = 1 goes to the current mode's page, and no navigation happens
                // when the target is the page already shown.
                int target = b == 0 ? ModePage : b == 1 ? CurrentMode.Page : HunterPage;
                if (target != page)
                {
                    menu.GoTo(target);
                }
                return true;
            }
            // Calls 100 and 13 are swallowed on every page that reaches this point.
            if (b == 100 || b == 13)
            {
                return true;
            }
            if (page == ModePage)
            {
                // Short-circuit order matters: the side view, then mod modes, then the built-in
                // modes each get the call in turn.
                return OnSideViewCall(menu, b) || OnModModeCall(menu, b) || OnModeCall(b);
            }
            if (page >= 28 && page <= 34)
            {
                return OnRulesCall(menu, b);
            }
            // The picker gets the first chance on both hunter pages. Only calls it leaves
            // unhandled reach the page's own handler.
            if ((page == HunterPage || page == JoinHunterPage) && OnPickerCall(menu, b))
            {
                return true;
            }
            if (page == HunterPage)
            {
                return OnHunterCall(menu, b);
            }
            if (page == LobbyPage)
            {
                return OnLobbyCall(menu, b);
            }
            if (page == JoinHunterPage)
            {
                return OnJoinHunterCall(menu, b);
            }
            if (page == JoinLobbyPage)
            {
                return true;
            }
            return false;
        }

        private bool OnTypeCall(MenuEngine menu, int b)
        {
            // Handles the type page's calls 89 to 93. Any other call returns false so the engine
            // handles it.
            switch (b)
            {
                case 89:
                    NicknameNotice();
                    return true;
                case 91:
                    menu.GoTo(CreateJoinPage);
                    return true;
                case 90:
                    // _nameReturn = TypePage sets where the name page returns to. The card path wins
                    // over the hidden-name notice, which wins over the keyboard.
                    _nameReturn = TypePage;
                    _textDone = null;
                    if (_card)
                    {
                        menu.GoTo(LicensePage);
                    }
                    else if (_keyboard && StreamerPrivacy.HideName)
                    {
                        Popup?.Inform("your name is hidden for streaming.\n\nturn show name back on in settings > game > streaming to edit it.", null);
                    }
                    else if (_keyboard)
                    {
                        menu.GoTo(NamePage);
                    }
                    else
                    {
                        WorkInProgress?.Invoke("hunter license");
                    }
                    return true;
                case 92:
                    // Online play and replays open through their delegates when these are set.
                    // Otherwise the press reports a work-in-progress notice and is still consumed.
                    if (OpenOnline != null)
                    {
                        OpenOnline(menu);
                    }
                    else
                    {
                        WorkInProgress?.Invoke("online play");
                    }
                    return true;
                case 93:
                    if (OpenReplays != null)
                    {
                        OpenReplays(menu);
                    }
                    else
                    {
                        WorkInProgress?.Invoke("replays");
                    }
                    return true;
                default:
                    return false;
            }
        }

        private bool OnModeCall(int b)
        {
            // The first mode whose `Call` matches b is chosen. A call that matches no mode returns
            // false, so the caller's chain ends unhandled.
            ModeInfo mode = Modes.FirstOrDefault(x => x.Call == b);
            if (mode == null)
            {
                return false;
            }
            // Choosing a built-in mode drops any mod mode and clears `_defaultsSet`. Both flags
            // are then set, so the rules count as already seen.
            if (_setup.ModMode != null)
            {
                _setup.ModMode = null;
                _defaultsSet = false;
            }
            RefreshArenas();
            PickMode(mode.Id);
            _setup.ModeChosen = true;
            _setup.RulesSeen = true;
            return true;
        }

        private bool OnRulesCall(MenuEngine menu, int b)
        {
            // `RuleCalls` maps a call to a pair of values for `StepRule`. Arena steps also redraw
            // the preview, since the picture shown depends on the arena.
            if (RuleCalls.TryGetValue(b, out var rule))
            {
                StepRule(rule.Item1, rule.Item2);
            }
            else if (b == NextArenaCall || b == PrevArenaCall)
            {
                StepArena(b == NextArenaCall ? 1 : -1);
                Preview(menu, menu.Page);
            }
            else if (b == 115)
            {
                CoverPage(menu, true);
            }
            else if (b == 117)
            {
                CoverPage(menu, false);
            }
            else if (b == 116)
            {
                // the popup's accept: only the strings are refilled
            }
            else if (b == SetRadarCall) _setup.Radar = !_setup.Radar;
            else if (b == 119) _setup.Damage = (_setup.Damage + 1) % 3;
            else if (b == 120) _setup.Affinity = !_setup.Affinity;
            else if (b == 121)
            {
                // In Prime Hunter mode, friendly fire cannot be toggled. The press is consumed
                // without refilling strings.
                if (CurrentMode.Solo == MphRead.GameMode.PrimeHunter)
                {
                    return true;
                }
                _setup.FriendlyFire = !_setup.FriendlyFire;
            }
            else if (!OnExtraRulesCall(b) && !OnMatchMusicCall(menu, b))
            {
                return false;
            }
            FillStrings();
            return true;
        }

        private bool AdvancedOpen(MenuEngine menu)
        {
            MenuPage page = menu.Page;
            // Caches the popup's item index in `_advancedBox` as a side effect. The popup counts
            // as open when that item exists and is not hidden.
            _advancedBox = FindItem(page, it => HasWidget(_file, it, "popup"));
            return _advancedBox >= 0 && menu.ItemState(_advancedBox) != MenuState.Hidden;
        }

        private void CloseAdvanced(MenuEngine menu)
        {
            MenuPage page = menu.Page;
            // The preferred path finds the item with call 117 and hides the item named by its
            // action. An item value of 65535, or one past the page's items, is ignored. Without a
            // call-117 item, the cached popup box is hidden instead. Either way, the covered items
            // are then restored.
            int close = FindItem(page, it => Calls(it).Contains(117));
            if (close >= 0)
            {
                MenuAction action = page.Items[close].Actions.FirstOrDefault(x => x.Calls.Any(c => c.Item2 == 117));
                if (action != null && action.Item != 65535 && action.Item < page.Items.Count)
                {
                    menu.SetState(action.Item, MenuState.Hidden);
                }
            }
            else if (_advancedBox >= 0)
            {
                menu.SetState(_advancedBox, MenuState.Hidden);
            }
            CoverPage(menu, false);
        }

        // Hides what the advanced popup covers, remembering each item's state so
        // closing the popup can bring it back.
        private void CoverPage(MenuEngine menu, bool covered)
        {
            if (!covered)
            {
                // When uncovering, only items that are still hidden get their saved state back, so
                // an item shown meanwhile keeps its current state.
                foreach ((int hidden, MenuState state) in _covered)
                {
                    if (menu.ItemState(hidden) == MenuState.Hidden)
                    {
                        menu.SetState(hidden, state);
                    }
                }
                _covered.Clear();
                return;
            }
            MenuPage page = menu.Page;
            int box = FindItem(page, it => HasWidget(_file, it, "popup"));
            if (box < 0)
            {
                return;
            }
            // The popup box and every item it links to are kept visible.
            var keep = new HashSet<int>(page.Items[box].Links.Select(l => l.Target)) { box };
            int accept = FindItem(page, it => Calls(it).Contains(116));
            _covered.Clear();
            for (int i = 0; i < page.Items.Count; i++)
            {
                MenuItem entry = page.Items[i];
                MenuState state = menu.ItemState(i);
                // Items not yet started have no live state, so their state is read from the item's
                // `Field34` instead.
                if (!menu.ItemStarted(i))
                {
                    state = (MenuState)entry.Field34;
                }
                if (keep.Contains(i) || state == MenuState.Hidden)
                {
                    continue;
                }
                // Hidden are: text items above y = 175, "ok" widgets that do not carry call 117,
                // and every item after the accept item (call 116). A focused item is saved as
                // idle, so restoring it does not bring the focus back.
                bool text = entry.IsText && entry.Y < 175f;
                bool ok = HasWidget(_file, entry, "ok") && !Calls(entry).Contains(117);
                bool afterAccept = accept >= 0 && i > accept;
                if (text || ok || afterAccept)
                {
                    menu.SetState(i, MenuState.Hidden);
                    _covered.Add((i, state == MenuState.Focused ? MenuState.Idle : state));
                }
            }
        }

        private void AskEndSession(MenuEngine menu)
        {
            // Three paths: return to the saved online page with no question asked; go straight to
            // the type page when no popup is available; or ask first. In the last case the
            // question comes from the string table when `_endWireless` is set, and only a yes
            // answer leaves.
            if (s_onlineBack >= 0)
            {
                // entered from online play: back to where it was entered
                menu.GoTo(s_onlineBack);
            }
            else if (Popup == null)
            {
                menu.GoTo(TypePage);
            }
            else
            {
                string question = _endWireless >= 0 ? _strings[_endWireless] : "this will end wireless communications.\n\nare you sure?";
                Popup.Ask(question, yes =>
                {
                    if (yes)
                    {
                        menu.GoTo(TypePage);
                    }
                });
            }
        }

        private bool OnHunterCall(MenuEngine menu, int b)
        {
            // Calls 132 to 138 index `HunterOrder`; for example, 134 picks `HunterOrder[2]`. A
            // closed hunter swallows the press. While a bot is being picked the choice goes to
            // `BotPicked`; otherwise it becomes seat 0's and the player's own hunter.
            if (b >= 132 && b <= 138)
            {
                MphRead.Hunter hunter = HunterOrder[b - 132];
                if (!HunterOpen(hunter)) return true;
                if (BotPicking) { BotPicked(menu, hunter, null, null); return true; }
                _setup.Seats[0].Hunter = _setup.MyHunter = hunter;
                OnlineHunterPicked = true;
                menu.GoTo(AfterHunter);
                return true;
            }
            // Calls 139 to 145 are consumed with no effect.
            if (b >= 139 && b <= 145) return true;
            return false;
        }

        private SeatItems FindSeat(MenuPage p, int seat)
        {
            // The tables are indexed by seat 0 to 3. Seat 0 has -1 for check, remove, stars and
            // spot, and those are only looked up for seats above 0.
            string[] choice = { "choicesamus", "choicekanden", "choicespire", "choicetrace", "choicenoxus", "choicesylux", "choiceweavel" };
            int[][] arrows = { new[] { 174, 175 }, new[] { 177, 178 }, new[] { 180, 181 }, new[] { 183, 184 } };
            var teams = new[] { new[] { 148, 147 }, new[] { 154, 153 }, new[] { 162, 161 }, new[] { 170, 169 } };
            var checks = new[] { -1, 176, 179, 182 };
            var removes = new[] { -1, 156, 164, 172 };
            var stars = new[] { -1, 150, 158, 166 };
            var spots = new[] { -1, 155, 163, 171 };
            var nameX = new[] { 42f, 100f, 157f, 214f };
            int ByCall(int call) => FindItem(p, it => Calls(it).Contains(call));
            var b = new SeatItems();
            for (int h = 0; h < HunterOrder.Length; h++)
            {
                int frame = FindItem(p, it => HasWidget(_file, it, choice[h]));
                b.Portrait[HunterOrder[h]] = frame;
            }
            // The name text sits at the seat's x and y = 73, with the arrows at x - 10 and x +
            // 103. For seat 1 that is 100, 90 and 203.
            b.Name = FindItem(p, it => it.IsText && it.X == nameX[seat] && it.Y == 73f);
            b.Left = FindItem(p, it => it.IsCondition && it.X == nameX[seat] - 10f);
            b.Right = FindItem(p, it => it.IsCondition && it.X == nameX[seat] + 103f);
            // arrows_option sits just before the left arrow
            for (int i = b.Left - 1; i >= 0 && i >= b.Left - 3; i--)
            {
                if (HasWidget(_file, p.Items[i], "arrows_option"))
                {
                    b.ArrowFrame = i;
                }
            }
            b.TeamA = ByCall(teams[seat][0]);
            b.TeamB = ByCall(teams[seat][1]);
            if (seat > 0)
            {
                b.Check = ByCall(checks[seat]);
                b.Remove = ByCall(removes[seat]);
                for (int i = 0; i < 3; i++)
                {
                    // The three star calls are consecutive; for example, seat 2 uses 158, 159 and
                    // 160.
                    b.Stars[i] = ByCall(stars[seat] + i);
                }
                b.Spot = ByCall(spots[seat]);
            }
            b.Grid = FindItem(p, it => HasWidget(_file, it, "HD mp_grid_frame"));
            return b;
        }

        // The lobby page's seat items and the rest of its controls.
        private void BindLobby(MenuPage p)
        {
            // The first four entries always come from the page, so `_setup.Seats` needs at least
            // four seats. Seats beyond four take the items recorded in `_seats8` for this page,
            // and any left over get an empty `SeatItems`.
            SeatItems[] seats = new SeatItems[_setup.Seats.Length];
            for (int seat = 0; seat < 4; seat++)
            {
                seats[seat] = FindSeat(p, seat);
            }
            SeatItems[] extra = _seats8.Seats.TryGetValue(p.Index, out SeatItems[] known) ? known : Array.Empty<SeatItems>();
            for (int seat = 4; seat < seats.Length; seat++)
            {
                seats[seat] = seat - 4 < extra.Length ? extra[seat - 4] : new SeatItems();
            }
            _seats = seats;
            _addBot = FindItem(p, it => Calls(it).Contains(173));
            _addBotIcon = FindItem(p, it => HasWidget(_file, it, "adbot"));
            // These items are found by their displayed string. `_start` groups three items, found
            // by call 146, by the "startgame" widget and by text starting "START", which `Lobby`
            // shows or hides together.
            _addBotText = FindItem(p, it => it.IsText && _strings[it.States[0].Text.StringId] == "add bot");
            _hint = FindItem(p, it => it.IsText && _strings[it.States[0].Text.StringId].StartsWith("you can wait for more", StringComparison.Ordinal));
            _illegal = FindItem(p, it => it.IsText && _strings[it.States[0].Text.StringId] == "illegal teams");
            _start = new[] { FindItem(p, it => Calls(it).Contains(146)), FindItem(p, it => HasWidget(_file, it, "startgame")), FindItem(p, it => it.IsText && _strings[it.States[0].Text.StringId].StartsWith("START", StringComparison.Ordinal)) };
        }

        private static void Show(MenuEngine menu, int item, bool visible)
        {
            // Negative indices, meaning items not found, are ignored. The state only changes when
            // visibility must flip, so a focused visible item stays focused and a hidden item
            // comes back as idle.
            if (item < 0) return;
            MenuState state = menu.ItemState(item);
            if ((state != MenuState.Hidden) == visible) return;
            menu.SetState(item, visible ? MenuState.Idle : MenuState.Hidden);
        }

        private int UsedSeats => _setup.Seats.Count(s => s.Used);

        // Team play needs both teams filled, at most two a side, or four once more
        // than four seats are used.
        private bool TeamsLegal()
        {
            if (!_setup.TeamPlay)
            {
                return true;
            }
            int teamA = _setup.Seats.Count(s => s.Used && s.Team == 0);
            int teamB = _setup.Seats.Count(s => s.Used && s.Team == 1);
            // For example, 5 seats split 3 and 2 is legal, since up to 4 a side are allowed. 4
            // seats split 3 and 1 is not, since the limit is 2.
            int maxB = UsedSeats > 4 ? 4 : 2;

            return teamA >= 1 && teamA <= maxB && teamB >= 1 && teamB <= maxB;
        }

        // Shows each seat's portrait, arrows, bot controls and team, and the
        // lobby's add-bot and start controls.
        private void Lobby(MenuEngine menu, bool entering = false)
        {
            // Nothing is updated while a page change is pending. Seat items are rebound on entry
            // or when none have been bound yet.
            if (menu.PendingPage != -1)
            {
                return;
            }
            if (entering || _seats == null)
            {
                BindLobby(menu.Page);
            }
            for (int i = 0; i < _seats.Length; i++)
            {
                Seat seat = _setup.Seats[i];
                SeatItems items = _seats[i];
                foreach ((MphRead.Hunter hunter, int portrait) in items.Portrait)
                {
                    Show(menu, portrait, seat.Used && seat.Hunter == hunter);
                }
                // Seat 0's arrows show whenever it is used; the others' only until they are ready.
                // The check shows for unready bots, and only the star matching a ready bot's level
                // is shown.
                bool arrows = seat.Used && (i == 0 || !seat.Ready);
                Show(menu, items.ArrowFrame, arrows);
                Show(menu, items.Left, arrows);
                Show(menu, items.Right, arrows);
                Show(menu, items.Check, seat.Used && seat.Bot && !seat.Ready);
                Show(menu, items.Remove, seat.Used && seat.Bot);
                for (int star = 0; star < 3; star++)
                {
                    Show(menu, items.Stars[star], seat.Used && seat.Bot && seat.Ready && seat.Level == star);
                }
                Show(menu, items.TeamA, seat.Used && _setup.TeamPlay && seat.Team == 0);
                Show(menu, items.TeamB, seat.Used && _setup.TeamPlay && seat.Team == 1);
                Show(menu, items.Name, seat.Used);
            }
            // Extra seats beyond four are laid out by `LayoutSeats8`, which gets `Show` as its
            // callback.
            LayoutSeats8(menu, (item, visible) => Show(menu, item, visible));
            bool full = UsedSeats >= _setup.Seats.Length;
            Show(menu, _addBot, !full);
            Show(menu, _addBotIcon, !full);
            Show(menu, _addBotText, !full);
            Show(menu, _hint, !full);
            HostHint(menu.Page);
            bool legal = TeamsLegal();
            Show(menu, _illegal, !legal);
            // Starting needs at least two used seats, every used seat ready and legal teams.
            bool ready = UsedSeats > 1 && _setup.Seats.All(s => !s.Used || s.Ready) && legal;
            foreach (int item in _start)
            {
                Show(menu, item, ready);
            }
            FillStrings();
        }

        // The host moving the seats, readying up, setting a bot's level or sending
        // it away.
        private bool OnLobbyCall(MenuEngine menu, int b)
        {
            int seat8;
            // `FromSeat8Call` takes b by reference and may rewrite it. When it returns true,
            // `SeatOr` uses `seat8` in place of the seat worked out from the call.
            bool eight = FromSeat8Call(ref b, out seat8);
            int SeatOr(int rom) => eight ? seat8 : rom;
            // Arrow left/right and its chevron frames
            int arrowSeat = Array.IndexOf(new[] { 174, 175, 177, 178, 180, 181, 183, 184 }, b);
            if (arrowSeat >= 0)
            {
                StepSlot(SeatOr(arrowSeat / 2), arrowSeat % 2 == 0 ? -1 : 1);
            }
            else if (b == 173)                                 // add bot
            {
                AddBot();
            }
            else if (b == 176 || b == 179 || b == 182)         // ready
            {
                // For example, 179 gives (179 - 176) / 3 + 1 = seat 2.
                _setup.Seats[SeatOr(((b - 176) / 3) + 1)].Ready = true;
            }
            else if ((b >= 150 && b <= 152) || (b >= 158 && b <= 160) || (b >= 166 && b <= 168))
            {
                // a bot's level star: each one moves the bot on to the next level
                int seat = b < 158 ? 1 : b < 166 ? 2 : 3;
                // Pressing star k sets level (k + 1) mod 3. For example, seat 2's call 159 is star
                // 1, giving level 2, and 160 wraps to level 0. This matches `Lobby` showing the
                // star equal to the level.
                _setup.Seats[SeatOr(seat)].Level = (b - (150 + ((seat - 1) * 8)) + 1) % 3;
            }
            else if (b == 156 || b == 164 || b == 172)         // remove bot
            {
                // a joiner's seat: the host kicks him from the session
                int seat = SeatOr(b == 156 ? 1 : b == 164 ? 2 : 3);
                // A remote seat is kicked by its joiner id, but only when this side hosts the LAN
                // session. The seat is then cleared either way and the seats are compacted.
                if (_setup.Seats[seat].Remote)
                {
                    MphRecomp.Multiplayer.Net.LanSession lan = Lan;
                    if (lan != null && lan.IsHost)
                    {
                        lan.Kick(_setup.Seats[seat].JoinerId);
                    }
                }
                _setup.Seats[seat] = new Seat();
                CompactSeats();
            }
            else if (b == 147 || b == 148 || b == 153 || b == 154 || b == 161 || b == 162 || b == 169 || b == 170)
            {
                // switch team
                int seat = SeatOr(b < 153 ? 0 : b < 161 ? 1 : b < 169 ? 2 : 3);
                // Flips the team between 0 and 1. For example, call 161 or 162 is seat 2.
                _setup.Seats[seat].Team = 1 - _setup.Seats[seat].Team;
            }
            else if (b == 149 || b == 155 || b == 157 || b == 163 || b == 165 || b == 171)
            {
                // the team icons take the press and do nothing
                return true;
            }
            else if (b == 146)                                 // start
            {
                Start(menu);
                return true;
            }
            else
            {
                return false;
            }
            // Every branch that changes the setup reruns `Lobby`, so the visibility and strings
            // match the new state.
            Lobby(menu);
            return true;
        }

        // Steps a seat's hunter to the next open one in the given direction.
        private void StepHunter(int seat, int step)
        {
            Seat entry = _setup.Seats[seat];
            if (!entry.Used) return;

            // A hunter not listed in `HunterOrder` starts the search from index 0. At most one
            // full pass is made before the current index is kept.
            int at = Math.Max(0, Array.IndexOf(HunterOrder, entry.Hunter));
            for (int i = 0; i < HunterOrder.Length; i++)
            {
                at = Wrap(at, step, HunterOrder.Length);
                if (HunterOpen(HunterOrder[at])) break;
            }
            entry.Hunter = HunterOrder[at];
        }

        private void AddBot()
        {
            // A negative seat from `AddBotSeat` means no bot is added.
            int seat = AddBotSeat();
            if (seat < 0) return;
            int first = _random.Next(HunterOrder.Length);
            while (!HunterOpen(HunterOrder[first])) first = (first + 1) % HunterOrder.Length;
            // Starting from a random open hunter, it checks up to seven candidates for one no
            // other bot is using. If all are taken, the random open pick stays.
            for (int i = 0; i < 7; i++)
            {
                MphRead.Hunter candidate = HunterOrder[(first + i) % HunterOrder.Length];
                if (!HunterOpen(candidate)) continue;
                if (_setup.Seats.Any(x => x.Used && x.Bot && x.Hunter == candidate)) continue;
                first = (first + i) % HunterOrder.Length;
                break;
            }

            // The new bot joins team 1 only when team 0 has more players, so ties go to team 0. It
            // starts at level 0.
            int teamA = _setup.Seats.Count(x => x.Used && x.Team == 0);
            int teamB = _setup.Seats.Count(x => x.Used && x.Team == 1);
            _setup.Seats[seat] = new Seat
            {
                Used = true,
                Bot = true,
                Hunter = HunterOrder[first],
                Level = 0,
                Team = teamA > teamB ? 1 : 0,
            };
        }
    }
}
