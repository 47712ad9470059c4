using MphRecomp.Campaign;
using MphRecomp.Import;
using MphRecomp.Multiplayer;
using static MphRead.TypeExtensions;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
	// the chosen hunter's picture on the license card, laid over the portrait button
	private void AddChoicePicture(MenuEngine menu, List<WidgetTri> tris, int start, HunterLicense l)
	{
		(int hunter, string? id) = l.HunterOfChoice();
		string? skin = l.ChoiceSkin();
		// A chosen skin with no picture files is dropped, so the fallbacks below can still supply
		// one.
		if (skin != null && (CharacterPictures.For(PickerHdRoot, PickerPicturesDir, skin) == null))
			skin = null;
		if (id == null && skin == null)
			return;
		Character? c = Characters.All.FirstOrDefault(c => c.Id == id);
		if (c == null && skin == null)
			return;

		// the bounds of the portrait's triangles; the picture goes in after the last of them
		int entryBody = _portraits[hunter];
		int at = -1;
		float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
		// The loop covers every triangle of the portrait item from start on. The picture goes
		// after the last one found, so it draws over the portrait.
		for (int i = start; i < tris.Count; i++)
		{
			if (tris[i].Item != entryBody)
				continue;
			at = i;
			foreach (UiVertex v in new[] { tris[i].A, tris[i].B, tris[i].C })
			{
				x0 = Math.Min(x0, v.X); x1 = Math.Max(x1, v.X);
				y0 = Math.Min(y0, v.Y); y1 = Math.Max(y1, v.Y);
			}
		}
		if (at < 0)
			return;

		// her own look: the chosen skin, else the skin she is playing as, else any modded skin with a picture
		string? pic = skin ?? (MyLook.Item3 == id && !Characters.IsOriginal(MyLook.Item2) ? MyLook.Item2 : null);
		(string Full, string Head)? shots;
		if (pic == null && c != null)
			pic = Characters.Skins(c, PickerHdRoot).FirstOrDefault(k => !Characters.IsOriginal(k) && CharacterPictures.For(PickerHdRoot, PickerPicturesDir, k) != null);
		if (pic == null || (shots = CharacterPictures.For(PickerHdRoot, PickerPicturesDir, pic)) == null)
			return;
		(_, string headPath) = shots.Value;

		int key;
		try
		{
			// The texture is keyed by the picture file's path, so the file is read and cut only
			// when no texture with that key exists yet.
			key = menu.Widgets.Textures.GetOrAdd("license choice " + headPath, () =>
			{
				byte[] px = PngOut.Read(headPath, out int iw, out int ih);
				return (128, 128, ChoicePicture(px, iw, ih));
			}).Id;
		}
		catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
		{
			Log?.Invoke($"multiplayer: no license picture for {pic}: {e.Message}");
			return;
		}

		static UiVertex V2(float x, float y, float u, float v) => new(x, y, u, v, 1f, 1f, 1f, 1f);

		float mx = (x1 - x0) * 0f, my = (y1 - y0) * 0f;
		float nx0 = x0 + mx, nx1 = x1 - mx, ny0 = y0 + my, ny1 = y1 - my;
		x0 = nx0; x1 = nx1; y0 = ny0; y1 = ny1;
		WidgetTri o = tris[at];
		// Both triangles keep the portrait's Z and item. Triangle b copies a's first corner, so
		// together they cover the quad. v is 0 at y1 and 1 at y0, and clamping keeps the edge
		// texels from wrapping.
		WidgetTri a = new() { A = V2(x0, y1, 0, 0), B = V2(x1, y1, 1, 0), C = V2(x1, y0, 1, 1), Z = o.Z, Item = entryBody, TextureId = key, WrapS = UiWrap.Clamp, WrapT = UiWrap.Clamp };
		WidgetTri b = a;
		b.B = V2(x1, y0, 1, 1);
		b.C = V2(x0, y0, 0, 1);
		tris.InsertRange(at + 1, new[] { a, b });
	}

	// the card's picture: rgba, 128x128, a square cut from the shot starting a sixth of the way down,
	// its colour scaled by the opacity there over an opaque fill
	private static byte[] ChoicePicture(byte[] head, int w, int h)
	{
		const int size = 128;
		byte[] texels = new byte[size * size * 4];
		float stride = Math.Min(w, h);
		float left = (w - stride) / 2f, top = h * (1f / 6f);
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				// Each card texel samples the centre of its cell. For a 256x384 shot, the square
				// is 256 wide with left 0 and top 64, so texel (0,0) samples (1,65), and the last
				// argument is 2 source pixels per card texel.
				float sx = left + (x + 0.5f) / size * stride, sy = top + (y + 0.5f) / size * stride;
				(float r, float g, float b, float a) = Sample(head, w, h, sx / w, sy / h, stride / size);
				int at = (y * size + x) * 4;
				texels[at] = (byte)Math.Clamp(r * a, 0, 255);
				texels[at + 1] = (byte)Math.Clamp(g * a, 0, 255);
				texels[at + 2] = (byte)Math.Clamp(b * a, 0, 255);
				texels[at + 3] = 255;
			}
		return texels;
	}

	// an arena's name by room: the arena list's own name, else the room's in-game name
	private string ArenaNameOfRoom(int room)
	{
		int index = Array.IndexOf(ArenaRooms, room);
		if (index >= 0)
			return ArenaName(index);
		MphRead.RoomMetadata? meta = MphRead.Metadata.GetRoomById(room, true);
		if (meta != null)
			return ArenaWord(meta.InGameName ?? "");
		return Word("-");
	}

	// strings past the rom's own are set; the rom's are filled
	private void Put(int id, string text)
	{
		if (id >= _strings.RomCount)
		{
			_strings.Set(id, text);
			return;
		}
		_strings.Fill(id, text);
	}

	private bool OnCardCall(MenuEngine menu, MenuAction action, int b)
	{
		switch (b)
		{
			case CardBackCall:
				// A tap only moves to page 25 when no page change is already pending.
				if (action.TargetPage == MenuAction.NoPage && menu.PendingPage == -1)
					menu.GoTo(TypePage);
				return true;
			case CardTabCall:
			case CardTabNextCall:
				// Adding 4 modulo 5 steps back one tab, so key 3 moves from tab 0 to tab 4 and key
				// 4 moves from tab 4 to tab 0.
				_cardTab = (_cardTab + (b == CardTabNextCall ? 1 : 4)) % 5;
				CardTab(menu, false);
				Sound(menu, CardTabSound, "card tab key");
				return true;
			case CardTabPickCall:
			{
				int tab = Array.IndexOf(_cardTabs, (int)action.Item);
				if (tab >= 0)
					_cardTab = tab;
				CardTab(menu, false);
				Sound(menu, CardTabSound, "card tab tap");
				return true;
			}
			case 255:
				foreach (int item in _edit.Concat(_import))
					Show(menu, item, true);
				return true;
			case 281:
				if (MphRecomp.Config.StreamerPrivacy.HideName)
				{
					Popup?.Inform("your name is hidden for streaming.\n\nturn show name back on in settings > game > streaming to edit it.");
					return true;
				}
				_nameReturn = LicensePage;
				_textDone = null;
				_cardSnapshot = true;
				_enterNext = NamePage;
				return true;
			case 952:
				PickLicenseSave(menu);
				return true;
			default:
				// Every other call is consumed here.
				return true;
		}
	}

	private void TickTime()
	{
		if (_profileDir == null)
			return;
		_license.TotalSeconds += MenuTickSeconds;
		_unsavedSeconds += MenuTickSeconds;
	}

	private void SaveTime()
	{
		if (_unsavedSeconds == 0)
			return;
		// The count is zeroed before writing, and a later tick starts a new count.
		_unsavedSeconds = 0;
		_license.Save(_profileDir);
	}

	public string? SavesDir { get; set; }
	public Func<bool>? UnlockEverything { get; set; }
	private static bool HunterOpen(MphRead.Hunter hunter) => _unlocks?.HunterOpen(hunter) ?? true;
	/// <summary>
	/// A null _unlocks opens every hunter. That happens with no profile, or when everything is
	/// unlocked.
	/// </summary>
	private void UpdateLocks() => _unlocks = (_profileDir != null && !(UnlockEverything?.Invoke() ?? false) ? _license : null);

	// on the hunter and lobby pages, the star bars' idle links from one bar to another are dropped
	private static void BindStarBars(MenuFile file)
	{
		foreach (int start in new[] { LobbyPage, JoinLobbyPage })
		{
			// A menu file with too few pages is skipped.
			if (file.Pages.Count <= start)
				continue;
			MenuPage page = file.Pages[start];
			HashSet<int> bars = new HashSet<int>();
			for (int i = 0; i < page.Items.Count; i++)
				if (Calls(page.Items[i]).Any(c => c is >= 158 and <= 160 or >= 166 and <= 168 or >= 112 and <= 152))
					bars.Add(i);
			foreach (int bar in bars)
			{
				MenuItem item = page.Items[bar];
				// Only idle links from one bar to another are dropped. The item is replaced only
				// when something was removed.
				List<MenuLink> kept = item.Links.Where(l => !bars.Contains(l.Target) || l.State != MenuState.Idle).ToList();
				if (kept.Count != item.Links.Count)
					page.ReplaceItem(bar, n => RecompMenus.Clone(item, n, links: kept, actions: item.Actions));
			}
		}
	}

	// each hunter's items on the two hunter pages: her icon (by her name) and her highlight (by her focus call),
	// shown while she is open, and her closed piece (her name and "off"), shown while she is locked
	private void BindHunterLocks(MenuFile file)
	{
		_hunterLocks.Clear();
		var h = new HunterLockFile { file = file };
		foreach (int index in new[] { HunterPage, JoinHunterPage })
		{
			if (file.Pages.Count <= index)
				continue;
			MenuPage page = file.Pages[index];
			var locks = new (MphRead.Hunter, int, int, int)[HunterOrder.Length];
			for (int k = 0; k < HunterOrder.Length; k++)
			{
				var slot = new HunterLockSlot { k = k, hunterFile = h };
				var piece = new HunterLockPiece { name = HunterOrder[k].ToString().ToLowerInvariant(), hunterSlot = slot };
				locks[k] = (HunterOrder[k], FindItem(page, piece.IsHunterIcon), FindItem(page, slot.IsHunterHighlight), FindItem(page, piece.IsHunterOff));
			}
			_hunterLocks[index] = locks;
		}
	}

	// each hunter's items on a page: the two shown while she is open, the one shown while she is locked
	private void ShowHunterLocks(MenuEngine menu, int page)
	{
		if (!_hunterLocks.TryGetValue(page, out var locks))
			return;
		foreach ((MphRead.Hunter hunter, int openItem, int openExtra, int lockItem) in locks)
		{
			bool open = HunterOpen(hunter);
			ShowAtEntry(menu, openItem, open, false);
			ShowAtEntry(menu, openExtra, open, false);
			ShowAtEntry(menu, lockItem, !open, false);
		}
	}

	// the unlocks the three campaign files have earned, folded into the license
	private void RefreshUnlocks()
	{
		if (_profileDir == null || SavesDir == null)
			return;
		bool changed = false;
		CampaignSaves files = new(SavesDir);
		for (int slot = 1; slot <= 3; slot++)
		{
			// one unreadable file does not stop the rest
			try
			{
				CampaignSaveFile? file = files.Load(slot);
				if (file?.Story != null)
					changed |= _license.FromStory(file.Story, file.ImportedArenas ?? 0, file.ImportedHunters ?? 0);
			}
			catch (Exception e)
			{
				Log?.Invoke($"multiplayer: unlocks: file {slot} not read: {e.Message}");
			}
		}
		if (!changed)
			return;
		_license.Save(_profileDir);
		Log?.Invoke($"multiplayer: unlocks from the campaign files: arenas {_license.Arenas:X7}, hunters {_license.Hunters:X2}");
	}

	// the completion percent at the good ending
	public Func<int?>? EndingPercent { get; set; }
	private void GoodEnding()
	{
		if (_profileDir == null)
			return;
		// The license is saved even when nothing newly opened.
		bool newly = _license.GoodEnding(EndingPercent?.Invoke());
		_license.Save(_profileDir);
		Log?.Invoke($"multiplayer: the good ending: the license shows the game beaten" +
			(_license.Completed ? " at 100%" : "") + (newly ? "; oubliette opened" : ""));
	}
	public CartUnlocks DsSaveUnlocks() => new()
	{
		Arenas = _license.Arenas,
		Hunters = _license.Hunters,
		Ending = _license.BeatGame,
		Ending100 = _license.Completed,
		LicenseBeaten = _license.BeatGame,
		LicenseCompleted = _license.Completed,
	};

	// importing a license: picking a DS save
	private void PickLicenseSave(MenuEngine menu)
	{
		if (ImportHost.Pick == null)
		{
			Popup?.Inform("this version can't open files.");
			return;
		}
		Log?.Invoke("multiplayer: license import: picking a ds save");
		ImportHost.Pick(
			new ImportPickRequest(ImportPickKind.DsSave, "mph", "DS SAVE", new[] { ".sav", ".dsv", ".bin" }),
			picked => _licensePosted.Enqueue(() => LicenseSavePicked(menu, picked)));
	}

	private void LicenseSavePicked(MenuEngine menu, ImportPicked? picked)
	{
		// With no popup to show the outcome, the pick is treated as if nothing was picked.
		if (picked == null || Popup == null)
		{
			Log?.Invoke("multiplayer: license import: no ds save picked");
			return;
		}
		CartSave? save = null;
		string? refused = null;
		try
		{
			using Stream? stream = ImportHost.Open!(picked.Token);
			if (stream == null)
				refused = "that file can't be opened.";
			else
			{
				MemoryStream copy = new();
				stream.CopyTo(copy);
				// The whole stream is copied first. Anything over 1,048,576 bytes is refused
				// without parsing.
				if (copy.Length > 1024 * 1024)
					refused = "this isn't a metroid prime hunters\nds save.";
				else
					save = CartSave.TryParse(copy.ToArray(), out refused);
			}
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			refused = "that file can't be read.";
		}
		// The checks run in order: parse, then presence of a license, then its problem. The first
		// refusal found is kept.
		if (save != null && refused == null && save.Unlocks.License == null)
			refused = "this save has no hunter license\nin it.";
		// a license record the game did not write is refused
		if (save != null && refused == null && save.Unlocks.LicenseProblem != null)
		{
			Log?.Invoke($"multiplayer: license import: ds save {picked.Name}: refused, {save.Unlocks.LicenseProblem}");
			refused = "this save's hunter license wasn't\nwritten by the game, so it can't\nbe imported.";
		}
		Log?.Invoke($"multiplayer: license import: ds save {picked.Name}: {(refused == null && save != null ? "license found" : (refused ?? "unreadable").Replace('\n', ' '))}");
		if (refused != null || save == null)
		{
			Popup.Inform(refused ?? "that file can't be read.");
			return;
		}
		MenuPopup popup = Popup;
		CartUnlocks unlocks = save.Unlocks;
		// The name is taken over only if something is left after cleaning.
		string name = HunterLicense.Clean(unlocks.License!.Name);
		popup.Ask(
			_license.Imported != null
				? "a license was imported already.\nonly one can be: this import\nreplaces that one's data."
				: "only one license can be imported.\nimporting another one later\nreplaces this one's data.",
			yes =>
			{
				if (yes)
					ImportLicense(menu, unlocks, name.Length > 0, false, picked.Name);
			});
	}

	private void ImportLicense(MenuEngine menu, CartUnlocks unlocks, bool name, bool merge, string save)
	{
		// the old license is copied aside before the import replaces it
		if (_profileDir != null)
		{
			try
			{
				string path = Path.Combine(_profileDir, "hunter_license.json");
				// The copy overwrites any earlier backup. If it fails, that is logged and the
				// import still goes ahead.
				if (File.Exists(path))
					File.Copy(path, Path.Combine(_profileDir, BeforeImportFile), true);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				Log?.Invoke($"multiplayer: license import: the old license not copied: {e.Message}");
			}
		}
		string how = _license.ImportCart(unlocks, name, merge, save);
		_license.Save(_profileDir);
		if (name)
			_setup.Nickname = _license.Name;
		Log?.Invoke($"multiplayer: license import: {how}");
		// the card is rebuilt if it is still showing
		Popup?.Busy("saving the hunter license.", 44, () =>
		{
			// The card is rebuilt only if the license page with the card is still showing when the
			// busy popup ends.
			if (menu.Page?.Index != LicensePage || !_card)
				return;
			_cardKeepTab = true;
			EnterCard(menu, true);
		});
	}

	// arms the counting of a match: kills, streaks and time in play, and the seats' rank levels
	private void ArmMatch(MatchSettings settings, bool wifi, bool rejoin = false)
	{
		// A new match first charges any penalty still parked from the last one. A rejoin skips
		// this so the match being rejoined is not charged.
		if (!rejoin)
			ChargeQuitPenalty("a new match");
		s_onlineResultsReturn = -1;
		_kills = new HunterLicense.MatchKills();
		// The hooks read _kills when they fire, so once CountMatch or DisarmMatch sets it to null,
		// kills, streak ends and time stop counting.
		MphRead.Entities.PlayerEntity.HostLicenseKill = (flags, beam) =>
			_kills?.Kill(flags.TestFlag(MphRead.Entities.DamageFlags.GridKill), flags.TestFlag(MphRead.Entities.DamageFlags.AltForm), (sbyte)beam);
		MphRead.Entities.PlayerEntity.HostLicenseStreakEnd = () => _kills?.StreakEnd();
		MphRead.GameState.HostLicenseTime = frame =>
		{
			// Time counts only while the match is in progress.
			if (_kills != null && MphRead.GameState.MatchState == MphRead.MatchState.InProgress)
				_kills.Seconds += frame;
		};
		_lastWifi = wifi;
		_lastArenaRoom = MatchArenas.Find(settings.Arena)?.Id ?? -1;
		_lastSkin = settings.LocalSeat >= 0 && settings.LocalSeat < settings.Players.Count
			? Characters.Normalize(settings.Players[settings.LocalSeat].Hunter, settings.Players[settings.LocalSeat].Skin)
			: null;
		for (int s = 0; s < _seatRanks.Length; s++)
		{
			MatchPlayer? mp = s < settings.Players.Count ? settings.Players[s] : null;
			// Empty seats and bots get -1. The local seat takes the license's own level rather
			// than the level in the settings.
			_seatRanks[s] = mp == null || mp.Bot ? -1 : s == settings.LocalSeat ? _license.RankLevel : mp.RankLevel;
		}
		// on wi-fi, the ranked peers' levels are parked as the loss a quit would cost
		_license.ArmQuitPenalty(Enumerable.Range(0, _seatRanks.Length)
			.Where(s => wifi && s != settings.LocalSeat && _seatRanks[s] >= 0).Select(s => _seatRanks[s]));
		_license.Save(_profileDir);
	}

	// charges the parked quit penalty, if any; returns what it cost
	public int ChargeQuitPenalty(string why)
	{
		// With nothing parked, nothing is charged or saved.
		if (_license.PendingLosses.Length == 0)
			return 0;
		int before = _license.RankPoints;
		// The parked levels are read before charging, so the log can show them.
		string peers = string.Join(",", _license.PendingLosses);
		int came = _license.ChargeQuitPenalty();
		_setup.Rank = _license.RankLevel;
		_license.Save(_profileDir);
		Log?.Invoke($"multiplayer: quit penalty at {why}: rank points {before} -> {_license.RankPoints} (others' levels {peers})");
		return came;
	}

	// takes over the rank of a restored hunter's online card
	public bool TakeOnlineCard(HunterLicense card)
	{
		int before = _license.RankPoints;
		// A refused card leaves the rank and setup as they are, and nothing is saved.
		if (!_license.TakeOnlineCard(card))
			return false;
		_setup.Rank = _license.RankLevel;
		_license.Save(_profileDir);
		Log?.Invoke($"multiplayer: the restored hunter's online card taken: rank points {before} -> {_license.RankPoints}");
		return true;
	}

	public static void DisarmMatch() => _kills = null;
	// whose IP counts as the internet. loopback and the three private ranges are what a LAN looks like;
	// link-local (169.254), CG-NAT (100.64/10) and 0.x are not counted as the internet either
	private static bool IsInternet(System.Net.IPAddress? ip)
	{
		if (ip == null)
			return false;
		if (ip.IsIPv4MappedToIPv6)
			ip = ip.MapToIPv4();
		if (System.Net.IPAddress.IsLoopback(ip))
			return false;
		if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
			return !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal && !ip.IsIPv6UniqueLocal;
		byte[] b = ip.GetAddressBytes();
		// 172.16 to 172.31 is one private range, and 100.64 to 100.127 is the CG-NAT /10.
		return !((b[0] == 10) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)
			|| (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127) || b[0] == 0);
	}

	// counts the latest match's results into the license, once per result
	internal void CountMatch()
	{
		MatchResults? r = MatchResults.Last;
		// Results are matched by reference, so the same results object is counted once, while a
		// new object with equal contents counts again.
		if (r == null || ReferenceEquals(r, _counted))
			return;
		_counted = r;
		// A counted match means the player did not quit, so the parked penalty is dropped.
		_license.ClearQuitPenalty();
		HunterLicense.MatchKills? kills = _kills;
		_kills = null;
		MatchResults.Player? me = r.Local;
		// With no local row, only the cleared penalty is saved and nothing is counted.
		if (me == null)
		{
			_license.Save(_profileDir);
			return;
		}
		double seconds = kills?.Seconds ?? 0;
		// the other seats, with the rank levels armed at the start of the match
		List<HunterLicense.Opponent> peers = r.Rows.Where(p => p.Seat != r.LocalSeat).OrderBy(p => p.Seat)
			.Select(p => new HunterLicense.Opponent(p.Hunter, p.Place, p.Bot, p.Team,
				p.Bot || p.Seat >= _seatRanks.Length ? -1 : _seatRanks[p.Seat])).ToList();
		HunterLicense.MatchRecord record = new(_lastWifi, r.Mode, _lastArenaRoom, seconds,
			me.Hunter, me.Place, r.Teams, me.Team, peers, me.Character, _lastSkin);
		int before = _license.RankPoints;
		string opened = _license.AfterMatch(record, kills);
		_setup.Rank = _license.RankLevel;
		_license.Save(_profileDir);
		// The save above wrote the play time, so the unsaved count starts over.
		_unsavedSeconds = 0;
		MphRecomp.Profile.CloudSync.Current?.Push("match");
		Log?.Invoke($"multiplayer: match counted ({(_lastWifi ? "wi-fi" : "wireless")}, " +
			$"{seconds:0} s; {(me.Place == 0 ? "win" : "loss")}, {_license.LocalMatches} wireless, " +
			$"{_license.OnlineMatches} wi-fi; kills {kills?.Biped ?? 0} biped + {kills?.AltForm ?? 0} alt-form, " +
			$"{kills?.Headshots ?? 0} headshots, beams {string.Join(",", kills?.Weapons ?? new int[9])}, " +
			$"streak {string.Concat(kills?.Streak.Select(k => k ? '+' : '|') ?? "")}; " +
			$"rank points {before} -> {_license.RankPoints} (others' levels " +
			$"{string.Join(",", peers.Select(o => o.RankLevel))}))" +
			$"{(opened.Length > 0 ? ": opened " + opened : "")}");
	}

	// the extra-content rules of this copy, loaded once and applied to the matches it hosts
	public static ExtraRules OwnExtraRules => s_extraRules;

	private static void LoadExtraRules(string dir)
	{
		s_extraRulesDir = dir;
		s_extraRules = ExtraRules.Load(dir);
	}

	// what the setup page shows for the content rules: the host's on a joined setup, this copy's own otherwise;
	// characters only show with pickups
	private static bool ShownPickups => _setupFromHost ? _hostPickups : s_extraRules.Pickups;
	private static bool ShownCharacters => ShownPickups && (_setupFromHost ? _hostCharacters : s_extraRules.Characters);

	// on a joined setup, extra arenas show as on when the chosen arena is an extra one
	private static bool ShownArenas => _setupFromHost
		? ArenaRooms.Length > 0 && MphRecomp.Multiplayer.ExtraArenas.IsExtra(
			MphRead.Metadata.GetRoomById(ArenaRooms[Math.Clamp(_setup.Arena, 0, ArenaRooms.Length - 1)], true)?.Name)
		: s_extraRules.Arenas;

	// the host's rules as seen by a joined copy; characters need pickups
	private static void HostExtraRules(bool pickups, bool characters)
	{
		_hostPickups = pickups;
		// Characters are forced off whenever pickups are off.
		_hostCharacters = characters && pickups;
	}

	// this copy's rules on a match's settings
	private static void ApplyExtraRules(MatchSettings settings)
	{
		s_extraRules.ApplyTo(settings);
		Characters.ApplyExtraRules(settings);
	}

	// whether a seat is on an extra character
	private static bool SeatIsExtra(Seat s) => s.Character != null || (Characters.Of(s.Hunter, s.Skin) is { } c && !c.HasOriginal);

	// extra characters leave every seat, the player's own too
	private static void ScrubExtraSeats()
	{
		foreach (Seat s in _setup.Seats.Where(SeatIsExtra))
		{
			s.Character = null;
			s.Skin = null;
		}
		if (_setup.MyCharacter == null && Characters.Of(_setup.MyHunter, _setup.MySkin) is not { HasOriginal: false })
			return;
		_setup.MyCharacter = null;
		_setup.MySkin = null;
	}

	// the rules page's toggles; on a joined setup they show the host's rules and change nothing
	private bool OnExtraRulesCall(int b)
	{
		// Calls other than the three toggles return false so the caller handles them. On a joined
		// setup the toggles are consumed without changing anything.
		if (b is not ExtraArenasCall and not ExtraPickupsCall and not ExtraCharactersCall)
			return false;
		if (_setupFromHost)
			return true;
		if (b == ExtraArenasCall)
		{
			s_extraRules.Arenas = !s_extraRules.Arenas;
			s_extraRules.Save(s_extraRulesDir);
			RefreshArenas();
			// In mode 2 and above, an arena that is no longer allowed is stepped forward by one.
			if (_setup.Mode >= 2 && !ArenaAllowed(_setup.Arena))
				StepArena(1);
			return true;
		}
		if (b == ExtraPickupsCall)
			s_extraRules.SetPickups(!s_extraRules.Pickups);
		else
			s_extraRules.SetCharacters(!s_extraRules.Characters);
		s_extraRules.Save(s_extraRulesDir);
		// Whenever characters end up off, extra seats are cleared.
		if (!s_extraRules.Characters)
			ScrubExtraSeats();
		return true;
	}
}
