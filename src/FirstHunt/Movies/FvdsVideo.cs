/*
 * Decodes one video packet into a 256 by 192 picture of 15-bit pixels, using the previous picture
 * as the reference for copies, moves and deltas. Each packet holds three streams read side by
 * side: motion bytes, colour halfwords, and 32-bit words of flag bits that steer the decoding. The
 * picture is cut into 8 by 8 blocks in raster order. For each block, Block reads flags to copy it,
 * split it in half and recurse, or draw it with a fill, blend, delta or palette method. Two
 * buffers alternate: the new picture is written into one while the other holds the reference, and
 * they swap only after a packet decodes without running out of any stream.
 */
using System.Buffers.Binary;

namespace MphRecomp.FirstHunt.Movies
{
    /// <summary>The movie codec: a tree of blocks over two 15-bit frame buffers, each
    /// block copied, moved, shifted, filled, blended or drawn from a small palette.</summary>
    public sealed class FvdsVideo
    {
        public const int Width = 256;
        public const int Height = 192;
        /// <summary>
        /// 4096 pixels, sixteen rows, on each side of the picture in both buffers; motion reaches
        /// at most 8 rows out, so reads past the top or bottom stay within the array.
        /// </summary>
        private const int Guard = 4096;

        /// <summary>
        /// The last picture that decoded cleanly, without the guard rows.
        /// </summary>
        public System.ReadOnlySpan<ushort> Frame => _buffers[_shown].AsSpan(Guard, Width * Height);

        /// <summary>
        /// Index of the buffer Frame shows; _current is the one the next packet writes.
        /// </summary>
        private int _shown;

        /// <summary>
        /// Blanks both pictures and restores the buffer roles a new instance starts with.
        /// </summary>
        public void Reset()
        {
            Array.Clear(_buffers[0]);
            Array.Clear(_buffers[1]);
            _current = 1;
            _shown = 0;
        }

        // A pixel's bits without the low bits of green and blue, and those two bits
        // alone: summed under the mask and halved, one channel does not carry into the next.
        private const int Mask = 0x7BDF, Lsb = 0x420;
        // the same for two pixels packed in a word
        private const uint Mask2 = 2078243807u, Lsb2 = 0x4200420;

        private readonly ushort[][] _buffers = { new ushort[Guard + Width * Height + Guard], new ushort[Guard + Width * Height + Guard] };
        private int _current = 1;
        private ushort[] _p;
        /// <summary>
        /// _p is the reference picture and _c the one being written, picked afresh by each Decode.
        /// </summary>
        private ushort[] _c;
        /// <summary>
        /// Two colours read from the stream and the two between them, filled by Palette.
        /// </summary>
        private readonly ushort[] _palette = new ushort[4];
        // three streams: motion bytes, colour halfwords, and words of flag bits
        private byte[] _data;
        private int _bytePos;
        private int _byteEnd;
        private int _halfPos;
        private int _halfEnd;
        private int _wordPos;
        private int _wordEnd;
        private uint _bits;
        /// <summary>
        /// The flag word being consumed and how many of its bits remain.
        /// </summary>
        private int _bitCount;

        /// <summary>Decodes a frame into the back buffer and shows it.</summary>
        /// <returns>Whether the frame decoded cleanly; if not, the picture shown stays.</returns>
        public bool Decode(byte[] data, int offset, int length)
        {
            if (length < 8)
            {
                return false;
            }
            // The packet starts with the byte lengths of the motion stream and of the colour
            // stream; the flag words take the rest.
            int codeLen = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
            int halfLen = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 4));
            if (codeLen < 0 || halfLen < 0 || 8L + codeLen + halfLen > length)
            {
                return false;
            }
            _data = data;
            _bytePos = offset + 8;
            _byteEnd = _bytePos + codeLen;
            _halfPos = _byteEnd;
            // An odd colour length drops its last byte, and the flag stream is cut to whole words.
            // At offset 100 with length 60, codeLen 10 and halfLen 7, motion bytes span 108 to
            // 118, colours 118 to 124, and flags 125 to 157.
            _halfEnd = _halfPos + (halfLen & ~1);
            _wordPos = _byteEnd + halfLen;
            _wordEnd = _wordPos + ((offset + length - _wordPos) & ~3);
            _bitCount = 0;
            _p = _buffers[_current ^ 1];
            _c = _buffers[_current];
            // A stream underrun throws IndexOutOfRangeException, and a copy or span that reaches
            // outside a buffer throws an ArgumentException; the handler below catches both.
            try
            {
                // The first flag bit is read and not used before the first block.
                Bit();
                // There are 32 blocks across and 24 down, each reading its flags from the shared
                // streams in this order.
                for (int y = 0; y < Height; y += 8)
                {
                    for (int x = 0; x < Width; x += 8)
                    {
                        Block(x, y, 8, 8);
                    }
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
            {
                // a packet the cart would not have written: the picture underneath stays
                return false;
            }
            // Only now does the new picture become visible and the buffers swap roles; after a
            // failure the partial picture stays in the back buffer until the next packet
            // overwrites it.
            _shown = _current;
            _current ^= 1;
            return true;
        }

        // one word of flags per 32 reads, high bit first; an underrun throws
        private bool Bit()
        {
            if (_bitCount == 0)
            {
                if (_wordPos + 4 > _wordEnd)
                {
                    throw new IndexOutOfRangeException();
                }
                // Words are little-endian, and their bits come out from bit 31 down.
                _bits = BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(_wordPos));
                _wordPos += 4;
                _bitCount = 32;
            }
            _bitCount -= 1;
            return ((_bits >> _bitCount) & 1) != 0;
        }

        private ushort Half()
        {
            if (_halfPos + 2 > _halfEnd)
            {
                throw new IndexOutOfRangeException();
            }
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_halfPos));
            _halfPos += 2;
            return value;
        }

        /// <returns>(Dx, Dy).</returns>
        private (int, int) Motion()
        {
            if (_bytePos >= _byteEnd)
            {
                throw new IndexOutOfRangeException();
            }
            byte m = _data[_bytePos++];
            // The low nibble is dx and the high nibble dy, each biased by 8 into -8..7: 0x9A gives
            // dx 2, dy 1.
            return ((m & 0xF) - 8, (m >> 4) - 8);
        }

        // the guard above and below the picture takes what motion carries over its edge
        private static int Index(int x, int y) => Guard + y * Width + x;

        private void Copy(int x, int y, int w, int h, int dx, int dy)
        {
            for (int j = 0; j < h; j++)
            {
                // Rows are copied one at a time; a dx past the left or right edge reads from the
                // end of the neighbouring row, since Index is linear.
                Array.Copy(_p, Index(x + dx, y + dy + j), _c, Index(x, y + j), w);
            }
        }

        private void MotionDelta(int x, int y, int w, int h)
        {
            var (dx, dy) = Motion();
            // One colour halfword is added to every pixel of the moved block.
            uint half = Half();
            ushort[] src = _p, dst = _c;
            for (int j = 0; j < h; j++)
            {
                int s = Index(x + dx, y + dy + j), d = Index(x, y + j);
                if (w == 1)
                {
                    dst[d] = (ushort)(src[s] + half);
                    continue;
                }
                for (int i = 0; i < w; i += 2)
                {
                    // Two pixels are summed in one 32-bit add with the halfword in both halves;
                    // widths other than 1 are even here. Adding 0x421, for example, raises each
                    // channel by one.
                    uint add = (uint)(src[s + i] | (src[s + i + 1] << 16)) + half * 0x10001;
                    dst[d + i] = (ushort)add;
                    dst[d + i + 1] = (ushort)(add >> 16);
                }
            }
        }

        private void Fill(int x, int y, int w, int h, ushort colour)
        {
            for (int j = 0; j < h; j++)
            {
                _c.AsSpan(Index(x, y + j), w).Fill(colour);
            }
        }

        // the inside filled, the edges blended with the neighbouring pixels
        private void FlatBlend(int x, int y, int w, int h, ushort colour)
        {
            var dst = _c;
            for (int j = 2; j < h; j++)
            {
                // Rows from 2 down and columns from 2 across take the colour directly; the first
                // two rows and columns are left to the edge passes below.
                dst.AsSpan(Index(x + 2, y + j), w - 2).Fill(colour);
            }
            uint p = (uint)(colour + (colour << 16));
            uint evenLsb = p & Mask2, evenMask = p & Lsb2;
            // Blends along one line across the edge: p0 is the block's edge pixel, pm the pixel
            // just outside it above or to the left, and p1 the next pixel inside. p0 gets the mean
            // of the colour and pm, pm the mean of its old value and p0, and p1 the mean of p0 and
            // the colour; even picks whose green and blue low bits are kept.
            void Triple(int p0, int pm, int p1, bool even)
            {
                ushort raw = dst[pm];
                uint m = (uint)(raw & Mask), l = (uint)(raw & Lsb);
                uint rowLsb = (even ? l : evenMask) | (evenLsb + m) >> 1;
                dst[p0] = (ushort)rowLsb;
                rowLsb &= Mask2;
                uint rowMask = even ? evenMask : l;
                dst[pm] = (ushort)(rowMask | (rowLsb + m) >> 1);
                dst[p1] = (ushort)(rowMask | (rowLsb + evenLsb) >> 1);
            }
            // The top edge goes first; the left edge pass then rewrites the pixels the two passes
            // share near the corner.
            for (int i = 0; i < w; i++)
            {
                Triple(Index(x + i, y), Index(x + i, y - 1), Index(x + i, y + 1), (i & 1) == 0);
            }
            for (int j = 0; j < h; j++)
            {
                Triple(Index(x, y + j), Index(x - 1, y + j), Index(x + 1, y + j), (j & 1) == 0);
            }
        }

        // two values a third apart, a channel at a time
        private static int Third(int a, int b)
        {
            int c = 0;
            // Works through blue, green, then red, each rounded to the nearest: channels 30 and 0
            // give 20.
            for (int s = 10; s >= 0; s -= 5)
            {
                int x = (a >> s) & 0x1F, y = (b >> s) & 0x1F;
                c = (c << 5) | ((2 * x + y + 1) / 3);
            }
            return c;
        }

        private uint Palette()
        {
            ushort a = Half(), b = Half();
            _palette[0] = a;
            _palette[1] = b;
            _palette[2] = (ushort)Third(a, b);
            _palette[3] = (ushort)Third(b, a);
            // Sixteen 2-bit palette indices; the first halfword read gives the low bits.
            return Half() | ((uint)Half() << 16);
        }

        private void Vq4(int x, int y)
        {
            uint table = Palette();
            for (int k = 0; k < 16; k++)
            {
                // Index k covers column k&3 and row k>>2, read from bits 2k and 2k+1: k 5 is the
                // pixel one right and one down.
                _c[Index(x + (k & 3), y + (k >> 2))] = _palette[(int)((table >> (k * 2)) & 3)];
            }
        }

        // The odd rows: each odd pixel drawn from the palette, each even one the
        // average of its left and right neighbours.
        private void VqUp(int x, int y)
        {
            uint table = Palette();
            var dst = _c;
            int k = 0;
            for (int j = 1; j < 8; j += 2)
            {
                // Starts from the pixel just left of the block, so the first even pixel blends
                // across the block's edge.
                int left = dst[Index(x - 1, y + j)];
                for (int i = 0; i < 4; i++)
                {
                    int drawn = _palette[(int)((table >> (k++ * 2)) & 3)];
                    dst[Index(x + 2 * i + 1, y + j)] = (ushort)drawn;
                    // The even pixel keeps the drawn pixel's low green and blue bits.
                    dst[Index(x + 2 * i, y + j)] = (ushort)(((left & Mask) + (drawn & Mask)) / 2 | drawn & Lsb);
                    left = drawn;
                }
            }
            // the even rows, a pair of pixels at a time, bottom up: the average of the
            // pairs below and above
            for (int i = 0; i < 8; i += 2)
            {
                for (int j = 6; j >= 0; j -= 2)
                {
                    // For j of 0, row j-1 is the row just above the block; every other row read is
                    // an odd row drawn above, so the order of these passes changes nothing.
                    int below = Index(x + i, y + j + 1), above = Index(x + i, y + j - 1);
                    uint dl = dst[below] | ((uint)dst[below + 1] << 16);
                    uint ul = dst[above] | ((uint)dst[above + 1] << 16);
                    // The low green and blue bits are taken from the pair below.
                    uint sum = ((dl & Mask2) + (ul & Mask2)) / 2 | dl & Lsb2;
                    int cell = Index(x + i, y + j);
                    dst[cell] = (ushort)sum;
                    dst[cell + 1] = (ushort)(sum >> 16);
                }
            }
        }

        private void Split(int x, int y, int w, int h, bool vertical)
        {
            // Vertical halves the width, otherwise the height halves; the first half is decoded
            // before the second, from the same streams.
            if (vertical)
            {
                Block(x, y, w / 2, h);
                Block(x + w / 2, y, w / 2, h);
            }
            else
            {
                Block(x, y, w, h / 2);
                Block(x, y + h / 2, w, h / 2);
            }
        }

        private void Block(int x, int y, int w, int h)
        {
            // A clear first flag copies the block from the reference picture and a set one draws
            // it; the flags that follow depend on the block's size.
            if (!Bit())
            {
                // copy from the previous frame, in place or moved
                if (!Bit())
                {
                    Copy(x, y, w, h, 0, 0);
                    return;
                }
                var (dx, dy) = Motion();
                Copy(x, y, w, h, dx, dy);
                return;
            }
            // Two-pixel blocks, 1 by 2 or 2 by 1, cannot split: they take a delta, one fill
            // colour, or a colour for each pixel.
            if (w * h == 2)
            {
                if (!Bit())
                {
                    MotionDelta(x, y, w, h);
                    return;
                }
                if (!Bit())
                {
                    Fill(x, y, w, h, Half());
                    return;
                }
                _c[Index(x, y)] = Half();
                _c[Index(x + w - 1, y + h - 1)] = Half();
                return;
            }
            // Strips of 4 or 8 pixels split along their length when the flag is clear; a 4 by 1
            // strip becomes two 2 by 1 blocks.
            if (w == 1 || h == 1)
            {
                if (!Bit())
                {
                    Split(x, y, w, h, h == 1);
                    return;
                }
                if (!Bit())
                {
                    MotionDelta(x, y, w, h);
                    return;
                }
                Fill(x, y, w, h, Half());
                return;
            }
            // A clear flag splits the block, and the next flag picks the direction: set halves the
            // width.
            if (!Bit())
            {
                Split(x, y, w, h, Bit());
                return;
            }
            if (w >= 4 && h >= 4)
            {
                // Here a set flag means delta, while in the smaller blocks below it means blend.
                if (Bit())
                {
                    MotionDelta(x, y, w, h);
                    return;
                }
                if (!Bit())
                {
                    FlatBlend(x, y, w, h, Half());
                    return;
                }
                // vector quantisation
                if (w == 8 && h == 8)
                {
                    // A clear flag draws four 4 by 4 quarters, and a set one the half-drawn VqUp
                    // pattern.
                    if (!Bit())
                    {
                        Vq4(x, y);
                        Vq4(x + 4, y);
                        Vq4(x, y + 4);
                        Vq4(x + 4, y + 4);
                    }
                    else
                    {
                        VqUp(x, y);
                    }
                }
                else
                {
                    // 4 by 4, 8 by 4 and 4 by 8 blocks are covered by one or two 4 by 4 palettes,
                    // side by side or stacked.
                    Vq4(x, y);
                    if (w == 8)
                    {
                        Vq4(x + 4, y);
                    }
                    else if (h == 8)
                    {
                        Vq4(x, y + 4);
                    }
                }
                return;
            }
            // Blocks with a side of 2 (2 by 2, 2 by 4, 4 by 2, 2 by 8 and 8 by 2) choose only
            // between a delta and a blend.
            if (!Bit())
            {
                MotionDelta(x, y, w, h);
            }
            else
            {
                FlatBlend(x, y, w, h, Half());
            }
        }
    }
}
