namespace MphRecomp.Online;

// the device tag: a hash of the OS installation id, so the hub can tell that two logins came from
// the same computer. There's no serial or MAC anywhere here.
public static class DeviceTag
{
    public static string Current
    {
        get
        {
            if (_current == null && !_looked)
            {
                // This is set before reading, so a machine with no id is looked up only once and
                // Current stays "" after that.
                _looked = true;
                _current = Hash(ReadSystemId());
            }
            return _current ?? "";
        }
    }

    public static void SetRawId(string raw)
    {
        // An id given here wins, and the system is never read afterwards.
        _looked = true;
        _current = Hash(raw);
    }

    public static string Hash(string? raw)
    {
        raw = raw?.Trim().ToLowerInvariant();
        // Trimming drops the newline that machine-id ends with. An id of only zeros and dashes
        // counts as none, since every such machine would share one tag.
        if (string.IsNullOrEmpty(raw) || raw.Trim('0', '-').Length == 0)
            return null;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("SecondHunt device v1|" + raw))).ToLowerInvariant();
    }

    private static string ReadSystemId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            if (OperatingSystem.IsLinux() && !OperatingSystem.IsAndroid())
                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : null;
        }
        // a locked-down machine answers with none of this: then there's no id to vouch with
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return null;
    }

    private static string _current;
    private static bool _looked;
}
