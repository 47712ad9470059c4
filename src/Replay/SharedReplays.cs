using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using MphRecomp.Online;

namespace MphRecomp.Replay;

/// <summary>
/// Replays friends pass around on the same server that carries their
/// messages - the queue and the transfer live in
/// <see cref="ReplayMail"/> next to the mail. This holds
/// what's waiting in this game and takes them from it.
/// </summary>
public static class SharedReplays
{
    /// <summary>
    /// This file holds only the block setting, in the data folder.
    /// </summary>
    const string FileName = "shared_replays.json";

    /// <summary>
    /// Guards _waiting and _taking, which both the network thread and the game thread touch.
    /// </summary>
    readonly static object _lock = new();

    /// <summary>
    /// Offers from other people waiting to be taken. Guarded on read
    /// too: the wire callback adds on the network thread while the menu
    /// reads on the game's.
    /// </summary>
    public static IReadOnlyList<ReplayOffer> Waiting
    {
        // Returns a copy, so the caller can walk it while the network thread changes the list.
        get { lock (_lock) return _waiting.ToList(); }
    }
    static List<ReplayOffer> _waiting = new();
    static readonly HashSet<string> _taking = new();

    /// <summary>
    /// Null until Blocked or SetBlockAsync fills it. OnOffer reads it directly, so while it is null
    /// offers are added.
    /// </summary>
    static bool? _block;

    /// <summary>Raised when the waiting list or the block setting changes.</summary>
    public static event Action Changed;

    public static bool Blocked(string dataDir)
    {
        // The file is read once; later calls use the cached value.
        if (_block is { } cached) return cached;
        try
        {
            string path = dataDir == null ? null : Path.Combine(dataDir, FileName);
            _block = path != null && File.Exists(path)
                && JsonSerializer.Deserialize<Prefs>(File.ReadAllText(path)) is { Block: true };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, unreadable or malformed file counts as not blocked, and that answer is
            // cached too.
            _block = false;
        }
        return _block.Value;
    }

    public static async Task SetBlockAsync(string dataDir, bool block, OnlineClient client)
    {
        // Set before the write, so a failed save still applies for this run.
        _block = block;
        if (dataDir != null)
        {
            try { File.WriteAllText(Path.Combine(dataDir, FileName), JsonSerializer.Serialize(new Prefs { Block = block })); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Console.Error.WriteLine($"shared replays: setting not saved: {e.Message}"); }
        }
        // Blocking empties the local list before the server hears of it.
        if (block) lock (_lock) _waiting.Clear();
        Changed?.Invoke();
        if (client is { Connected: true, } c && ReplayMail.Supported(c))
        {
            await ReplayMail.SetBlockAsync(c, block);
            // Unblocking reloads the list, since offers were not kept while blocked.
            if (!block) await RefreshAsync(c);
        }
    }

    /// <summary>
    /// The first thing done with an open client: push this machine's
    /// block setting (<see cref="Blocked"/>) to the server, read the
    /// waiting list, and take this account's own offers
    /// (<see cref="TakeOwnAsync"/>) when <paramref name="server"/> and
    /// <paramref name="dataDir"/> are given for the download.
    /// </summary>
    public static async Task SyncAsync(OnlineClient client, string dataDir, Uri server = null)
    {
        // On a server without replay mail this does nothing.
        if (!ReplayMail.Supported(client)) return;
        try
        {
            // Pushed before reading, so the page's Block flag matches this machine.
            await ReplayMail.SetBlockAsync(client, Blocked(dataDir));
            var waiting = await RefreshAsync(client);
            if (waiting.Count > 0 && server != null && dataDir != null)
                await TakeOwnAsync(client, server, dataDir, waiting);
        }
        catch (OnlineException e) { Console.Error.WriteLine($"shared replays: {e.Message}"); }
    }

    /// <summary>
    /// Reads what's waiting and refreshes <see cref="Waiting"/> with the
    /// offers from others; returns this account's own offers.
    /// </summary>
    public static async Task<List<ReplayOffer>> RefreshAsync(OnlineClient client)
    {
        var page = await ReplayMail.WaitingAsync(client);
        // A blocked page empties the list; own offers never enter it.
        lock (_lock)
            _waiting = page.Block
                ? new()
                : page.Offers.Where(o => !o.Own).ToList();
        Changed?.Invoke();
        // Own offers are returned even when blocked.
        return page.Offers.Where(o => o.Own).ToList();
    }

    /// <summary>A pushed offer: an own one is taken at once when the
    /// client, server and data folder are given; another's is added to
    /// the waiting list, unless this game is set not to take them.</summary>
    public static void OnOffer(ReplayOfferEvent e, OnlineClient client = null, Uri server = null, string dataDir = null)
    {
        if (e.Offer.Own)
        {
            if (client != null && server != null && dataDir != null)
                _ = TakeOwnAsync(client, server, dataDir, new[] { e.Offer });
            return;
        }
        if (_block == true) return;
        lock (_lock)
        {
            // A repeated Id is ignored and raises no Changed.
            if (_waiting.Any(o => o.Id == e.Offer.Id)) return;
            _waiting.Add(e.Offer);
        }
        Changed?.Invoke();
    }

    static void Remove(string id)
    {
        lock (_lock) _waiting.RemoveAll(o => o.Id == id);
        Changed?.Invoke();
    }

    /// <summary>
    /// The transfer: the file is saved to the library first, then the
    /// offer is dropped on the server. A failed drop only leaves the
    /// offer on the server; the saved file stays.
    /// </summary>
    public static async Task<string> DownloadAsync(OnlineClient client, Uri server, string dataDir, ReplayOffer offer,
        CancellationToken ct = default)
    {
        // If the download or the save throws, the offer stays both on the server and in the list.
        var data = await ReplayMail.DownloadAsync(client, server, offer.Id, ct);
        string whose = offer.From.Name.Length > 0
            ? $"{offer.From.Name}#{offer.From.Tag}"
            : "a friend";
        string path = ReplayLibrary.SaveShared(dataDir, data, whose);
        // Any failure to drop, cancellation included, is only logged, and the saved path is still
        // returned.
        try { await ReplayMail.DropAsync(client, offer.Id, ct); }
        catch (Exception e) when (e is OnlineException or System.Net.WebSockets.WebSocketException
            or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            Console.Error.WriteLine($"shared replays: saved, not dropped: {e.Message}");
        }
        // Removed locally even when the drop failed.
        Remove(offer.Id);
        return path;
    }

    /// <summary>
    /// Taking this account's own offers: download each offer's file,
    /// save it, and drop it server-side.
    /// </summary>
    public static async Task TakeOwnAsync(OnlineClient client, Uri server, string dataDir, IEnumerable<ReplayOffer> offers)
    {
        // Ids are marked before the first await and cleared in finally, even on failure. offers is
        // walked three times, so pass a collection, not a lazy query.
        foreach (var offer in offers) lock (_lock) _taking.Add(offer.Id);
        try
        {
        // Offers are taken one at a time; a failure stops the loop and leaves the later offers on
        // the server.
        foreach (var offer in offers)
        {
            byte[] data = await ReplayMail.DownloadAsync(client, server, offer.Id);
            ReplayLibrary.SaveFork(dataDir, data);
            await ReplayMail.DropAsync(client, offer.Id);
        }
        }
        finally
        {
            lock (_lock) foreach (var offer in offers) _taking.Remove(offer.Id);
        }
    }

    /// <summary>
    /// The share screen's delete: drop the offer server-side and out of
    /// this game's waiting list.
    /// </summary>
    public static async Task DeleteAsync(OnlineClient client, ReplayOffer offer, CancellationToken ct = default)
    {
        // Dropped on the server first; if that throws, the offer stays in the list.
        await ReplayMail.DropAsync(client, offer.Id, ct);
        Remove(offer.Id);
    }

    /// <summary>
    /// Sends a replay to friends. The file's own fields give the title,
    /// mode, arena, length and date sent along with it.
    /// </summary>
    public static async Task<ReplaySendMsg> SendAsync(OnlineClient client, Uri server,
        string path, IEnumerable<string> friends, CancellationToken ct = default)
    {
        if (!ReplayMail.Supported(client))
            throw new OnlineException("old_server",
                "the server can't pass replays on yet");
        var data = await File.ReadAllBytesAsync(path, ct);
        var info = ReplayLibrary.Describe(path, false);
        // With no title, "Mode Arena" is sent instead.
        string title = info.Title.Length > 0 ? info.Title : $"{info.Mode} {info.Arena}";
        // A replay with no recorded date is sent with 0.
        long date = info.Recorded is { } d ? new DateTimeOffset(d).ToUnixTimeSeconds() : 0;
        return await ReplayMail.SendAsync(client, server, data, friends, title,
            info.Mode is { } m ? $"{m}" : "", info.Arena, info.Seconds, date, ct);
    }

    /// <summary>
    /// Unknown reason codes are shown raw after the name.
    /// </summary>
    public static string Why(ReplayRefusal r, string who) => r.Reason switch
    {
        "not_friend" => $"{who} isn't your friend",
        "blocked" => $"{who} can't get replays from you",
        "blocks_replays" => $"{who} doesn't take shared replays",
        "queue_full" => $"{who} has too many shared replays waiting",
        _ => $"{who}: {r.Reason}",
    };

    sealed class Prefs
    {
        public bool Block { get; set; }
    }
}
