/*
 * handles typing on two menu pages and starting a match: an address keypad for joining a lan host
 * by its ipv4 address, and an on-screen keyboard that edits the nickname or any text handed back
 * through a callback. keypad calls go through OnAddressCall into Type and RefreshAddress, and ok
 * leads to JoinAddress, which remembers the address in the license and opens the join page. Start
 * checks the seats and arena, may build the settings early for the lead-in, and StartMatch later
 * plays them, or the host's settings when joining. keys from a real keyboard are fed into the same
 * call handlers through TouchCall.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MphRead;
using MoonSharp.Interpreter;
using OpenTK.Mathematics;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Frontend;

// the multiplayer menus: joining a lan host by address, starting a match, and the name keyboard.
public sealed partial class MultiplayerMenu {
    // the address keypad: digits, dot, delete and ok

    private bool OnAddressCall(MenuEngine menu, int b) {
        // while addresses are hidden for streaming, every keypad key is swallowed with a popup, so
        // _typed can't change unseen.
        if (Config.StreamerPrivacy.HideAddress && (_keyDigits.ContainsKey(b) || b == DotCall || b == _deleteCall || b == _okCall)) {
            Popup?.Inform("ip addresses are hidden for streaming: turn show ip address back on in settings > game > streaming to type one.", null);
            return true;
        }
        // each handled key but ok falls through to RefreshAddress; ok returns early because
        // JoinAddress leaves the page, 17 and 294 are claimed with no change, and any other call
        // returns false for the caller to handle.
        if (_keyDigits.TryGetValue(b, out char d)) Type(d);
        else if (b == DotCall) Type('.');
        else if (b == _deleteCall) _typed = _typed.Length > 0 ? _typed[..^1] : "";
        else if (b == _okCall) { JoinAddress(menu); return true; }
        else if (b == 17 || b == 294) return true;
        else return false;
        RefreshAddress(menu);
        return true;
    }

    // one key: a dot ends the part you're on, and an address has at most four parts.
    private static void Type(char c) {
        // splitting "" gives one empty part, so parts[^1] is always the part being typed; the
        // int.Parse is safe because a part only ever holds digits.
        string[] parts = _typed.Split('.');
        string part = parts[^1];
        // a dot is added only after a non-empty part and while fewer than four parts exist, so
        // there's no ".." and no fifth part. for a digit: part "25" plus '6' makes 256, so "25"
        // becomes "25.6"; part "0" plus '1' becomes "0.1"; in the fourth part such digits are
        // dropped.
        if (c == '.') {
            if (part.Length > 0 && parts.Length < 4) _typed += ".";
            return;
        }
        // a digit that would push the part past three digits or 255 (or follow a lone 0) starts the next part
        if (part.Length < 3 && part != "0" && int.Parse(part + c, CultureInfo.InvariantCulture) <= 255) _typed += c;
        else if (part.Length > 0 && parts.Length < 4) _typed += "." + c;
    }

    // a typed address: four non-empty parts, then the usual parse

    private static bool TryAddress(string text, out IPAddress address) {
        // the four non-empty parts rule keeps out short entries like "10.1", which the library
        // parse would otherwise accept in its short form.
        address = null;
        string[] parts = text.Split('.');
        if (parts.Length == 4 && parts.All(p => p.Length > 0)) return IPAddress.TryParse(text, out address);
        return false;
    }

    // your own addresses, the typed one, and the name of a host heard at it
    private void RefreshAddress(MenuEngine menu, bool entering = false) {
        MenuStrings strings = _strings;
        List<string> mine = LocalAddresses();
        // three rows of your own addresses: none shows "offline" in the middle row, one goes in
        // the middle, two fill the first two rows, and more are cut to three.
        string[] yours = mine.Count switch {
            0 => new[] { "", "offline", "" },
            1 => new[] { "", mine[0], "" },
            2 => new[] { mine[0], mine[1], "" },
            _ => mine.Take(3).ToArray(),
        };
        strings.Set(_sYourName, Config.StreamerPrivacy.Name(_setup.Nickname, true).ToLowerInvariant());
        for (int i = 0; i < 3; i++) {
            // only entries with a dot pass through the privacy filter, so "offline" and empty rows
            // are shown as they are.
            strings.Set(_sYours[i], yours[i].Contains('.') ? Config.StreamerPrivacy.Address(yours[i]) : yours[i]);
            // the typed address is shown only in the middle row; the other two are blanked.
            strings.Set(_sTyped[i], i != 1 ? "" : Config.StreamerPrivacy.HideAddress ? "hidden" : _typed);
        }
        bool valid = TryAddress(_typed, out IPAddress ip);
        // a host name is looked up only for a complete address, matched on ip alone so the port
        // doesn't matter.
        LanHostInfo heard = valid ? Lan?.Hosts.FirstOrDefault(h => h.Address.Address.Equals(ip)) : null;
        string host = heard?.Name.ToLowerInvariant() ?? "";
        strings.Set(_sHostName, host.Length > 10 ? host[..10] : host);
        // the ok item and its highlight appear only while the typed address is valid.
        foreach (int item in new[] { _okItem, _okHighlight }) {
            if (entering) ShowAtEntry(menu, item, valid, false); else Show(menu, item, valid);
        }
    }

    // joins the typed address, using the host's beacon when it's been heard
    private void JoinAddress(MenuEngine menu) {
        if (!TryAddress(_typed, out IPAddress ip) || ip == null) return;
        // the license is written only when the address changed, so joining the same host again
        // doesn't save the profile.
        _lastAddress = _typed;
        if (_license.LastAddress != _typed) {
            _license.LastAddress = _typed;
            _license.Save(_profileDir);
        }
        if (Lan == null) StartBrowse();
        LanHostInfo heard = Lan?.Hosts.FirstOrDefault(h => h.Address.Address.Equals(ip));
        // with no beacon heard, the target is the typed ip on port 47770.
        _joinTarget = heard ?? new LanHostInfo { Address = new IPEndPoint(ip, 47770) };
        _joinFromKeypad = true;
        if (heard != null) LoadBeacon(heard);
        else {
            // with no beacon the setup is reset so the mode and rules are picked again, as for a
            // host without known settings.
            _setup.ModeChosen = false;
            _setup.RulesSeen = false;
            _setupFromHost = true;
            HostExtraRules(true, true);
        }
        Log?.Invoke($"multiplayer: lan: join by address {ip}" + (heard != null ? " (heard: " + heard.Name + ")" : ""));
        menu.GoTo(JoinHunterPage);
    }

    // the first local address up to and including its last dot
    private static string NetworkPrefix() {
        string first = LocalAddresses().FirstOrDefault();
        return first != null ? first[..(first.LastIndexOf('.') + 1)] : "";
    }

    // this machine's IPv4 addresses, those on interfaces with a gateway first, link-local ones left out
    public static List<string> LocalAddresses() {
        var found = new List<(string Address, bool Gateway)>();
        try {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                // interfaces that aren't up and loopback interfaces are skipped.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties props = nic.GetIPProperties();
                bool gateway = false;
                // a failing gateway read only marks the interface as having no gateway; its
                // addresses are still collected.
                try {
                    gateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                } catch (Exception) { }
                foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses) {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address)) continue;
                    byte[] bytes = unicast.Address.GetAddressBytes();
                    // keeps every ipv4 address but 169.254.x.x.
                    if (bytes[0] != 169 || bytes[1] != 254) found.Add((unicast.Address.ToString(), gateway));
                }
            }
        } catch (Exception) { }
        // true sorts before false, and the sort is stable, so gateway addresses come first in
        // their found order; Distinct keeps the first place of an address listed twice.
        return found.OrderByDescending(f => f.Gateway).Select(f => f.Address).Distinct().ToList();
    }

    // page 38's hint, with the address to join at added while hosting
    private void HostHint(MenuPage p) {
        // acts only on the lobby page, and only when the hint string was found.
        if (_hint < 0 || p.Index != LobbyPage) return;
        int id = StringOf(p, _hint);
        // the rom text is kept once so the address line is appended to it, not to a hint already
        // holding one.
        _hintRom ??= _strings[id];
        string address = Hosting ? HintAddress() : null;
        string shown = address == null ? "" : Config.StreamerPrivacy.Address(address);
        // the hint is rebuilt only when the shown address changes, not on every call.
        if (_hintShown == null || _hintShownFor != shown) {
            _hintShownFor = shown;
            _hintShown = address == null ? _hintRom : _hintRom + "\naddress: " + shown;
        }
        _strings.Fill(id, _hintShown);
    }

    // the first local address, looked up again at most every two seconds
    private static string HintAddress() {
        long now = Stopwatch.GetTimestamp();
        // timestamps count Stopwatch ticks, so Frequency times two is two seconds between
        // interface lookups.
        if (now - _hintAddressAt > Stopwatch.Frequency * 2L) {
            _hintAddressAt = now;
            _hintAddress = LocalAddresses().FirstOrDefault();
        }
        return _hintAddress;
    }

    private void Start(MenuEngine menu) {
        // needs at least two used seats, every used seat ready and a legal team split; otherwise
        // nothing happens.
        if (UsedSeats <= 1 || !_setup.Seats.All(s => !s.Used || s.Ready) || !TeamsLegal()) return;
        List<string> lacking = LackingArena();
        if (lacking != null && lacking.Count > 0) {
            string arena = ExtraArenas.Label(Metadata.GetRoomById(ArenaRooms[_setup.Arena], false).Name);
            // joiners are named with "doesn't" for one and "don't" for several, then the start is
            // refused.
            Popup?.Inform($"{string.Join(", ", lacking).ToLowerInvariant()} {(lacking.Count == 1 ? "doesn't" : "don't")} have {arena}.\n\npick another arena.", null);
            return;
        }
        // for a local start the settings are built now, so the lead-in shows the same match,
        // random arena included, that StartMatch later plays.
        if (LocalStart) {
            try {
                MatchSettings settings = BuildMatch();
                settings.Validate();
                _intoSettings = settings;
                if (LeadInSetup != null) {
                    menu.Preload(LoadingPage);
                    menu.Preload(IntoGamePage);
                    LeadInSetup.Invoke(MatchSetupText.Write(settings, null));
                }
            } catch (Exception e) {
                _intoSettings = null;
                Log?.Invoke("multiplayer: lead-in: " + e.Message);
            }
        }
        BeginLeadIn(menu);
    }

    // no lan, or hosting with nobody joined
    private static bool LocalStart {
        get {
            // with a lan session only a host with no joiners counts; a joiner never does.
            if (Lan != null) return Lan?.IsHost == true && JoinerSeats().Count == 0;
            return true;
        }
    }

    // the joiners that don't have the picked arena, when hosting
    private static List<string> LackingArena() {
        LanSession lan = Lan;
        // random arena and non-host cases return an empty list; a random pick is limited to shared
        // arenas in BuildMatch instead.
        if (lan == null || !lan.IsHost || ArenaRooms[_setup.Arena] == RandomArena) return new List<string>();
        RoomMetadata room = Metadata.GetRoomById(ArenaRooms[_setup.Arena], true);
        if (room is null) return new List<string>();
        return lan.Lacking(room.Name);
    }

    private static string JoinArenaCheck(IReadOnlyCollection<string> arenas) {
        int[] rooms = ArenaRooms;
        int arena = _setup.Arena;
        // an out-of-range pick, the random arena or an unknown room gives null; otherwise the
        // refusal check on the room name decides.
        if (arena < 0 || arena >= rooms.Length || rooms[arena] == RandomArena) return null;
        RoomMetadata room = Metadata.GetRoomById(rooms[arena], true);
        if (room is null) return null;
        return ExtraArenas.Refusal(arenas, room.Name);
    }

    public static MatchSettings BuildMatch() {
        ModeInfo mode = CurrentMode;
        int arena = _setup.Arena;
        if (ArenaRooms[arena] == RandomArena) {
            // a random arena out of those allowed that every joiner has
            int[] picks = Enumerable.Range(0, ArenaRooms.Length).Where(i => {
                if (ArenaRooms[i] == RandomArena || !ArenaAllowed(i)) return false;
                if (Lan is { IsHost: true } lan && Metadata.GetRoomById(ArenaRooms[i], true) is { } candidate) return lan.AllHave(candidate.Name);
                return true;
            }).ToArray();
            arena = picks[_random.Next(picks.Length)];
        }
        RoomMetadata room = Metadata.GetRoomById(ArenaRooms[arena], false);
        var settings = new MatchSettings {
            Mode = _setup.TeamPlay ? mode.Teams : mode.Solo,
            Arena = room.Name,
            LocalSeat = 0,
            TimeLimitSeconds = ClampTo(TimeLimitMinutes, _setup.TimeLimit) * 60,
            DamageLevel = _setup.Damage,
            RadarPlayers = _setup.Radar,
            AffinityWeapons = _setup.Affinity,
            Abilities = true,
        };
        // prime hunter keeps the default friendly fire; every other mode takes the picked one.
        if (mode.Solo != GameMode.PrimeHunter) settings.FriendlyFire = _setup.FriendlyFire;
        foreach (Rule rule in mode.Rules) {
            switch (rule) {
                case Rule.PointGoal:
                case Rule.NodesGoal:
                case Rule.OctolithGoal:
                case Rule.Lives:
                    // all four goal rules share PointGoal, each clamped to its own table.
                    settings.PointGoal = ClampTo(GoalTable(rule), _setup.Goal);
                    break;
                case Rule.TimeGoal:
                    settings.TimeGoalSeconds = ClampTo(TimeGoalSeconds, _setup.TimeGoal);
                    break;
                case Rule.AutoReset:
                    settings.OctolithReset = _setup.AutoReset;
                    break;
            }
        }
        // in a mode without teams every player gets team -1.
        bool teams = MatchSettings.IsTeamMode(settings.Mode);
        foreach (Seat seat in _setup.Seats.Where(s => s.Used)) {
            // bots get a bot name and rank -1, remote seats their own name and rank, and the local
            // seat the setup's. a remote seat's recolor counts earlier players with the same
            // hunter, capped at 3: two before it gives 2.
            settings.Players.Add(new MatchPlayer {
                Hunter = seat.Hunter,
                Bot = seat.Bot,
                Remote = seat.Remote,
                BotLevel = seat.Level,
                Team = teams ? seat.Team : -1,
                Nickname = seat.Bot ? BotNickname(seat) : seat.Remote ? seat.Name : _setup.Nickname,
                RankLevel = seat.Bot ? -1 : seat.Remote ? seat.Rank : _setup.Rank,
                Recolor = seat.Remote ? Math.Min(settings.Players.Count(p => p.Hunter == seat.Hunter), 3) : 0,
                Skin = seat.Skin,
                Character = seat.Character,
                ColourPick = seat.ColourPick,
            });
        }
        settings.ModMode = ActiveModMode()?.Key;
        settings.SideView = SideViewPicked();
        ApplyExtraRules(settings);
        return settings;
    }

    public void BeginIntoGame(MenuEngine menu, Action start) {
        // the start action is stored and any prebuilt settings dropped, so StartMatch runs the
        // action instead of a match.
        _intoStart = start;
        _intoSettings = null;
        BeginLeadIn(menu);
    }

    private void StartMatch(MenuEngine menu) {
        // a stored start action is used once and takes the place of any match start.
        LeadInFinish?.Invoke();
        Action start = _intoStart;
        if (start != null) {
            _intoStart = null;
            start.Invoke();
            return;
        }
        try {
            LanSession lan = Lan;
            // a joiner with the host's settings plays them unchanged and returns to the join flow,
            // not the lobby.
            if (lan != null && !lan.IsHost && lan.Settings != null) {
                // a joiner plays the host's settings
                MatchSettings joined = lan.Settings;
                MatchResults.Last = null;
                PendingReturn = _resultsBound ? ResultsPage : CreateJoinPage;
                _lastWasJoiner = true;
                _lastHost = _joinTarget;
                ArmMatch(joined, IsInternet(_joinTarget?.Address.Address), false);
                Log?.Invoke($"multiplayer: lan: start {joined.Mode} in {joined.Arena} as seat {joined.LocalSeat}");
                Request?.Invoke(new FrontendRequest(FrontendRequestKind.StartMatch, -1, MatchSetupText.Write(joined, "client")));
                RestoreOwnSeats();
                return;
            }
            // prebuilt settings are used only if the start is still local; if someone joined
            // during the lead-in, they're built again.
            MatchSettings settings = LocalStart && _intoSettings != null ? _intoSettings : BuildMatch();
            _intoSettings = null;
            settings.Validate();
            Dictionary<int, int> joiners = JoinerSeats();
            string role = null;
            // a host with joiners sends the start to them; any other lan session, such as a host
            // left alone, is ended.
            if (lan != null && lan.IsHost && joiners.Count > 0) {
                lan.SendStart(settings, joiners);
                role = "host";
            } else if (lan != null) EndLan();
            MatchResults.Last = null;
            PendingReturn = _resultsBound ? ResultsPage : LobbyPage;
            _lastWasJoiner = false;
            ArmMatch(settings, role != null && IsInternet(lan?.Peer?.Address), false);
            // remote seats from seat 1 on are emptied after the start; seat 0 is kept.
            for (int i = 1; i < _setup.Seats.Length; i++) {
                if (_setup.Seats[i].Remote) _setup.Seats[i] = new Seat();
            }
            Log?.Invoke($"multiplayer: start {settings.Mode} in {settings.Arena}, {settings.Players.Count} players{(role != null ? ", lan host" : "")}");
            Request?.Invoke(new FrontendRequest(FrontendRequestKind.StartMatch, -1, MatchSetupText.Write(settings, role)));
        } catch (Exception e) {
            // on failure the lead-in is cleared, the dim reset, and the player sent back to the
            // joiner or host lobby with the error in a popup.
            Log?.Invoke("multiplayer: can't start: " + e.Message);
            LeadInSetup?.Invoke(null);
            IntoGameDim = -1f;
            menu.GoTo(Lan is { IsHost: false } ? JoinLobbyPage : LobbyPage);
            Popup?.Inform(e.Message, null);
        }
    }

    public string ProfileDir {
        get => _profileDir;
        set {
            // setting the profile loads its license and extra rules, takes the nickname and rank
            // from the license, and keeps the last address only when it's a complete one.
            _profileDir = value;
            s_profileHd = value == null ? null : Path.Combine(value, "hd");
            _license = HunterLicense.Load(value);
            LoadExtraRules(value);
            _setup.Nickname = _license.Name;
            _setup.Rank = _license.RankLevel;
            _lastAddress = TryAddress(_license.LastAddress, out _) ? _license.LastAddress : "";
        }
    }
    public HunterLicense License => _license;

    // the name keyboard, bound only when the name page has the expected layout

    private void BindKeyboard(MenuFile file, MenuStrings strings) {
        // the keyboard stays off unless every item and call below is found.
        _keyboard = false;
        if (file.Pages.Count <= NamePage) return;
        MenuPage page = file.Pages[NamePage];
        var k = new NameKeyboardLookup { strings = strings, page = page, file = file };
        _nameText = FindItem(page, k.IsNameText);
        _namePrompt = FindItem(page, k.IsNamePrompt);
        _lowerItem = k.FindNameWidget("US_lower"); _capsItem = k.FindNameWidget("US_caps"); _upperItem = k.FindNameWidget("US_upper");
        _keyMask = k.FindNameWidget("keyboardmask"); _keyDrop = k.FindNameWidget("blackdrop");
        // the page must carry 50 key calls from FirstKeyCall plus ok and cancel.
        int[] allCalls = Enumerable.Range(FirstKeyCall, 50).Append(NameOkCall).Append(NameCancelCall).ToArray();
        if (_nameText < 0 || _namePrompt < 0 || _lowerItem < 0 || _capsItem < 0 || _upperItem < 0 || !PageCalls(page, allCalls)) {
            Log?.Invoke("multiplayer: no name keyboard (page 62 isn't the expected layout)");
            return;
        }
        _sName = page.Items[_nameText].States[0].Text.StringId;
        _nameHide = Enumerable.Range(0, page.Items.Count).Where(k.IsHiddenForRename).ToArray();
        // notice and error texts are found by their content; a missing one leaves a negative id.
        _sNoticeHead = Text(strings, t => t == "your nickname is\n");
        _sNoticeTail = Text(strings, t => t.StartsWith("\nyou can change it", StringComparison.Ordinal));
        _sInvalidName = Text(strings, t => t.StartsWith("invalid name.", StringComparison.Ordinal));
        HunterLicense.MaxName = 10;
        _keyboard = true;
    }

    // shown once per profile: the player's nickname and where to change it

    private void NicknameNotice() {
        // the flag is saved before the popup shows, so the notice appears once per profile.
        if (_profileDir == null || _license.NoticeSeen || Popup == null) return;
        _license.NoticeSeen = true;
        _license.Save(_profileDir);
        // rom texts are used when found, with built-in wording otherwise.
        string head = _sNoticeHead >= 0 ? _strings[_sNoticeHead] : "your nickname is\n";
        string tail = _sNoticeTail >= 0 ? _strings[_sNoticeTail] : "\nyou can change it in the hunter license.";
        // the name is changed from the hunter license here
        tail = tail.Replace("the edit friends and rivals menu", "the hunter license", StringComparison.Ordinal);
        Log?.Invoke("multiplayer: nickname notice (" + _license.Name + ")");
        Popup.Inform(head + Config.StreamerPrivacy.Name(_license.Name, true).ToUpperInvariant() + tail, null);
    }

    // types any text on the name keyboard; done gets the text, or null when cancelled or there's no keyboard
    public void EditText(MenuEngine menu, string start, int max, int returnPage, Action<string> done, string prompt = null) {
        // with no keyboard the callback gets null at once, so the caller always hears back.
        if (!_keyboard) { done(null); return; }
        // the limit is at least 1, and a longer start text is cut to it: max 0 with "abc" gives
        // "a".
        _textMax = Math.Max(1, max);
        _textStart = start.Length > _textMax ? start[.._textMax] : start;
        _textDone = done;
        _textPrompt = prompt;
        _nameReturn = returnPage;
        menu.GoTo(NamePage);
    }

    // the edited text's limit, or the license's for the nickname

    private int NameMax => _textDone != null ? _textMax : HunterLicense.MaxName;

    // entering the keyboard: the start text (empty for the nickname) and the prompt fitted to what's being typed

    private void EnterName(MenuEngine menu) {
        // a text edit starts from its given text; the nickname always starts empty.
        _name = _textDone != null ? _textStart : "";
        _caps = _shift = false;
        if (_namePrompt >= 0) {
            int prompt = menu.Page.Items[_namePrompt].States[0].Text.StringId;
            // the rom prompt is kept once because the same string id is overwritten below.
            _promptRom ??= _strings[prompt];
            int forAt = _promptRom.IndexOf(" for", StringComparison.Ordinal);
            int youAt = _promptRom.IndexOf(" you ", StringComparison.Ordinal);
            int metroidAt = _promptRom.IndexOf("METROID", StringComparison.Ordinal);
            string wanted = _promptRom;
            // rebuilt only for text edits, when the rom prompt has " you ", then " for" after it,
            // then METROID more than four characters on; forAt + 4 skips " for".
            if (_textDone != null && youAt > 0 && forAt > youAt && metroidAt > forAt + 4)
                wanted = _textPrompt != null ? _textPrompt.Replace("\n", _promptRom[(forAt + 4)..metroidAt])
                                             : _promptRom[..youAt] + _promptRom[(forAt + 4)..metroidAt] + _promptRom[(youAt + 1)..forAt] + ".";
            // a custom prompt has each line break replaced with the rom text between " for" and
            // METROID.
            _strings.Fill(prompt, wanted);
        }
        // items hidden for renaming are turned off, and the prompt and name shown, at page entry.
        foreach (int i in _nameHide) ShowAtEntry(menu, i, false);
        ShowAtEntry(menu, _namePrompt, true);
        ShowAtEntry(menu, _nameText, true);
        Layout(menu, true);
        RefreshName();
    }

    // the keyboard is drawn over the license card when it was opened from the license page
    public bool KeyboardOverCard(int page) => page == NamePage && _keyboard && _card && _nameReturn == LicensePage;
    // reads and clears the card snapshot flag
    public bool TakeCardSnapshot() {
        // reading clears the flag, so each snapshot is taken once.
        bool r = _cardSnapshot;
        _cardSnapshot = false;
        return r;
    }

    // shows the one keyboard layout matching caps and shift
    private void Layout(MenuEngine menu, bool entering = false) {
        // exactly one layout is on: shift wins over caps, caps over lower.
        foreach ((int call, bool on) in new[] { (_lowerItem, !_caps && !_shift), (_capsItem, _caps && !_shift), (_upperItem, _shift) }) {
            if (entering) ShowAtEntry(menu, call, on); else Show(menu, call, on);
        }
    }

    /// <summary>
    /// an underscore cursor is drawn only while there's room: with a limit of 10 and ten letters
    /// there's none.
    /// </summary>
    private void RefreshName() => _strings.Fill(_sName, _name + (_name.Length < NameMax ? "_" : ""));

    /// <summary>
    /// ok or enter with a blank name only shows the invalid-name popup; a text edit leaves and
    /// hands the trimmed text to its callback, cleared first; otherwise the cleaned nickname is
    /// saved to the license and setup. calls 295 and 296 are claimed with no change.
    /// </summary>
    private bool OnNameCall(MenuEngine menu, int b) {
        // characters past the limit are dropped.
        void Type(char c) { if (_name.Length < NameMax) _name += c; }
        if (b >= FirstKeyCall && b < FirstKeyCall + KeysLower.Length) {
            int k = b - FirstKeyCall;
            // a character from a real keyboard is typed as it is, ignoring caps and shift.
            char c = _typedChar ?? (_shift ? KeysShift[k] : KeysLower[k]);
            // caps raises only letters, and only with shift off.
            if (_typedChar == null && _caps && !_shift && char.IsLetter(c)) c = char.ToUpperInvariant(c);
            Type(c);
            if (_shift && _typedChar == null) { _shift = false; Layout(menu); }   // shift lasts one key
        }
        else if (b == SpaceCall) Type(' ');
        else if (b == BackspaceCall) { if (_name.Length > 0) _name = _name[..^1]; }
        else if (b == CapsCall) { _caps = !_caps; _shift = false; Layout(menu); }
        else if (b == ShiftCall) { _shift = !_shift; Layout(menu); }
        else if (b == NameOkCall || b == EnterCall) { if (_name.Trim().Length == 0) { if (_sInvalidName >= 0) Popup?.Inform(_strings[_sInvalidName]); } else if (_textDone != null) { Action<string> done = _textDone; _textDone = null; LeaveName(menu); done(_name.Trim()); } else { _license.Name = HunterLicense.Clean(_name); _license.Save(_profileDir); _setup.Nickname = _license.Name; Log?.Invoke("multiplayer: nickname " + _license.Name); LeaveName(menu); } return true; }
        // cancel: leave, and an edit gets null
        else if (b == NameCancelCall) { Action<string> done = _textDone; _textDone = null; LeaveName(menu); done?.Invoke(null); return true; }
        else return b is 295 or 296;
        // edits refresh the shown name; ok and cancel return before this.
        RefreshName();
        return true;
    }

    // -- typing from a real keyboard, through the typing pages' own calls --

    public bool TypingPage(int page) => (page == NamePage && _keyboard) || (page == AddressPage && _keypad);

    public bool TypeChar(MenuEngine menu, char c) {
        if (menu.Page == null || !TypingPage(menu.Page.Index)) return false;
        // on the address page only '.' and digits map to keypad calls.
        if (menu.Page.Index == AddressPage) {
            if (c == '.') return TouchCall(menu, DotCall);
            foreach ((int call, char digit) in _keyDigits) {
                if (digit == c) return TouchCall(menu, call);
            }
            return false;
        }
        // characters found in the lower or shifted row use that key's call, space its own call;
        // anything else is refused.
        int i = KeysLower.IndexOf(c);
        if (i < 0) i = KeysShift.IndexOf(c);
        if (i < 0 && c != ' ') return false;
        // the exact character rides along in _typedChar, and finally clears it even if the call
        // throws.
        _typedChar = c;
        try { return TouchCall(menu, c == ' ' ? SpaceCall : FirstKeyCall + i); } finally { _typedChar = null; }
    }
    /// <summary>
    /// on the address page backspace deletes and anything else is ok; on the name page it's
    /// backspace or enter.
    /// </summary>
    public bool TypeKey(MenuEngine menu, bool backspace) {
        if (menu.Page == null || !TypingPage(menu.Page.Index)) return false;
        if (menu.Page.Index == AddressPage) return TouchCall(menu, backspace ? _deleteCall : _okCall);
        return TouchCall(menu, backspace ? BackspaceCall : EnterCall);
    }
}
