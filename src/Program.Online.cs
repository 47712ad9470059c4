using MphRecomp.Online;
using MphRecomp.Online.Voice;
using Stubs;

namespace MphRecomp;

internal static partial class Program
{
    /// <summary>The microphone stand-in's recording and the speakers stand-in's output, in the data folder.</summary>
    public const string VoiceInFile = "voice_in.wav", VoiceOutFile = "voice_out.wav";

    /// <summary>The push-to-talk key: voice chat's talk line is held from a `Talk down` line to a `Talk up` line.</summary>
    internal static bool Talk(WindowInput input)
    {
        if (input.Key is not ("Talk down" or "Talk up"))
            return false;
        VoiceChat.HoldToTalk(input.Key == "Talk down");
        return true;
    }

    /// <summary>
    /// The hub and the relay stand-ins, both on 127.0.0.1 at the port given (the hub's WebSocket and replay mail on TCP,
    /// the relay on UDP), until the input ends: prints the address to put in the settings' Hub.
    /// </summary>
    internal static int RunHub(string port, TextReader input, TextWriter output)
    {
        if (!ushort.TryParse(port, out ushort number))
        {
            output.WriteLine($"no port: {port}");
            return 1;
        }
        using var relay = RelayStandin.Start(number);
        HubStandin hub = HubStandin.Start(number, relay);
        output.WriteLine($"hub: {hub.Uri} (the settings' Hub), relay: {relay.EndPoint}");
        output.Flush();
        while (input.ReadLine() != null)
        {
        }
        hub.DisposeAsync().AsTask().Wait();
        return 0;
    }

    /// <summary>
    /// Voice chat beside the online matches: the microphone and speakers (their stand-ins on the data folder's files),
    /// the profile's voice settings and mutes, and the follower that keeps a chat on whichever online match is open.
    /// </summary>
    internal static void StartVoice(string dataDir)
    {
        VoiceDevices.Capture = () => new WavVoiceCapture(Path.Combine(dataDir, VoiceInFile));
        VoiceDevices.Playback = () => new WavVoicePlayback(Path.Combine(dataDir, VoiceOutFile));
        VoiceDevices.Log = Console.Error.WriteLine;
        VoiceSettings.Use(dataDir);
        PlayerMutes.Use(dataDir);
        VoiceChat.Start();
    }
}
