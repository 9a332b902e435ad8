namespace Sm64DecompLevelViewer.Services.Audio;

/// <summary>
/// Operand sizes of sequence, channel and layer commands, as the us/jp tables of M64UsageTrace
/// and M64CommandScanner give them. Each size method gets pos just after the opcode and returns
/// the operand bytes still to skip; variable-length operands are read through pos. Unknown
/// opcodes take no operands.
/// </summary>
internal static class M64CommandReader
{
    public static int GetSeqCmdSize(byte cmd, byte[] data, ref int pos)
    {
        if (cmd == 0xFD) { ReadVarInt(data, ref pos); return 0; }
        return cmd switch
        {
            0xFC or 0xFB or 0xFA or 0xF9 or 0xF5 or 0xD7 or 0xD6 or 0xD2 or 0xD1 => 2,
            >= 0x90 and <= 0x9F => 2,
            0xF8 or 0xF2 or 0xDF or 0xDE or 0xDD or 0xDC or 0xDB or 0xDA or 0xD5 or 0xD3 or 0xD0 or 0xCC or 0xC9 or 0xC8 => 1,
            _ => 0
        };
    }

    public static int GetChanCmdSize(byte cmd, byte[] data, ref int pos)
    {
        if (cmd == 0xFD) { ReadVarInt(data, ref pos); return 0; }
        return cmd switch
        {
            0xE2 or 0xE1 => 3,
            0xFC or 0xFB or 0xFA or 0xF9 or 0xF5 or 0xDE or 0xDA or 0xCB or 0xC7 or 0xC2 => cmd == 0xC7 ? 3 : 2,
            0xF8 or 0xF2 or 0xE3 or 0xE0 or 0xDF or 0xDD or 0xDC or 0xDB or 0xD9 or 0xD8 or 0xD7 or 0xD6 or 0xD4 or 0xD3 or 0xD2 or 0xD1 or 0xD0
                or 0xCC or 0xCA or 0xC9 or 0xC8 or 0xC6 or 0xC1 => 1,
            < 0xC0 when (cmd & 0xF0) is 0x10 or 0x90 => 2,
            < 0xC0 when (cmd & 0xF0) is 0x30 or 0x40 => 1,
            _ => 0
        };
    }

    public static int GetLayerCmdSize(byte cmd, byte[] data, ref int pos)
    {
        switch (cmd)
        {
            case 0xC0 or 0xC3: ReadVarInt(data, ref pos); return 0;
            case 0xFC or 0xFB: return 2;
            case 0xF8 or 0xC1 or 0xC2 or 0xC6 or 0xC9 or 0xCA: return 1;
            case 0xC7:
                // Portamento: mode and target, then a byte when the mode's top bit is set, else a
                // variable-length time.
                int mode = pos < data.Length ? data[pos] : 0;
                pos += 2;
                if ((mode & 0x80) != 0) return 1;
                ReadVarInt(data, ref pos);
                return 0;
            default: return 0;
        }
    }

    /// <summary>
    /// One byte below 0x80, else two bytes with the low seven bits of the first as the high part.
    /// Never throws: past the end it still advances pos, so pos &gt; data.Length marks a value cut
    /// short.
    /// </summary>
    public static int ReadVarInt(byte[] data, ref int pos)
    {
        int first = pos < data.Length ? data[pos] : 0;
        pos++;
        if ((first & 0x80) == 0) return first;
        int second = pos < data.Length ? data[pos] : 0;
        pos++;
        return (first & 0x7F) << 8 | second;
    }
}
