using System.Net.Http.Headers;

namespace MphRecomp.Online;

/// <summary>
/// Replay files between friends.
/// </summary>
public static class ReplayMail
{
    /// <summary>
    /// Ceiling for a shared replay: 16 × 1024 × 1024 = 16,777,216 bytes. Sending checks it before
    /// the server is asked, and fetching checks it while reading.
    /// </summary>
    private const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>
    /// One client serves every transfer. The two-minute timeout covers a whole request, body
    /// included.
    /// </summary>
    private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>Whether this server delivers files at all — 0.9 and up.</summary>
    public static bool Supported(OnlineClient client) => client.ServerAtLeast("0.9.0");

    /// <summary>The web address of a server, from its websocket address.</summary>
    public static Uri HttpBase(Uri ws) => new UriBuilder(ws)
    {
        Scheme = ws.Scheme == "wss" ? "https" : "http",
        Path = "/",
        Port = ws.IsDefaultPort ? -1 : ws.Port,
    }.Uri;

    /// <summary>
    /// The id and ticket are escaped, so a slash, '?' or '&amp;' in them can't change the path or
    /// add query parameters.
    /// </summary>
    private static Uri FileUri(Uri ws, string id, string ticket) =>
        new Uri(HttpBase(ws), "v1/replays/" + Uri.EscapeDataString(id) + "?t=" + Uri.EscapeDataString(ticket));

    /// <summary>Send a replay to <paramref name="friends"/>.</summary>
    public static async Task<ReplaySendMsg> SendAsync(OnlineClient client, Uri server,
        byte[] file, IEnumerable<string> friends, string title, string mode, string arena,
        int seconds, long recorded, CancellationToken ct = default)
    {
        // Checked before the request goes out, so the server is never asked to take a file that
        // would be refused here.
        if (file.Length > MaxBytes)
        {
            throw new OnlineException("too_big", "the replay is too big to share");
        }
        var ask = new ReplaySendReq
        {
            To = new List<string>(friends),
            Bytes = file.Length,
            Title = title,
            Mode = mode,
            Arena = arena,
            Seconds = seconds,
            Recorded = recorded,
        };
        var reply = await client.RequestAsync<ReplaySendMsg>(ask, ct);
        // An empty id means there is nowhere to upload to, so the reply is handed back and no file
        // is sent.
        if (reply.ReplayId.Length == 0)
        {
            return reply;
        }
        using var body = new ByteArrayContent(file);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The upload goes to the server's web address, authorised by the ticket from the reply.
        using var response = await s_http.PutAsync(FileUri(server, reply.ReplayId, reply.Ticket), body, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new OnlineException("upload_failed",
                $"the server didn't take the file ({(int)response.StatusCode})");
        }
        return reply;
    }

    /// <summary>The replays people have sent this player that are still there to fetch.</summary>
    public static async Task<ReplaysMsg> WaitingAsync(OnlineClient client,
        CancellationToken ct = default) =>
        await client.RequestAsync<ReplaysMsg>(new ReplaysReq(), ct);

    /// <summary>
    /// Fetch one of them. The bytes are returned as sent — this doesn't look at them, on
    /// purpose: what's in the file is the only thing that knows what it is.
    /// </summary>
    public static async Task<byte[]> DownloadAsync(OnlineClient client, Uri server,
        string id, CancellationToken ct = default)
    {
        var ticket = await client.RequestAsync<ReplayTicketMsg>(
            new ReplayFetchReq { ReplayId = id }, ct);
        // Only the headers are awaited, so the body isn't buffered in full before the ceiling
        // below can apply.
        using var response = await s_http.GetAsync(
            FileUri(server, ticket.ReplayId, ticket.Ticket), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new OnlineException("download_failed",
                $"the server didn't send the file ({(int)response.StatusCode})");
        }
        // Read it as it comes, to a ceiling: the number in the header is the sender's.
        await using var s = await response.Content.ReadAsStreamAsync(ct);
        var bytes = new MemoryStream();
        var buffer = new byte[65536];
        int n;
        while ((n = await s.ReadAsync(buffer, ct)) > 0)
        {
            bytes.Write(buffer, 0, n);
            // Checked after every write, so at most MaxBytes plus one 64 KiB chunk is ever held.
            if (bytes.Length > MaxBytes)
            {
                throw new OnlineException("too_big", "too big to be a replay");
            }
        }
        return bytes.ToArray();
    }

    /// <summary>"I have it - you can stop keeping it."</summary>
    public static async Task DropAsync(OnlineClient client, string id,
        CancellationToken ct = default) =>
        await client.RequestAsync<OkMsg>(new ReplayDropReq { ReplayId = id }, ct);

    /// <summary>Refuse these (or accept them again) for good.</summary>
    public static async Task SetBlockAsync(OnlineClient client, bool block,
        CancellationToken ct = default) =>
        await client.RequestAsync<OkMsg>(new ReplayBlockReq { Block = block }, ct);
}
