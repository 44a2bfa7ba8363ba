/*
 * Runs the built program as a separate mono process on BMP files written into a fresh temporary
 * directory. It then checks the exit code, the trimmed standard output, and the .zpl and .epl
 * files the program writes beside the input. xUnit builds a new instance for each test, so the
 * constructor and Dispose give every test its own empty directory and remove it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ImageZebra.Tests
{
    // Each test starts the built ImageZebra.exe under mono, as a user does, on a BMP it writes itself.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own
        /// directory name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ImageZebra.Tests." + Guid.NewGuid().ToString("N"));

        public ProgramTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        int Run(out string output, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageZebra.exe");
            // Each argument is wrapped in quotes so that a path containing spaces reaches the
            // program as one argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot stall the child. Trim drops the trailing newline.
                output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // A bottom-up BMP: 14-byte file header, 40-byte info header, palette, then rows padded to 4 bytes.
        string WriteBmp(string name, int width, int bitCount, byte[] palette, byte[][] topDownRows)
        {
            // Bits per row are rounded up to a multiple of 32 and turned into bytes: width 10 at 1
            // bit gives (10+31)/32*4 = 4, and width 5 at 24 bits gives (120+31)/32*4 = 16.
            int stride = (width * bitCount + 31) / 32 * 4;
            // 54 covers the two headers, and the palette holds 4 bytes per colour.
            int offset = 54 + palette.Length;
            int size = offset + stride * topDownRows.Length;
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(size); w.Write(0); w.Write(offset);
            // A positive height marks the rows as stored bottom-up.
            w.Write(40); w.Write(width); w.Write(topDownRows.Length); w.Write((short)1); w.Write((short)bitCount);
            // Compression 0 means uncompressed, 2835 pixels per metre is about 72 DPI, and the
            // colours-used count comes from the palette length.
            w.Write(0); w.Write(stride * topDownRows.Length); w.Write(2835); w.Write(2835); w.Write(palette.Length / 4); w.Write(0);
            w.Write(palette);
            // Rows arrive top-down but are stored bottom-up, hence the reversal, and each is
            // padded with zeros up to the stride.
            foreach (var row in topDownRows.Reverse())
            {
                w.Write(row);
                w.Write(new byte[stride - row.Length]);
            }
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, ((MemoryStream)w.BaseStream).ToArray());
            return path;
        }

        static byte[] Epl(string header, params byte[] data)
        {
            return Encoding.ASCII.GetBytes(header).Concat(data).ToArray();
        }

        [Fact]
        public void OneBitBmpGivesZplAndEpl()
        {
            // Palette 0 black, 1 white; rows #........#, ..######.., #.#.#.#.#. with # black.
            byte[] palette = { 0, 0, 0, 0, 255, 255, 255, 0 };
            string bmp = WriteBmp("one.bmp", 10, 1, palette, new[]
            {
                new byte[] { 0x7F, 0x80 },
                new byte[] { 0xC0, 0xC0 },
                new byte[] { 0x55, 0x40 },
            });

            Assert.Equal(0, Run(out _, bmp));

            // ZPL gives 6 bytes in total and 2 per row, with dark pixels as 1 and padding as 0, so
            // row one, 1000000001 000000, becomes 8040.
            Assert.Equal("~DG000.GRF,6,2,80403F00AA80", File.ReadAllText(Path.Combine(dir, "one.zpl")));
            // EPL gives 2 bytes per row and 3 rows, so row one, 0111111110 followed by six padding
            // 1 bits, becomes 7F BF.
            Assert.Equal(Epl("2,3,", 0x7F, 0xBF, 0xC0, 0xFF, 0x55, 0x7F), File.ReadAllBytes(Path.Combine(dir, "one.epl")));
        }

        [Fact]
        public void TrueColourBmpGivesEplAndZplByLuminance()
        {
            // Pixels as B,G,R: grey 127, grey 129, red, blue, grey 200 / black, white, green, grey 100, grey 130.
            string bmp = WriteBmp("grey.bmp", 5, 24, new byte[0], new[]
            {
                new byte[] { 127, 127, 127, 129, 129, 129, 0, 0, 255, 255, 0, 0, 200, 200, 200 },
                new byte[] { 0, 0, 0, 255, 255, 255, 0, 255, 0, 100, 100, 100, 130, 130, 130 },
            });

            // Grey 127 comes out dark and 129 light, while pure green is light and pure red and
            // blue are dark, so the cut-off weighs green above red and blue.
            Assert.Equal(0, Run(out _, bmp));

            // Light pixels are 1, the leftmost in the top bit, and the three bits past the width are 1.
            Assert.Equal(Epl("1,2,", 0x4F, 0x6F), File.ReadAllBytes(Path.Combine(dir, "grey.epl")));
            // ZPL holds the same bits inverted.
            Assert.Equal("~DG000.GRF,2,1,B090", File.ReadAllText(Path.Combine(dir, "grey.zpl")));
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            Assert.Equal(1, Run(out string output));
            Assert.Equal("{Source BMP}", output);
        }

        [Fact]
        public void MissingFileIsReportedAndNothingWritten()
        {
            // The run exits with 2 and leaves the directory empty; the directory itself remains
            // because the constructor made it.
            Assert.Equal(2, Run(out string output, Path.Combine(dir, "missing.bmp")));
            Assert.Equal("File not found", output);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
