using MphRecomp.Mods;
using MphRecomp.Online;
using MphRecomp.Replay;

namespace MphRecomp.Frontend;

/// <summary>
/// The replay library in the menus' pop-up: one replay at a time, newest first (left and right step through them),
/// YES takes it to what can be done with it (left and right step through those, YES does it, NO goes back), NO closes.
/// Sharing sends it through the hub to a friend code typed on the menus' keyboard while the player is signed in, else
/// copies it to share/; a new name is typed there too.
/// </summary>
public sealed class ReplayScreen(MenuPopup popup, string dataDir, MultiplayerMenu keyboard, MenuEngine menu, OnlineScreen? online = null)
{
    private const int Play = 0, PinOrUnpin = 1, Rename = 2, Delete = 3, Share = 4, Import = 5, Choices = 6;
    private const int NameMax = 32;

    private IReadOnlyList<ReplayInfo> _list = [];
    private int _at, _choice;

    public void Open()
    {
        _list = ReplayLibrary.List(dataDir);
        _at = Math.Min(_at, Math.Max(0, _list.Count - 1));
        if (_list.Count == 0)
            popup.Ask("no replays yet.\n\nimport one?", yes => { if (yes) Do(Import); });
        else
            popup.Ask(Entry(), new MenuPopup.Body { Step = d => { _at = (_at + d + _list.Count) % _list.Count; popup.SetText(Entry()); } },
                yes => { if (yes) Choose(); });
    }

    private string Entry()
    {
        ReplayInfo r = _list[_at];
        return $"replay {_at + 1} of {_list.Count}: {r.Title}\n{r.Arena}, {r.Seconds} s, {r.Recorded:yyyy-MM-dd HH:mm}" +
            (r.Pinned ? ", pinned" : "") + (r.Refused != null ? $"\nrefused: {r.Refused}" : "");
    }

    private void Choose()
    {
        _choice = Play;
        popup.Ask(Choice(), new MenuPopup.Body { Step = d => { _choice = (_choice + d + Choices) % Choices; popup.SetText(Choice()); } },
            yes => { if (yes) Do(_choice); else Open(); });
    }

    private string Choice() => _list[_at].Title + ":\n" + _choice switch
    {
        Play => "play it back?",
        PinOrUnpin => _list[_at].Pinned ? "unpin it?" : "pin it?",
        Rename => "rename it?",
        Delete => "delete it?",
        Share => online?.SignedIn != null ? "send it to a friend?" : "share a copy?",
        _ => "import a replay?",
    };

    private void Do(int choice) => Refusing(() =>
    {
        ReplayInfo? r = _list.Count > 0 ? _list[_at] : null;
        switch (choice)
        {
            case Play:
                popup.Inform(PlayBack(r!), Open);
                return;
            case PinOrUnpin:
                if (r!.Pinned)
                    ReplayLibrary.Unpin(dataDir, r.Path);
                else
                    ReplayLibrary.Pin(dataDir, r.Path);
                break;
            case Rename:
                TypeName(r!);
                return;
            case Delete:
                ReplayLibrary.Delete(r!.Path);
                break;
            case Share when online?.SignedIn is { } hub:
                Send(r!, hub.Client, hub.Hub);
                return;
            case Share:
                popup.Inform($"a copy is in {ReplayShare.ShareCopy(r!.Path, Path.Combine(dataDir, "share"))}", Open);
                return;
            default:
                PickImport();
                return;
        }
        Open();
    });

    /// <summary>Sends the replay through the hub to the friend code the player types.</summary>
    private void Send(ReplayInfo r, OnlineClient client, Uri hub)
    {
        Type("", FriendCodes.Length + 2, "this version can't take a typed friend code.", typed =>
        {
            if (FriendCodes.Parse(typed) is not { } code)
            {
                popup.Inform($"\"{typed}\" isn't a friend code.", Open);
                return;
            }
            try
            {
                ReplaySendMsg sent = SharedReplays.SendAsync(client, hub, r.Path, [code]).GetAwaiter().GetResult();
                popup.Inform(sent.Refused.Count > 0 ? SharedReplays.Why(sent.Refused[0], FriendCodes.Format(code))
                    : $"sent to {FriendCodes.Format(code)}.", Open);
            }
            catch (OnlineException e)
            {
                popup.Inform($"not sent: {e.Message}", Open);
            }
        });
    }

    /// <summary>Does it; a file that can't be read, written or taken shows why, then the list again.</summary>
    private void Refusing(Action act)
    {
        try
        {
            act();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            popup.Inform($"REFUSED: {e.Message}", Open);
        }
    }

    /// <summary>
    /// The replay played back through the game with the mods it was recorded with (the frontend's own are put back
    /// after), and ReplayVerify's verdict; one the library already refuses is not played, and one that drifts is
    /// remembered as refused.
    /// </summary>
    private string PlayBack(ReplayInfo r)
    {
        if (r.Refused != null)
            return $"REFUSED: {r.Refused}";
        ReplayFile file = ReplayFile.Load(r.Path);
        ReplayVerify.Result result;
        LiveMods.Attach(dataDir, "replay", Console.Error.WriteLine);
        try
        {
            LiveMods.StartMatch(file, out _);
            result = ReplayVerify.Run(file, started: LiveMods.MatchSetup);
        }
        finally
        {
            LiveMods.Attach(dataDir, null, Console.Error.WriteLine);
        }
        if (result.FailedAt >= 0)
            ReplayVerdict.MarkFailed(r.Path, file, result.FailedAt);
        return result.Verdict;
    }

    /// <summary>Renames the replay to the name the player types over its title (the keyboard refuses an empty one).</summary>
    private void TypeName(ReplayInfo r) => Type(r.Title, NameMax, "this version can't type names.", name =>
    {
        ReplayLibrary.RenameAndKeep(dataDir, r.Path, name);
        Open();
    });

    /// <summary>
    /// Types a line on the menus' keyboard from this start text, then back on the replay screen does what it says
    /// with it, or on a cancel shows the list again; without the keyboard, says so.
    /// </summary>
    private void Type(string start, int max, string cannot, Action<string> then)
    {
        if (!keyboard.TypingPage(MultiplayerMenu.NamePage))
            popup.Inform(cannot, Open);
        else
            keyboard.EditText(menu, start, max, menu.Page!.Index, typed => { if (typed == null) Open(); else Refusing(() => then(typed)); });
    }

    private void PickImport()
    {
        if (ImportHost.Pick == null)
        {
            popup.Inform("this version can't open files.", Open);
            return;
        }
        ImportHost.Pick(new ImportPickRequest(ImportPickKind.Replay, "mph", "REPLAY", [ReplayLibrary.Extension]), picked => Refusing(() =>
        {
            if (picked != null)
            {
                using Stream stream = ImportHost.Open(picked.Token) ?? throw new FileNotFoundException($"can't open {picked.Name}");
                ReplayShare.Import(dataDir, stream);
            }
            Open();
        }));
    }
}
