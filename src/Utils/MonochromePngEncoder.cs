/*
 * Turns an image into a 1-bit grayscale PNG. Pixels are read as RGBA, each is composited onto
 * white and thresholded by weighted brightness, and the bits are packed into rows. The rows are
 * then zlib-wrapped and written after the signature as length-prefixed, CRC-checked chunks.
 * Signature, chunk layout, zlib header, Adler-32 and CRC-32 are all written by hand; only the
 * pixel read and DeflateStream come from libraries.
 */
namespace Resto.Front.Api.HtmlForge.Utils
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using SkiaSharp;

    /// <summary>
    /// Encodes an image as a 1-bit-per-pixel grayscale PNG using only the
    /// critical chunks IHDR, IDAT and IEND.
    /// </summary>
    public static class MonochromePngEncoder
    {
        /// <summary>
        /// The fixed signature that must open every PNG file.
        /// </summary>
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Built once when the type is initialized and shared by every CRC computation.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        public static byte[] Encode(SKImage image)
        {
            if (image is null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            // Premultiplied images are read premultiplied. All others, including opaque ones, are
            // read unpremultiplied, and CompositeOntoWhite applies the alpha itself.
            var isAlphaPremultiplied = image.AlphaType == SKAlphaType.Premul;
            var pixels = ReadRgbaPixels(
                image,
                isAlphaPremultiplied ? SKAlphaType.Premul : SKAlphaType.Unpremul);

            using (var stream = new MemoryStream())
            {
                stream.Write(Signature, 0, Signature.Length);
                WriteChunk(stream, "IHDR", BuildHeader(image.Width, image.Height));
                WriteChunk(stream, "IDAT", Compress(BuildScanlines(pixels, image.Width, image.Height, isAlphaPremultiplied)));
                WriteChunk(stream, "IEND", Array.Empty<byte>());
                return stream.ToArray();
            }
        }

        public static bool IsBlack(byte red, byte green, byte blue)
        {
            // The weights sum to 1, so brightness stays in 0 to 255. Example: pure red 255,0,0
            // gives 76.5 and counts as black; gray 128 gives 128 and counts as white.
            var brightness = red * 0.3 + green * 0.59 + blue * 0.11;
            return brightness < 127;
        }

        /// <summary>
        /// Composites the sample onto white: for a non-premultiplied sample
        /// `value * alpha + white * (1 - alpha)`, for a premultiplied one
        /// `value + white * (1 - alpha)`. For an opaque image white factors
        /// out, so thresholding the raw bytes yields the same result.
        /// </summary>
        private static byte CompositeOntoWhite(byte channel, byte alpha, bool premultiplied)
        {
            // Adding 127 before dividing rounds the result. Example: channel 0 at alpha 0 becomes
            // 0 + 255 = 255, so transparent areas print as paper; channel 200 at alpha 255 stays
            // 200.
            var composite = premultiplied ? channel : (channel * alpha + 127) / 255;
            // Min keeps the sum within a byte.
            return (byte)Math.Min(255, composite + 255 - alpha);
        }

        private static byte[] ReadRgbaPixels(SKImage image, SKAlphaType alphaType)
        {
            using (var area = new SKBitmap(
                new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, alphaType)))
            {
                using (var pixels = area.PeekPixels())
                {
                    // ReadPixels converts into the Rgba8888 layout requested above, so each pixel
                    // is four bytes in R, G, B, A order.
                    if (!image.ReadPixels(pixels))
                    {
                        throw new InvalidOperationException(
                            $"Failed to read pixels of the {image.Width}x{image.Height} image.");
                    }
                    // The returned array is a copy, taken before the bitmap is disposed.
                    return area.Bytes;
                }
            }
        }

        private static byte[] BuildHeader(int width, int height)
        {
            // Always 13 bytes: big-endian width and height, then bit depth, color type,
            // compression, filter and interlace.
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 1; // bit depth
            header[9] = 0; // color type: grayscale
            header[10] = 0; // compression method
            header[11] = 0; // filter method
            header[12] = 0; // no interlacing
            return header;
        }

        private static byte[] BuildScanlines(byte[] rgba, int width, int height, bool premultiplied)
        {
            // Eight pixels per byte, rounded up. Example: width 10 needs 2 bytes, so each row
            // takes 3 bytes including its filter byte.
            var bytesPerRow = (width + 7) / 8;
            var data = new byte[(bytesPerRow + 1) * height]; // filter byte 0 (None) per row, zero-filled
            var target = 0;
            var source = 0;
            for (var y = 0; y < height; y++)
            {
                target++; // filter byte 0 (None)
                for (var x = 0; x < width; x++)
                {
                    var alpha = rgba[source + 3];
                    var red = CompositeOntoWhite(rgba[source], alpha, premultiplied);
                    var green = CompositeOntoWhite(rgba[source + 1], alpha, premultiplied);
                    var blue = CompositeOntoWhite(rgba[source + 2], alpha, premultiplied);
                    if (!IsBlack(red, green, blue))
                    {
                        // In 1-bit grayscale a set bit is white, so black pixels keep the array's
                        // initial zero; the leftmost pixel is the high bit. Example: x 9 lands in
                        // the row's second byte with mask 0x40. Padding bits past the width stay
                        // 0.
                        data[target + (x / 8)] |= (byte)(0x80 >> (x % 8));
                    }
                    source += 4;
                }
                target += bytesPerRow;
            }
            return data;
        }

        /// <summary>
        /// IDAT holds a zlib stream: the two-byte header with a matching
        /// check value, the raw deflate data, and the Adler-32 checksum of
        /// the uncompressed data. DeflateStream produces raw deflate only.
        /// </summary>
        private static byte[] Compress(byte[] data)
        {
            using (var result = new MemoryStream())
            {
                // Read as a 16-bit number, 0x789C is 30876 = 31 × 996, the multiple of 31 that the
                // zlib header check requires.
                result.WriteByte(0x78);
                result.WriteByte(0x9C);
                // leaveOpen keeps result usable after the deflate stream is disposed, and that
                // disposal is what flushes the final block.
                using (var deflate = new DeflateStream(result, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                var checksum = new byte[4];
                // The Adler-32 covers the uncompressed scanlines and is written big-endian after
                // the deflate data.
                WriteBigEndian(checksum, 0, Adler32(data));
                result.Write(checksum, 0, checksum.Length);
                return result.ToArray();
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            // Chunk types are four ASCII letters; only the low byte of each char is kept.
            var typeBytes = new[] { (byte)type[0], (byte)type[1], (byte)type[2], (byte)type[3] };
            var length = new byte[4];
            // The length counts only the data, not the type or the CRC.
            WriteBigEndian(length, 0, (uint)data.Length);
            stream.Write(length, 0, 4);
            stream.Write(typeBytes, 0, 4);
            stream.Write(data, 0, data.Length);
            // The CRC covers type and data, starts from all ones and is inverted at the end, as
            // PNG requires.
            var crc = Crc32(typeBytes, 0xFFFFFFFF);
            crc = Crc32(data, crc);
            var checksum = new byte[4];
            WriteBigEndian(checksum, 0, crc ^ 0xFFFFFFFF);
            stream.Write(checksum, 0, 4);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Adler32(byte[] data)
        {
            const uint Modulus = 65521;
            // Example: for empty data low stays 1 and high stays 0, giving 1.
            var low = 1u;
            var high = 0u;
            foreach (var value in data)
            {
                low = (low + value) % Modulus;
                high = (high + low) % Modulus;
            }
            return (high << 16) | low;
        }

        private static uint Crc32(byte[] data, uint crc)
        {
            foreach (var value in data)
            {
                // Table-driven reflected CRC: the low byte of the running value, XORed with the
                // input byte, picks the table entry.
                crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    // 0xEDB88320 is the bit-reversed CRC-32 polynomial used by PNG and zlib. Each
                    // entry is the CRC of one byte processed bit by bit, low bit first.
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
