namespace Sm64DecompLevelViewer.Services.Chaos;

using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>Randomizes the pixels of PNG textures and resamples replacement images.</summary>
internal sealed class TextureCorruptor
{
    private readonly Random _random;

    public TextureCorruptor(Random random)
    {
        _random = random;
    }

    /// <summary>
    /// Decodes any image the decoder reads and resamples it, nearest pixel, to width by height.
    /// The result is Bgra32, four bytes per pixel row by row, ready for a BitmapSource.
    /// </summary>
    internal byte[] GetTextureXPixels(string imagePath, int width, int height)
    {
        var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(imagePath), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int source = ((y * image.Height / height) * image.Width + x * image.Width / width) * 4, target = (y * width + x) * 4;
                pixels[target] = image.Data[source + 2];
                pixels[target + 1] = image.Data[source + 1];
                pixels[target + 2] = image.Data[source];
                pixels[target + 3] = image.Data[source + 3];
            }
        return pixels;
    }

    /// <summary>
    /// Intensity 100 gives each pixel a 20 percent chance and 500 every pixel. Mode 1 adds noise,
    /// 2 inverts the colour, 3 rotates the colour channels, 4 shifts the pixel along its row and 5
    /// swaps it with a random pixel. Alpha is kept, so cut-out shapes stay; the texture keeps its
    /// size. Any other mode leaves the file as it is.
    /// </summary>
    internal void CorruptTexturePixels(string pngPath, double intensity, int textureMode)
    {
        if (textureMode is < 1 or > 5) return;
        try
        {
            string backupPath = pngPath + ".bak";
            if (!File.Exists(backupPath)) File.Copy(pngPath, backupPath);

            var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(pngPath), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            byte[] data = image.Data;
            double rate = intensity / 500.0;
            int count = image.Width * image.Height;
            for (int p = 0; p < count; p++)
            {
                if (_random.NextDouble() >= rate) continue;
                int i = p * 4;
                switch (textureMode)
                {
                    case 1:
                        for (int c = 0; c < 3; c++) data[i + c] = (byte)Math.Clamp(data[i + c] + _random.Next(-96, 97), 0, 255);
                        break;
                    case 2:
                        for (int c = 0; c < 3; c++) data[i + c] = (byte)(255 - data[i + c]);
                        break;
                    case 3:
                        (data[i], data[i + 1], data[i + 2]) = (data[i + 1], data[i + 2], data[i]);
                        break;
                    case 4:
                        // The shifted pixel wraps within its own row.
                        int row = p / image.Width * image.Width;
                        Swap(data, i, (row + (p - row + _random.Next(1, image.Width + 1)) % image.Width) * 4);
                        break;
                    case 5:
                        Swap(data, i, _random.Next(count) * 4);
                        break;
                }
            }
            File.WriteAllBytes(pngPath, EncodePng(image.Width, image.Height, data));
        }
        catch (Exception ex)
        {
            throw new IOException($"Error corrupting texture {pngPath}: {ex.Message}", ex);
        }
    }

    private static void Swap(byte[] data, int a, int b)
    {
        for (int c = 0; c < 3; c++) (data[a + c], data[b + c]) = (data[b + c], data[a + c]);
    }

    /// <summary>
    /// Writes 8-bit RGBA as a PNG: IHDR, one zlib IDAT with filter 0 on every row, then IEND.
    /// </summary>
    private static byte[] EncodePng(int width, int height, byte[] rgba)
    {
        using var output = new MemoryStream();
        output.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 6;
        Chunk(output, "IHDR", header);
        using (var raw = new MemoryStream())
        {
            using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < height; y++) { zlib.WriteByte(0); zlib.Write(rgba, y * width * 4, width * 4); }
            Chunk(output, "IDAT", raw.ToArray());
        }
        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length); output.Write(buffer);
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        output.Write(body);
        // CRC-32 (reflected polynomial 0xEDB88320) over the type and data, as PNG requires.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(buffer, ~crc); output.Write(buffer);
    }
}
