/*
 * Defines a movie player's view: top and bottom frames as byte arrays, start and finish flags,
 * audio format, and audio read into a caller's span.
 */
using MphRead.Formats;
using System;

namespace MphRecomp.Media {
    public interface IMoviePlayback {
        string Name { get; }

        bool DualScreen { get; }

        byte[] TopFrame { get; }

        byte[] BottomFrame { get; }

        int FrameVersion { get; }

        bool Started { get; }

        bool Finished { get; }

        int AudioSampleRate { get; }

        int AudioChannels { get; }

        /// <summary>
        /// Has a default body returning null, so implementers may omit it.
        /// </summary>
        int? DsVolume => null;

        int ReadAudio(Span<short> destination);
    }
}
