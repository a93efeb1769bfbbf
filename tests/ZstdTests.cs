using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CtbArabic.Tests
{
    public class ZstdTests
    {
        // Frames written by the zstd command from the given input; with stdin the command reads
        // standard input, so the frame has no content size.
        static byte[] Frame(byte[] input, string flags, bool stdin = false)
        {
            string f = Path.GetTempFileName();
            File.WriteAllBytes(f, input);
            var info = new ProcessStartInfo("sh", "-c \"zstd -q -c " + flags + (stdin ? " < '" : " '") + f + "' > '" + f + ".zst'\"") { UseShellExecute = false };
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return File.ReadAllBytes(f + ".zst");
        }

        // Decodes a frame placed at offset 3 of its buffer into offset 2 of the output.
        static byte[] Decode(byte[] frame, int len, int outLen)
        {
            var src = new byte[frame.Length + 5];
            Buffer.BlockCopy(frame, 0, src, 3, frame.Length);
            var dst = new byte[outLen + 4];
            Zstd.Decompress(src, 3, len, dst, 2, outLen);
            var result = new byte[outLen];
            Buffer.BlockCopy(dst, 2, result, 0, outLen);
            return result;
        }

        static readonly string[] Words = "the button door level click open close player time score red blue green press hold again never always".Split(' ');

        // Numbered lines of 3 to 8 words, or, with lines 0, one line of that many words.
        static byte[] Text(int lines, int words = 0)
        {
            var sb = new StringBuilder();
            var r = new Random(1);
            for (int i = 0; i < lines; i++)
            {
                sb.Append("level " + i + ":");
                for (int k = r.Next(3, 9); k > 0; k--) sb.Append(" " + Words[r.Next(Words.Length)]);
                sb.Append("\n");
            }
            for (int i = 0; i < words; i++) sb.Append(Words[r.Next(Words.Length)] + " ");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        [Fact]
        public void DecodesWhatTheZstdCommandWrites()
        {
            var noise = new byte[50000];
            new Random(3).NextBytes(noise);
            byte[] big = Text(7000), small = Text(20);
            Assert.True(big.Length > 128 * 1024);
            var cases = new[]
            {
                // Several compressed blocks: at -9 one repeats the last sequence tables, at -19
                // (here from standard input, so with no content size) some reuse the last
                // Huffman tree, and a one-line word list at -19 gives RLE sequence tables.
                Tuple.Create(big, "-9", false),
                Tuple.Create(big, "-19", true),
                Tuple.Create(Text(0, 40000), "-19", false),
                // Incompressible bytes are stored in raw blocks.
                Tuple.Create(noise, "-3", false),
                // A .NET assembly uses every kind of repeat offset, and bytes of a 16-letter
                // alphabet store their Huffman weights as 4-bit numbers.
                Tuple.Create(File.ReadAllBytes(typeof(Assert).Assembly.Location), "-19", false),
                Tuple.Create(Array.ConvertAll(noise, b => (byte)(b & 15)), "-19", false),
                // A long run of one byte: RLE blocks and matches that overlap their own output.
                Tuple.Create(new byte[300000], "-3", false),
                Tuple.Create(small, "-3", false),
                Tuple.Create(small, "-3 --no-check", false),
            };
            foreach (var c in cases)
            {
                byte[] frame = Frame(c.Item1, c.Item2, c.Item3);
                Assert.Equal(c.Item1, Decode(frame, frame.Length, c.Item1.Length));
            }
        }

        [Fact]
        public void DamagedFramesThrow()
        {
            byte[] input = Text(200), frame = Frame(input, "-3");
            // Cut short, another output length, a broken magic number, and a broken first block.
            Assert.Throws<InvalidDataException>(() => Decode(frame, frame.Length - 9, input.Length));
            Assert.Throws<InvalidDataException>(() => Decode(frame, frame.Length, input.Length - 1));
            frame[0] ^= 1;
            Assert.Throws<InvalidDataException>(() => Decode(frame, frame.Length, input.Length));
            frame[0] ^= 1;
            for (int i = 9; i < 20; i++) frame[i] = 0xFF;
            Assert.Throws<InvalidDataException>(() => Decode(frame, frame.Length, input.Length));
        }
    }
}
