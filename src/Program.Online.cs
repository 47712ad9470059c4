using MphRecomp.Online;
using MphRecomp.Online.Voice;
using Stubs;

namespace MphRecomp;

internal static partial class Program
{
    /// <summary>The microphone stand-in's recording and the speakers stand-in's output, in the data folder.</summary>
    public const string VoiceInFile = "voice_in.wav", VoiceOutFile = "voice_out.wav";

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
