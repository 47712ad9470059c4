/*
 * Writes one text file per role into the folder named by the GAPTRACE environment variable, with a
 * line per loaded player for each fixed frame. Open returns null when the variable is unset, so
 * callers hold a possibly null tracer; Step adds lines and Dispose closes the file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net;

// GAPTRACE=<folder>: each instance's player positions per fixed frame, one line per known player,
// fixed-point decimal.
public sealed class GapTrace : IDisposable
{
  public static string Folder
  {
    // An empty value counts as unset.
    get { string p = Environment.GetEnvironmentVariable("GAPTRACE"); return p is { Length: > 0 } ? p : null; }
  }

  private readonly StreamWriter _out;
  private readonly StringBuilder _line = new();
  /// <summary>
  /// The file is overwritten on each open, and with AutoFlush off lines are buffered until the
  /// writer flushes or is disposed.
  /// </summary>
  private GapTrace(string path) { _out = new StreamWriter(path, false, Encoding.ASCII) { AutoFlush = false }; }

  // Null when GAPTRACE is off
  public static GapTrace Open(string role)
  {
    string dir = Folder;
    if (dir == null)
    {
      return null;
    }
    Directory.CreateDirectory(dir);
    return new GapTrace(Path.Combine(dir, role + ".txt"));
  }

  /// <summary>
  /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000, a timestamp of
  /// 25,000,000 gives 2500 ms.
  /// </summary>
  public static double NowMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

  public void Step(long frame, int local)
  {
    double t = NowMs;
    // What the instance knows of each player: only slots that have started loading
    for (int i = 0; i < PlayerEntity.MaxPlayers; i++)
    {
      var p = PlayerEntity.Players[i];
      if (!p.LoadFlags.TestFlag(LoadFlags.LoadStarted))
      {
        continue;
      }
      // S when there is no local seat, O for the instance's own slot, D for any other slot.
      char kind = local < 0 ? 'S' : i == local ? 'O' : 'D';
      bool alive = p.Health > 0 && p.LoadFlags.TestFlag(LoadFlags.Linked);
      _line.Clear();
      // Fields: time in ms, frame, kind, slot, X Y Z, alive flag, bot flag.
      _line.Append(t.ToString("0.000", CultureInfo.InvariantCulture)).Append(' ').Append(frame).Append(' ')
        .Append(kind).Append(' ').Append(i).Append(' ')
        .Append(p.Position.X.ToString("0.0000", CultureInfo.InvariantCulture)).Append(' ')
        .Append(p.Position.Y.ToString("0.0000", CultureInfo.InvariantCulture)).Append(' ')
        .Append(p.Position.Z.ToString("0.0000", CultureInfo.InvariantCulture)).Append(' ')
        .Append(alive ? '1' : '0').Append(' ').Append(p.IsBot ? '1' : '0');
      _out.WriteLine(_line);
    }
  }

  public void Dispose() { _out.Dispose(); }
}
