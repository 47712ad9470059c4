using System.Text.Json;
using System.Text.Json.Serialization;

namespace MphRecomp.Frontend;

/// <summary>
/// The movie gallery on menu pages 19 and 20. Each movie button's call index maps to a
/// movie, and a movie that has not been seen yet has its button hidden.
///
/// Seen movies are kept in `movies_seen.json` in the profile directory.
/// </summary>
public sealed class MovieGallery {
	public const int FirstPage = 19;
	public const int SecondPage = 20;
	public const string FileName = "movies_seen.json";

	public const int FirstCall = 18;
	public const int LastCall = 43;

	// The movie for each call index, in menu order.
	private static readonly int[] CallMovies = [
		 0,  1, 15, 16,
		17, 18, 19, 20,
		21, 22, 23, 24,
		25, 26, 27, 28,
		29, 30, 14, 11,
		12, 31, 32, 35,
		33,  2,
	];

	/// <summary>-1 for anything not a movie button.</summary>
	public static int MovieOfCall(int call) {
		// Calls 18 to 43 index the 26 entries of CallMovies, so call 20 gives CallMovies[2], movie
		// 15.
		return call is < FirstCall or > LastCall ? -1 : CallMovies[call - FirstCall];
	}

	/// <summary>The two-digit file number of a movie.</summary>
	public static string FileOf(int movie) {
		// Movie numbers start at 0 and file numbers at 01, so movie 35 gives "36". MarkPlayed
		// undoes this with movie - 1.
		return (movie + 1).ToString("00");
	}

	private static readonly JsonSerializerOptions Options = new() {
		WriteIndented = true,
	};

	/// <summary>
	/// When it returns true, every movie is open. Otherwise an unseen movie's button is
	/// hidden on the gallery pages.
	/// </summary>
	public Func<bool>? UnlockEverything {
		get;
		set;
	}

	private readonly HashSet<int> _seen = [];

	public Action<string>? Log {
		get;
		set;
	}

	/// <summary>
	/// Set by `OnCall` when a movie starts; the page to come back to once it is done.
	/// </summary>
	public int ReturnPage {
		get;
		private set;
	} = -1;

	public System.Action<string>? Play {
		get;
		set;
	}

	private string? _dir;

	public string? ProfileDir {
		get => _dir;
		set {
			_dir = value;
			// Reload only adds to the set, so it is cleared first to keep the old profile's movies
			// out of the new one.
			_seen.Clear();
			Reload();
		}
	}

	private void Reload() {
		var file = _dir == null ? null : Path.Combine(_dir, FileName);
		try {
			if (file != null && File.Exists(file)) {
				var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(file));
				foreach (int m in record?.Seen ?? []) {
					// Only movies 0 to 35 are kept, matching file numbers 01 to 36. Any other
					// entry in the file is dropped.
					if (m is >= 0 and < 36) {
						_seen.Add(m);
					}
				}
			}
		} catch (Exception e) {
			Console.Error.WriteLine($"movies: {file}: {e.Message}");
		}
	}

	public bool Open(int movie) {
		// This reads as (UnlockEverything?.Invoke() ?? false) ? true : seen. With no callback set,
		// only seen movies are open.
		return UnlockEverything?.Invoke() ?? false ? true : _seen.Contains(movie);
	}

	/// <summary>
	/// Records a movie as seen from the path of the file that played. Names that do not
	/// start with a two-digit movie number from 01 to 36 are ignored.
	/// </summary>
	public void MarkPlayed(string topPath) {
		string name = Path.GetFileName(topPath);
		if (name.Length < 2 || !int.TryParse(name.AsSpan(0, 2), out int movie)
			|| movie is < 1 or > 36) {
			// Not a numbered movie.
			return;
		}

		// Re-read first so movies recorded elsewhere are kept.
		Reload();
		// File number 01 is stored as movie 0, the same range Reload accepts.
		if (!_seen.Add(movie - 1)) {
			// Already seen: nothing to save.
			return;
		}

		Log?.Invoke($"movies: {movie - 1} seen");
		// Without a profile directory the movie stays marked in memory only.
		if (_dir == null) {
			return;
		}

		try {
			Directory.CreateDirectory(_dir);
			// Sorted, so the saved list comes out in the same order every time.
			var record = new Record() {
				Seen = [..
					from m in _seen
					orderby m
					select m
				],
			};
			File.WriteAllText(Path.Combine(_dir, FileName),
				JsonSerializer.Serialize(record, Options));
		} catch (Exception e) {
			// Not worth failing the run over.
			Console.Error.WriteLine($"movies: not saved: {e.Message}");
		}
	}

	/// <summary>
	/// The movie buttons on the current page, each with the index of the cover item drawn
	/// at the same position, or -1 when there is none.
	/// </summary>
	private static List<(int Index, int Cover, int Movie)> Tiles(MenuEngine menu) {
		var tiles = new List<(int, int, int)>();
		var items = menu.Page!.Items;
		for (int i = 0; i < items.Count; i++) {
			int movie = -1;
			foreach (var action in items[i].Actions) {
				foreach ((int _, int call) in action.Calls) {
					if (MovieOfCall(call) >= 0) {
						// If an item has several movie calls, the last one wins.
						movie = MovieOfCall(call);
					}
				}
			}

			if (movie < 0) {
				continue;
			}

			// The cover is the first item at the same position whose widget is a cover model.
			int cover = -1;
			for (int j = 0; j < items.Count && cover < 0; j++) {
				if (items[j].X == items[i].X && items[j].Y == items[i].Y
					&& IsCover(menu, items[j])) {
					cover = j;
				}
			}

			tiles.Add((i, cover, movie));
		}

		return tiles;
	}

	private static bool IsCover(MenuEngine menu, MenuItem item) {
		foreach (var state in item.States) {
			if (state.WidgetIndex >= 0 &&
				menu.File.Widgets[state.WidgetIndex].ModelPath
					.Contains(@"\cover_", StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
		}

		return false;
	}

	public void OnPageEntered(MenuEngine menu, int page) {
		if (page is not (FirstPage or SecondPage)) {
			return;
		}

		// Entering a gallery page clears any pending return, so OnMovieDone does nothing until the
		// next OnCall.
		ReturnPage = -1;
		// Re-read on every entry: a game played in between may have seen more movies.
		Reload();
		int first = -1;
		foreach ((int index, int cover, int movie) in Tiles(menu)) {
			if (Open(movie)) {
				if (cover >= 0) {
					// Hiding the cover of an open movie lets its button show. For a locked movie
					// only the button is hidden and the cover stays.
					menu.SetState(cover, MenuState.Hidden);
				}

				first = first < 0 ? index : first;
			} else {
				menu.SetState(index, MenuState.Hidden);
			}
		}

		// Focus the first open movie.
		if (first >= 0) {
			menu.SetState(first, MenuState.Focused);
		}
	}

	public bool OnCall(MenuEngine menu, int call) {
		int page = menu.Page?.Index ?? -1;
		if (page is not (FirstPage or SecondPage)) {
			return false;
		}

		int movie = MovieOfCall(call);
		if (movie < 0) {
			return false;
		}

		if (!Open(movie)) {
			// Locked: the call is handled, but nothing plays.
			return true;
		}

		ReturnPage = page;
		Log?.Invoke($"movies: play {movie} ({FileOf(movie)}) from page {page}");
		Play?.Invoke(FileOf(movie));
		return true;
	}

	/// <summary>Call on every frame; fires once.</summary>
	public void OnMovieDone(MenuEngine menu) {
		if (ReturnPage < 0) {
			return;
		}

		int page = ReturnPage;
		// Cleared before Enter, so later frames return early.
		ReturnPage = -1;
		menu.Enter(page);
	}

	private sealed class Record {
		public List<int> Seen {
			get;
			set;
		} = [];
	}
}
