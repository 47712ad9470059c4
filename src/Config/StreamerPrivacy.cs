using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MphRecomp.Online;

namespace MphRecomp.Config;

/// Streamer mode: keep identifiers off the broadcast.
/// Each toggle stands alone: hide an address, hide a name, or hide a code, and your
/// backup code hides with it.
public static class StreamerPrivacy
{
    public static bool HideAddress { get; private set; }
    public static bool HideName { get; private set; }
    public static bool HideCode { get; private set; }
    public const string NameMask = "HUNTER";
    public const string CodeMask = "####-####-####";
    public const string AddressMask = "hidden";
    /// our own online name and tag, learned from the claim back.
    private static string s_onlineName;
    private static int s_onlineTag = -1;
    private static string s_code;
    public static void Apply(RecompSettings s)
    {
        HideAddress = !s.ShowAddress;
        HideName = !s.ShowName;
        HideCode = !s.ShowFriendCode;
        MphRead.GameState.HideLocalName = HideName;
    }
    /// learn everything that identifies us from the claim back.
    public static void SetOnline(string name, int tag, string code)
    {
        // a blank name becomes null, which Same never matches, so nothing is masked until a real
        // name arrives.
        s_onlineName = string.IsNullOrWhiteSpace(name) ? null : name;
        s_onlineTag = tag;
        SetOwnCode(code);
    }
    /// learn our own code so the backup-code box can be hidden too. empty proves nothing,
    /// so it keeps what it had.
    public static void SetOwnCode(string code)
    {
        if (!string.IsNullOrEmpty(code))
            s_code = code;
    }
    public static string Address(string address) => HideAddress ? AddressMask : address;
    public static string Code(string code) => HideCode && IsOwnCode(code) ? CodeMask : code;
    public static string Name(string name, bool mine) => HideName & mine ? NameMask : name;
    /// masks our own online name and tag; every other name is shown as usual.
    public static string Display(string name, int tag) => HideName && tag == s_onlineTag && Same(name, s_onlineName) ? NameMask : OnlineNames.Display(name, tag);
    private static bool Same(string a, string b) => b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// dashes and spaces are stripped only from the argument, so "1234-5678-9012" matches a stored
    /// "123456789012".
    /// </summary>
    public static bool IsOwnCode(string code) => s_code != null && code.Replace("-", "").Replace(" ", "") == s_code;
    /// <summary>
    /// the lookarounds stop a match inside a longer dotted run of digits, so "1.2.3.4.5" stays
    /// whole.
    /// </summary>
    private static readonly Regex s_ipv4 = new(@"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?::\d+)?(?![\d.])", RegexOptions.Compiled);
    /// replaces every IPv4 address (with optional port) in the text with the mask.
    public static string Scrub(string text) => HideAddress && text.Length > 6 ? s_ipv4.Replace(text, m => IsAddress(m.Value) ? AddressMask : m.Value) : text;
    private static bool IsAddress(string s)
    {
        foreach (string c in s.Split(':')[0].Split('.'))
            if (int.Parse(c, CultureInfo.InvariantCulture) > 255)
                return false;  // an octet over 255: not an address
        return true;
    }
    public static readonly string[] NameLockedLines = ["Your name is hidden", "for streaming. Turn", "SHOW NAME back on", "to edit it."];
    public const string NameLocked = "your name is hidden for streaming.\n\nturn show name back on in settings > game > streaming to edit it.";
    public const string CodeLocked = "your friend code is hidden for streaming, and your backup code with it.\n\nturn show friend code back on in settings > game > streaming to see or enter a backup code.";
    public const string AddressLocked = "ip addresses are hidden for streaming: turn show ip address back on in settings > game > streaming to type one.";
}
