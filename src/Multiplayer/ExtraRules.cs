using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MphRecomp.Multiplayer;

// which extras this copy turns on: the extra pickups, the extra characters
// and the extra arenas
public sealed class ExtraRules
{
    /// <summary>
    /// A file lacking a property keeps its default of true.
    /// </summary>
    public Boolean Pickups { get; set; } = true;
    public Boolean Characters { get; set; } = true;

    // whether the arenas beyond the shared ones are on
    public Boolean Arenas { get; set; } = true;
    public const String FileName = "extra_rules.json";

    // pickups are what a character's rules may use, so the two are kept
    // consistent at the switches and when the file is read
    public void SetPickups(Boolean on)
    {
        Pickups = on;
        if (!on)
        {
            Characters = false;
        }
    }
    public void SetCharacters(Boolean on)
    {
        Characters = on;
        if (on)
        {
            Pickups = true;
        }
    }

    public void ApplyTo(MatchSettings s)
    {
        s.PirateBlaster = Pickups;
        // Properties set directly skip the two setters, so the && also keeps extra characters off
        // without pickups here.
        s.ExtraCharacters = Characters && Pickups;
    }

    public static ExtraRules Load(String? dir)
    {
        try
        {
            String? path = dir is null ? null : Path.Combine(dir, FileName);
            if (path is not null && File.Exists(path))
            {
                // A file holding JSON null also gives the defaults.
                ExtraRules loaded = JsonSerializer.Deserialize<ExtraRules>(File.ReadAllText(path))
                    ?? new();
                // A file saying characters on and pickups off loads with characters off, keeping
                // the rule that characters need pickups.
                loaded.Characters &= loaded.Pickups;
                return loaded;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            Console.Error.WriteLine("multiplayer: " + FileName + " not read: " + ex.Message);
        }
        // A null directory, a missing file or a failed read gives the defaults.
        return new();
    }
    public void Save(String? dir)
    {
        if (dir is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            Console.Error.WriteLine("multiplayer: " + FileName + " not saved: " + ex.Message);
        }
    }
}
