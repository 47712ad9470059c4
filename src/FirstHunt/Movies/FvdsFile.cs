/*
 * Parses a movie file into its header fields and a list of per-frame offsets into the same byte
 * array, decoding none of it. A 36-byte header starts with FVDS and gives width, height, a 16.16
 * frame rate and an audio rate. Chunks follow back to back, each with a size word that counts the
 * bytes after its 16-byte head. Inside each chunk come the video length, the video bytes, the
 * audio length and the audio bytes, and these must end exactly where the chunk ends.
 */
using System.Buffers.Binary;

namespace MphRecomp.FirstHunt.Movies
{
    /// <summary>A First Hunt movie as the cart plays it: a header, then a chunk a frame.</summary>
    public sealed class FvdsFile
    {
        public readonly struct Frame
        {
            public readonly int VideoOffset;
            public readonly int VideoLength;
            public readonly int AudioOffset;
            public readonly int AudioLength;

            public Frame(int videoOffset, int videoLength, int audioOffset, int audioLength)
            {
                VideoOffset = videoOffset;
                VideoLength = videoLength;
                AudioOffset = audioOffset;
                AudioLength = audioLength;
            }
        }

        /// <summary>
        /// The whole file; every Frame offset indexes into it.
        /// </summary>
        public byte[] Data { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>Frames a second, in 16.16.</summary>
        public int Fps16 { get; }
        public int AudioRate { get; }
        public IReadOnlyList<Frame> Frames { get; }
        /// <summary>
        /// For example 0xF0000 is 15 frames a second.
        /// </summary>
        public double FramesPerSecond => Fps16 / 65536.0;

        private FvdsFile(byte[] data, int width, int height, int fps16, int audioRate, List<Frame> frames)
        {
            Data = data;
            Width = width;
            Height = height;
            Fps16 = fps16;
            AudioRate = audioRate;
            Frames = frames;
        }

        /// <summary>Null on anything that is not a well-formed movie of 256 by 192.</summary>
        public static FvdsFile Read(byte[] data)
        {
            int U(int at) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
            // The magic and a complete header are checked before any field is read.
            if (data.Length < 36 || data[0] != 'F' || data[1] != 'V' || data[2] != 'D' || data[3] != 'S')
            {
                return null;
            }
            int width = U(8), height = U(12);
            if (width != 256 || height != 192)
            {
                return null;
            }
            var frames = new List<Frame>();
            // Stops when fewer than 24 bytes remain, too few for a chunk's head and its two length
            // words; the bytes left over are ignored.
            for (int at = 36; at + 24 <= data.Length;)
            {
                int chunk = U(at);
                // A zero size ends the list, and anything after it is ignored.
                if (chunk == 0)
                {
                    break;
                }
                int next = at + 16 + chunk;
                int headerBytes = U(at + 16);
                int frameAt = at + 20;
                // Rejects chunks that overrun the file or whose video part leaves no room for the
                // audio length word; a video part under 8 bytes could not hold the codec's two
                // length words.
                if (chunk < 8 || next > data.Length || headerBytes < 8 || frameAt + headerBytes + 4 > next)
                {
                    return null;
                }
                int audio = U(frameAt + headerBytes);
                int videoAt = frameAt + headerBytes + 4;
                // The audio must fill the chunk exactly. A chunk at 36 with size 100 ends at 152,
                // so the two length words plus the video and audio bytes must add up to 100.
                if (audio < 0 || videoAt + audio != next)
                {
                    return null;
                }
                // VideoOffset points at the video length word's successor bytes, AudioOffset just
                // past the audio length word.
                frames.Add(new Frame(frameAt, headerBytes, videoAt, audio));
                at = next;
            }
            // The frame rate and audio rate are passed through unchecked; the player supplies
            // defaults when they are zero.
            return new FvdsFile(data, width, height, U(16), U(20), frames);
        }
    }
}
