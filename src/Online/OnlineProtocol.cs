using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MphRecomp.Online;

/// <summary>Every message to or from the hub; a request carries the id its answer comes back with.</summary>
public abstract class OnlineMsg
{
    public int? Id { get; set; }
}

/// <summary>A refusal from the hub (its error code and text), or a failure on the way to it.</summary>
public sealed class OnlineException(string code, string text) : Exception(text)
{
    public string Code { get; } = code;
}

/// <summary>
/// The hub's wire: one JSON text message per WebSocket message, camel-cased, tagged with its class name in "type".
/// </summary>
public static class OnlineProtocol
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    static readonly Dictionary<string, Type> Types = typeof(OnlineMsg).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(OnlineMsg)) && !t.IsAbstract).ToDictionary(t => t.Name);

    /// <summary>What the hello signs: a fixed label, then the challenge's nonce.</summary>
    public static byte[] LoginPayload(byte[] nonce) => [.. "SecondHunt login v1|"u8, .. nonce];

    public static async Task SendAsync(WebSocket ws, OnlineMsg msg, CancellationToken ct)
    {
        JsonObject node = JsonSerializer.SerializeToNode(msg, msg.GetType(), Json)!.AsObject();
        node.Insert(0, "type", msg.GetType().Name);
        await ws.SendAsync(Encoding.UTF8.GetBytes(node.ToJsonString()), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>The next message, or null once the other side closes. A message of a type this game doesn't know is passed over.</summary>
    public static async Task<OnlineMsg?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        while (true)
        {
            var text = new ArrayBufferWriter<byte>();
            ValueWebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(text.GetMemory(4096), ct);
                if (r.MessageType == WebSocketMessageType.Close)
                    return null;
                text.Advance(r.Count);
            }
            while (!r.EndOfMessage);
            try
            {
                JsonNode? node = JsonNode.Parse(text.WrittenSpan);
                string type = (string?)node?["type"] ?? throw new OnlineException("bad_message", "a message without a type");
                if (Types.TryGetValue(type, out Type? t))
                    return (OnlineMsg)node!.Deserialize(t, Json)!;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
            {
                throw new OnlineException("bad_message", e.Message);
            }
        }
    }
}
