/*
 * Converts one image into two label-printer graphics, saved beside the source with the same base
 * name and the extensions .epl and .zpl. Both encoders pack each row into bytes with the leftmost
 * pixel in the most significant bit. Both treat a pixel as light when its weighted luminance
 * 0.3R+0.59G+0.11B is above 127, and treat padding bits past the width as light. The EPL encoder
 * reads pixels one at a time and writes raw bytes after a text header. The ZPL encoder locks the
 * bitmap, inverts the bits and emits them as a hex ~DG download.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace ImageZebra
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("{Source BMP}");
                // Exit code 1 means a wrong argument count; code 2 below means the file is
                // missing.
                Environment.Exit(1);
            }
            if (!File.Exists(args[0]))
            {
                Console.WriteLine("File not found");
                Environment.Exit(2);
            }
            string fp = Path.GetDirectoryName(args[0]);
            string fn = Path.GetFileNameWithoutExtension(args[0]);
            // For "img/logo.bmp" this gives "img/logo", so the outputs are img/logo.epl and
            // img/logo.zpl.
            string fpfn = Path.Combine(fp, fn);
            ImageToEPLFile(args[0],fpfn+".epl");
            using (StreamWriter file = new StreamWriter(fpfn+".zpl"))
                file.Write(ImageToZPLString(args[0]));
        }

        public static string ImageToZPLString(string source)
        {
            var bmp = (Bitmap)Image.FromFile(source);
            // 1-bit rows are copied as they are; any other format is read as 32-bit BGRA and packed.
            bool oneBit = bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed;
            var bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), 
                         System.Drawing.Imaging.ImageLockMode.ReadOnly, oneBit ? bmp.PixelFormat : System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Bytes per packed 1-bit row, rounded up: a width of 100 gives 13.
            int bytesPerRow = (bmp.Width + 7) / 8;
            byte[] lineData = new byte[bytesPerRow];
            // Four bytes per pixel, matching one 32-bit row that is read when the source is not
            // 1-bit.
            byte[] pixels = new byte[bmp.Width * 4];
            // Capacity is two hex characters per packed byte.
            StringBuilder str = new StringBuilder(bytesPerRow*bmp.Height*2);

            IntPtr srcAddress = bmpData.Scan0;
            // Declared outside the loop because its final value, the height, sizes the byte count
            // in the header.
            int line;
            for (line = 0; line < bmp.Height; line++)
            {
                if (oneBit)
                {
                    System.Runtime.InteropServices.Marshal.Copy(srcAddress, lineData, 0, bytesPerRow);
                    // The bits past the width are set to 1, as light pixels, so they print nothing.
                    lineData[bytesPerRow - 1] |= (byte)((1 << (bytesPerRow * 8 - bmp.Width)) - 1);
                }
                else
                {
                    System.Runtime.InteropServices.Marshal.Copy(srcAddress, pixels, 0, pixels.Length);
                    // As in the EPL output, a luminance above 127 and the bits past the width give 1,
                    // the leftmost pixel going into the most significant bit.
                    for (int x = 0; x < bytesPerRow * 8; x++)
                        lineData[x / 8] = (byte)((lineData[x / 8] << 1) | (x >= bmp.Width ||
                            (int)((pixels[x * 4 + 2] * 0.3) + (pixels[x * 4 + 1] * 0.59) + (pixels[x * 4] * 0.11)) > 127 ? 1 : 0));
                }
                // After inversion a dark pixel is 1 and a light or padding pixel is 0.
                for (int i = 0; i < bytesPerRow; i++)
                    str.AppendFormat("{0:X2}", (byte)~lineData[i]); // Z uses negative numbers, hence bitwise NOT
                // Advance by Stride, not bytesPerRow, because rows in memory can be padded beyond the
                // packed width.
                srcAddress = new IntPtr(srcAddress.ToInt64() + bmpData.Stride);
            }
            // The bits are unlocked before the bitmap is disposed.
            if (bmpData != null) bmp.UnlockBits(bmpData);
            bmp.Dispose();
            // A width of 100 and height of 50 gives "~DG000.GRF,650,13," followed by 1300 hex
            // characters.
            return string.Format("~DG{0}.GRF,{1},{2},","000",bytesPerRow*line,bytesPerRow) + str;
        }

        public static void ImageToEPLFile(string source,string dest)
        {
            var bmp = (Bitmap)Image.FromFile(source);
            using (var memory = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memory, Encoding.ASCII))
                {
                    var byteWidth = (int)Math.Ceiling(bmp.Width / 8.0);
                    // A width of 100 and height of 50 writes the header "13,50," before the pixel
                    // bytes.
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("{0},{1},", byteWidth, bmp.Height)));
                    var paddedWidth = byteWidth * 8;
                    for (var y = 0; y < bmp.Height; y++)
                    {
                        // x advances inside the inner loop, so each pass writes one byte and a row
                        // yields byteWidth bytes.
                        for (var x = 0; x < paddedWidth;)
                        {
                            byte b = 0;
                            for (var n = 0; n < 8; n++)
                            {
                                int bit;

                                if (x >= bmp.Width)
                                    bit = 1;
                                else
                                {
                                    var c = bmp.GetPixel(x, y);
                                    var gray = (int)((c.R * 0.3) + (c.G * 0.59) + (c.B * 0.11));
                                    bit = gray > 127 ? 1 : 0;
                                }

                                // Bit n of the group lands at position 7-n, so the first pixel of
                                // the eight is the most significant bit.
                                b |= (byte)(bit << (7 - n));

                                x++;
                            }
                            writer.Write(b);
                        }
                    }
                    // Flush makes sure everything the writer produced is in the memory stream
                    // before it is copied to the file.
                    writer.Flush();

                    memory.Position = 0;
                    using (var file = new FileStream(dest,
                                        FileMode.Create, FileAccess.ReadWrite))
                        memory.WriteTo(file);
                }
            }
            bmp.Dispose();
        }
    }
}
