using System;
using System.IO;

namespace Sm64DecompLevelViewer.Services
{
    /// <summary>
    /// Converts AIFF audio data to WAV format for preview functionality.
    /// </summary>
    public static class AiffWavTranscoder
    {
        /// <summary>
        /// Safely reads all bytes from a file path, handling refresh and potential race conditions.
        /// </summary>
        /// <param name="filePath">The full path to the file to read</param>
        /// <returns>The file contents as a byte array</returns>
        public static byte[] SafeReadAllBytes(string filePath)
        {
            // Any failure here, including a missing file, is retried once through
            // File.ReadAllBytes, whose exception then reaches the caller.
            try
            {
                // Force refresh of the file info to ensure we get current size
                var fileInfo = new FileInfo(filePath);
                fileInfo.Refresh();
                
                // Try reading with full sharing in case other processes have it open
                using var fileStream = new FileStream(
                    filePath, 
                    FileMode.Open, 
                    FileAccess.Read, 
                    FileShare.ReadWrite);
                
                // The length is taken once at open; if the file shrinks while reading, the loop
                // stops early and the tail of the buffer stays zero.
                var buffer = new byte[fileStream.Length];
                int totalBytesRead = 0;
                int bytesRemaining = buffer.Length;
                
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream reports end.
                while (bytesRemaining > 0)
                {
                    int bytesRead = fileStream.Read(buffer, totalBytesRead, bytesRemaining);
                    if (bytesRead == 0)
                        break;
                        
                    totalBytesRead += bytesRead;
                    bytesRemaining -= bytesRead;
                }
                
                return buffer;
            }
            catch
            {
                // If anything fails, fall back to the original ReadAllBytes
                return File.ReadAllBytes(filePath);
            }
        }
        /// <summary>
        /// Converts AIFF audio data to WAV format.
        /// </summary>
        /// <param name="aiffData">The AIFF audio data as a byte array.</param>
        /// <returns>The converted WAV data as a byte array.</returns>
        public static byte[] ConvertAiffToWav(byte[] aiffData)
        {
            // Any exception, such as an index past the end on a truncated chunk, is logged and
            // turns into an empty result.
            try
            {
                // Extract relevant information from the AIFF header
                if (aiffData.Length < 12)
                    return Array.Empty<byte>();

                // Skip FORM chunk
                int index = 12;

                // Initialize variables to store AIFF information
                int numChannels = 0;
                int bitsPerSample = 0;
                // Stays 0 when no COMM chunk is found, which then yields a WAV header with a zero
                // rate.
                double sampleRate = 0;
                byte[]? audioData = null;

                // Parse AIFF chunks
                while (index + 8 <= aiffData.Length)
                {
                    string chunkId = System.Text.Encoding.ASCII.GetString(aiffData, index, 4);
                    index += 4;
                    // Chunk sizes are read as signed; a size of 0x80000000 or more becomes
                    // negative and can move the index backwards.
                    int chunkSize = (aiffData[index] << 24) | (aiffData[index + 1] << 16) | (aiffData[index + 2] << 8) | aiffData[index + 3];
                    index += 4;

                    if (chunkId == "COMM")
                    {
                        // Common chunk containing audio format information
                        numChannels = (aiffData[index] << 8) | aiffData[index + 1];
                        int sampleFrames = (aiffData[index + 2] << 24) | (aiffData[index + 3] << 16) | (aiffData[index + 4] << 8) | aiffData[index + 5];
                        bitsPerSample = (aiffData[index + 6] << 8) | aiffData[index + 7];
                        
                        // Sample rate is an extended float (10 bytes)
                        // We'll simplify by reading only the exponent and mantissa parts
                        int exponent = ((aiffData[index + 8] & 0x7F) << 8) | aiffData[index + 9];
                        // Only the top 32 mantissa bits are used. For 44100 Hz the exponent is
                        // 16398 and the mantissa 0xAC440000, so 0xAC440000 * 2^-16 = 44100.
                        double mantissa = (uint)((aiffData[index + 10] << 24) | (aiffData[index + 11] << 16) | (aiffData[index + 12] << 8) | aiffData[index + 13]) * Math.Pow(2, exponent - 16383 - 31);
                        // An unusable or nonpositive rate falls back to 32000.
                        sampleRate = double.IsNaN(mantissa) || double.IsInfinity(mantissa) || mantissa <= 0
                            ? 32000
                            : mantissa;
                        
                        // Chunks are padded to even length, so a 17-byte chunk advances 18 bytes.
                        index += (chunkSize + 1) & ~1;
                    }
                    else if (chunkId == "SSND")
                    {
                        // Sound data chunk
                        int offset = (aiffData[index] << 24) | (aiffData[index + 1] << 16) | (aiffData[index + 2] << 8) | aiffData[index + 3];
                        // Skips the 4-byte offset and 4-byte block size fields plus the offset
                        // bytes before the first sample.
                        int blockSize = 8 + offset;
                        int dataSize = chunkSize - blockSize;
                        
                        // An SSND chunk with no samples, or one running past the buffer, leaves
                        // audioData as it was.
                        if (dataSize > 0 && index + blockSize + dataSize <= aiffData.Length)
                        {
                            audioData = new byte[dataSize];
                            Array.Copy(aiffData, index + blockSize, audioData, 0, dataSize);
                        }
                        
                        index += (chunkSize + 1) & ~1;
                    }
                    else
                    {
                        // Skip other chunks
                        index += (chunkSize + 1) & ~1;
                    }
                }

                // Make sure we have all the necessary data
                if (audioData == null || numChannels == 0 || bitsPerSample == 0)
                {
                    return Array.Empty<byte>();
                }

                // Convert endianness for 16-bit audio (AIFF is big-endian, WAV is little-endian)
                if (bitsPerSample == 16)
                {
                    // Swaps each byte pair from big- to little-endian in place; an odd trailing
                    // byte is left as is. Depths other than 8 and 16 bits pass through unchanged.
                    for (int i = 0; i < audioData.Length - 1; i += 2)
                    {
                        byte temp = audioData[i];
                        audioData[i] = audioData[i + 1];
                        audioData[i + 1] = temp;
                    }
                }
                // 8-bit samples are signed in AIFF and unsigned in WAV.
                else if (bitsPerSample == 8)
                {
                    for (int i = 0; i < audioData.Length; i++)
                        audioData[i] ^= 0x80;
                }

                // Create the WAV file
                using (var ms = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(ms))
                    {
                        // Write RIFF header
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                        // RIFF size is 4 for "WAVE", 24 for the fmt chunk and 8 for the data
                        // header, plus the samples.
                        writer.Write((int)(36 + audioData.Length)); // Size of the entire chunk
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

                        // Write format chunk
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                        writer.Write((int)16); // Size of the format chunk
                        writer.Write((short)1); // Audio format (1 = PCM)
                        writer.Write((short)numChannels);
                        writer.Write((int)sampleRate);
                        // For 2 channels at 16 bits and 44100 Hz, 44100 * 2 * 2 = 176400.
                        writer.Write((int)(sampleRate * numChannels * (bitsPerSample / 8))); // Bytes per second
                        writer.Write((short)(numChannels * (bitsPerSample / 8))); // Block align
                        writer.Write((short)bitsPerSample);

                        // Write data chunk
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                        writer.Write((int)audioData.Length);
                        writer.Write(audioData);

                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error converting AIFF to WAV: {ex.Message}");
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Converts WAV audio data to AIFF format.
        /// </summary>
        /// <param name="wavData">The WAV audio data as a byte array.</param>
        /// <returns>The converted AIFF data as a byte array.</returns>
        public static byte[] ConvertWavToAiff(byte[] wavData)
        {
            try
            {
                // Mirrors ConvertAiffToWav; errors, including truncated chunks, end in an empty
                // array.
                if (wavData.Length < 12)
                    return Array.Empty<byte>();

                // Parse WAV header to extract audio data and info
                int index = 12; // Skip RIFF header
                int numChannels = 0;
                int sampleRate = 0;
                int bitsPerSample = 0;
                byte[]? audioData = null;

                // Parse WAV chunks
                while (index + 8 <= wavData.Length)
                {
                    string chunkId = System.Text.Encoding.ASCII.GetString(wavData, index, 4);
                    index += 4;
                    // WAV sizes are little-endian, read here in host byte order by BitConverter.
                    int chunkSize = BitConverter.ToInt32(wavData, index);
                    index += 4;

                    // Reads channels, rate and bit depth at their fixed offsets inside fmt; the
                    // format tag at offset 0 is not checked.
                    if (chunkId == "fmt ")
                    {
                        // Format chunk containing audio format information
                        numChannels = BitConverter.ToInt16(wavData, index + 2);
                        sampleRate = BitConverter.ToInt32(wavData, index + 4);
                        bitsPerSample = BitConverter.ToInt16(wavData, index + 14);
                        // Chunks are padded to even length, as in the AIFF reader.
                        index += (chunkSize + 1) & ~1;
                    }
                    else if (chunkId == "data")
                    {
                        // Sound data chunk
                        audioData = new byte[chunkSize];
                        // A data chunk larger than the remaining bytes makes Array.Copy throw,
                        // which ends in the empty result.
                        Array.Copy(wavData, index, audioData, 0, chunkSize);
                        index += (chunkSize + 1) & ~1;
                    }
                    else
                    {
                        // Skip other chunks
                        index += (chunkSize + 1) & ~1;
                    }
                }

                if (audioData == null || numChannels == 0 || bitsPerSample == 0)
                {
                    return Array.Empty<byte>();
                }

                // AIFF typically expects big-endian data, so convert if needed
                if (bitsPerSample == 16)
                {
                    // 16-bit samples are little-endian in WAV and must be big-endian in AIFF.
                    for (int i = 0; i < audioData.Length - 1; i += 2)
                    {
                        byte temp = audioData[i];
                        audioData[i] = audioData[i + 1];
                        audioData[i + 1] = temp;
                    }
                }
                // 8-bit samples are unsigned in WAV and signed in AIFF.
                else if (bitsPerSample == 8)
                {
                    for (int i = 0; i < audioData.Length; i++)
                        audioData[i] ^= 0x80;
                }

                // Create a minimal AIFF file structure
                using (var ms = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(ms))
                    {
                        // FORM chunk header
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("FORM"));
                        
                        // Total file size minus FORM header and size field
                        int formSize = 4 + 8 + 18 + 8 + 8 + audioData.Length;
                        writer.Write(new byte[] { 
                            (byte)((formSize >> 24) & 0xFF), 
                            (byte)((formSize >> 16) & 0xFF), 
                            (byte)((formSize >> 8) & 0xFF), 
                            (byte)(formSize & 0xFF) 
                        });
                        
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("AIFF"));
                        
                        // COMM chunk
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("COMM"));
                        writer.Write(new byte[] { 0x00, 0x00, 0x00, 0x12 }); // Size: 18 bytes
                        writer.Write(new byte[] { (byte)((numChannels >> 8) & 0xFF), (byte)(numChannels & 0xFF) });
                        
                        // Number of sample frames
                        int sampleFrames = audioData.Length / (numChannels * (bitsPerSample / 8));
                        writer.Write(new byte[] { 
                            (byte)((sampleFrames >> 24) & 0xFF),
                            (byte)((sampleFrames >> 16) & 0xFF),
                            (byte)((sampleFrames >> 8) & 0xFF),
                            (byte)(sampleFrames & 0xFF)
                        });
                        
                        // Sample size in bits
                        writer.Write(new byte[] { (byte)((bitsPerSample >> 8) & 0xFF), (byte)(bitsPerSample & 0xFF) });
                        
                        // Sample rate as extended float (simplified version)
                        // This is a simplified 80-bit floating point representation
                        byte[] sampleRateBytes = EncodeDoubleTo80Bit(sampleRate);
                        writer.Write(sampleRateBytes);
                        
                        // SSND chunk
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("SSND"));
                        // The size counts the 8 bytes of offset and block size fields as well as
                        // the samples.
                        int ssndSize = 8 + audioData.Length; // Offset field + block size field + audio data
                        writer.Write(new byte[] { 
                            (byte)((ssndSize >> 24) & 0xFF), 
                            (byte)((ssndSize >> 16) & 0xFF), 
                            (byte)((ssndSize >> 8) & 0xFF), 
                            (byte)(ssndSize & 0xFF) 
                        });
                        
                        // Offset and block size (both 0 for uncompressed)
                        writer.Write(new byte[] { 0x00, 0x00, 0x00, 0x00 }); // Offset
                        writer.Write(new byte[] { 0x00, 0x00, 0x00, 0x00 }); // Block size
                        
                        // Write the audio data
                        writer.Write(audioData);
                        
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error converting WAV to AIFF: {ex.Message}");
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Encodes a double value as an 80-bit IEEE 754 floating point number (as required by AIFF).
        /// </summary>
        /// <param name="value">The double value to encode.</param>
        /// <returns>A 10-byte array containing the 80-bit floating point representation.</returns>
        public static byte[] EncodeDoubleTo80Bit(double value)
        {
            byte[] result = new byte[10];
            // Zero has no normalized form, so it is written as all-zero bytes.
            if (value == 0)
                return result; // All zeros for value 0
            
            // Use long to avoid overflow in bit shifting operations
            long bits = BitConverter.DoubleToInt64Bits(value);
            bool negative = (bits < 0);
            int exponent = (int)((bits >> 52) & 0x7ff);
            ulong mantissa = (ulong)(bits & 0xfffffffffffff);
            
            // Convert exponent from IEEE-754 double format to AIFF 80-bit format
            if (exponent == 0)
            {
                // Denormalized number
                exponent = 0;
            }
            else if (exponent == 0x7ff)
            {
                // Infinity or NaN
                exponent = 0x7fff;
                mantissa = 0x8000000000000000; // Only the explicit integer bit
            }
            else
            {
                exponent = exponent - 1023 + 16383; // AIFF 80-bit format has 15-bit exponent bias
                // The 80-bit format stores the leading 1 bit explicitly; ORing bit 52 and shifting
                // by 11 puts it at bit 63. 32000 becomes exponent 0x400D and mantissa
                // 0xFA00000000000000.
                mantissa = (mantissa | 0x10000000000000) << 11; // Make integer bit explicit and shift to 63-bit position
            }
            
            // Construct the 80-bit result
            result[0] = (byte)((negative ? 0x80 : 0) | ((exponent >> 8) & 0x7f));
            result[1] = (byte)(exponent & 0xff);
            result[2] = (byte)((mantissa >> 56) & 0xff);
            result[3] = (byte)((mantissa >> 48) & 0xff);
            result[4] = (byte)((mantissa >> 40) & 0xff);
            result[5] = (byte)((mantissa >> 32) & 0xff);
            result[6] = (byte)((mantissa >> 24) & 0xff);
            result[7] = (byte)((mantissa >> 16) & 0xff);
            result[8] = (byte)((mantissa >> 8) & 0xff);
            result[9] = (byte)(mantissa & 0xff);
            
            return result;
        }
    }
}
