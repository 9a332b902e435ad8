/*
 * Reads an M64 sequence file and returns a list of text log lines describing its structure and
 * problems, in three passes over the same byte array. The first pass walks sequence-level commands
 * from offset 0, or from offset 4 after a 0x00 0x02 wrapper header. It follows jumps and calls and
 * collects channel start offsets from 0x90–0x9F commands. The second pass walks each collected
 * channel, logging decay settings and gathering layer start offsets grouped by layer index; the
 * third walks each layer start while tracking calls, loop markers and a count of note and delay
 * commands. Opcodes not handled inline are sized by M64CommandReader, and every finding, including
 * a caught exception, is reported as a log line rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Sm64DecompLevelViewer.Services.Audio
{
    /// <summary>
    /// Standalone verification for SM64 M64 sequence compliance.
    /// Detects structural errors, infinite loops, bad jumps, and out-of-bounds offsets.
    /// </summary>
    internal static class M64Diagnostics
    {
        /// <summary>
        /// Returns the accumulated log in the order findings were made, with ERROR, WARNING,
        /// CRITICAL or Info prefixes. A null path reports "File not found" because File.Exists
        /// returns false for null.
        /// </summary>
        public static System.Collections.Generic.List<string> DiagnoseM64(string filePath)
        {
            var logs = new System.Collections.Generic.List<string>();
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    logs.Add($"ERROR: File not found at path: {filePath}");
                    return logs;
                }

                // The whole file is held in memory, and every pass indexes into this one array by
                // absolute offset.
                var data = System.IO.File.ReadAllBytes(filePath);
                logs.Add($"Diagnosing M64: {System.IO.Path.GetFileName(filePath)} ({data.Length} bytes)");

                // Files shorter than 6 bytes stop here, which also keeps the reads of bytes 0 to 3
                // for the wrapper check in range.
                if (data.Length < 6)
                {
                    logs.Add("ERROR: M64 file is too short (minimum size is 6 bytes).");
                    return logs;
                }

                int pos = 0;
                if (data[0] == 0x00 && data[1] == 0x02)
                {
                    logs.Add("Info: Found M64 sequence wrapper header (first 2 bytes are 0x00 0x02).");
                    // The length is big-endian: bytes 0x01 0x20 give (0x01 << 8) | 0x20 = 288.
                    int wrapperSize = (data[2] << 8) | data[3];
                    logs.Add($"Info: Sequence wrapper length specified as {wrapperSize} bytes.");
                    pos = 4;
                }

                // Holds distinct, in-bounds channel start offsets in discovery order; the channel
                // pass iterates this list.
                var channelOffsets = new System.Collections.Generic.List<int>();
                // Offsets are kept with the offset their call returns to (-1 outside calls), so a
                // subroutine called from two places is walked from both.
                var visitedOffsets = new System.Collections.Generic.HashSet<(int, int)>();
                // Each entry is the offset just past a call's operands; its top also forms the
                // second half of the visited-state key.
                var returnOffsets = new System.Collections.Generic.Stack<int>();

                bool seqEnd = false;
                while (pos < data.Length && !seqEnd)
                {
                    // Any offset reached a second time with the same return offset, whether
                    // through a jump, call or fall-through, ends the sequence pass.
                    var state = (pos, returnOffsets.Count > 0 ? returnOffsets.Peek() : -1);
                    if (visitedOffsets.Contains(state))
                    {
                        logs.Add($"WARNING: Infinite loop detected in sequence control structure at offset 0x{pos:X}");
                        break;
                    }
                    visitedOffsets.Add(state);

                    // The opcode byte is consumed here, so each branch below starts with pos on
                    // the first operand byte.
                    byte cmd = data[pos++];

                    if (cmd == 0xFF)
                    {
                        // 0xFF inside a call returns to the call site.
                        if (returnOffsets.Count > 0)
                        {
                            // Resumes at the command after the call, because the push stored the
                            // position past the two target bytes.
                            pos = returnOffsets.Pop();
                            continue;
                        }
                        logs.Add($"Info: Sequence End command (0xFF) reached at offset 0x{pos - 1:X}");
                        break;
                    }
                    else if (cmd == 0xFB) // Jump
                    {
                        // Targets are two big-endian bytes, and pos - 3 points back at the opcode.
                        // For example, FB 00 40 at 0x10 jumps to 0x40, leaves pos at 0x13 and logs
                        // 0x10.
                        int jumpTarget = (data[pos++] << 8) | data[pos++];
                        logs.Add($"Info: Sequence JUMP to 0x{jumpTarget:X} found at offset 0x{pos - 3:X}");
                        if (jumpTarget < 0 || jumpTarget >= data.Length)
                        {
                            logs.Add($"CRITICAL: Sequence Jump points to out-of-bounds offset 0x{jumpTarget:X}");
                            break;
                        }
                        // A jump back to code already walked with the same return offset is caught
                        // by the visited check on the next iteration.
                        pos = jumpTarget;
                    }
                    else if (cmd == 0xFC) // Call
                    {
                        int callTarget = (data[pos++] << 8) | data[pos++];
                        logs.Add($"Info: Sequence CALL to 0x{callTarget:X} found at offset 0x{pos - 3:X}");
                        if (callTarget < 0 || callTarget >= data.Length)
                        {
                            logs.Add($"CRITICAL: Sequence Call points to out-of-bounds offset 0x{callTarget:X}");
                            break;
                        }
                        // Pushing pos after both operand bytes makes a later 0xFF resume at the
                        // next command rather than re-reading the target.
                        returnOffsets.Push(pos);
                        pos = callTarget;
                    }
                    else if (cmd >= 0x90 && cmd <= 0x9F)
                    {
                        // The low nibble selects the channel, so 0x93 starts channel 3.
                        int chanIdx = cmd & 0x0F;
                        int chanOffset = (data[pos++] << 8) | data[pos++];
                        logs.Add($"Info: Start Channel {chanIdx} pointing to offset 0x{chanOffset:X} at offset 0x{pos - 3:X}");
                        // A bad channel offset is logged, but the sequence pass carries on, unlike
                        // an out-of-bounds jump or call.
                        if (chanOffset < 0 || chanOffset >= data.Length)
                        {
                            logs.Add($"CRITICAL: Channel {chanIdx} start offset 0x{chanOffset:X} is out of bounds!");
                        }
                        else
                        {
                            // Two start commands with the same offset yield one channel walk.
                            if (!channelOffsets.Contains(chanOffset))
                            {
                                channelOffsets.Add(chanOffset);
                            }
                        }
                    }
                    else if (cmd == 0xD3)
                    {
                        // Set mute behavior (1 byte)
                        byte muteFlags = data[pos++];
                        // One operand byte has been consumed, so pos - 2 is the opcode's offset.
                        logs.Add($"Info: Set mute behavior to 0x{muteFlags:X2} at offset 0x{pos - 2:X}");
                    }
                    else if (cmd == 0xD7)
                    {
                        // Init channels (2 bytes)
                        int initMask = (data[pos++] << 8) | data[pos++];
                        logs.Add($"Info: Init channels mask 0x{initMask:X4} at offset 0x{pos - 3:X}");
                    }
                    else
                    {
                        // The reader receives pos by reference and may move it; the size it
                        // returns is then added, so together they must place pos on the next
                        // opcode.
                        int seqCmdSize = M64CommandReader.GetSeqCmdSize(cmd, data, ref pos);
                        pos += seqCmdSize;
                    }
                }

                // Keyed by layer index, each list holds distinct offsets. Layers with the same
                // index from different channels share one list and are scanned once per offset.
                var layerOffsets = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
                // This set is cleared for each channel, so channels may share bytes and only a
                // channel that reaches its own bytes again stops with the loop warning.
                var channelVisited = new System.Collections.Generic.HashSet<int>();

                foreach (var startOffset in channelOffsets)
                {
                    channelVisited.Clear();
                    logs.Add($"--- Diagnosing Channel at offset 0x{startOffset:X} ---");
                    int cPos = startOffset;
                    bool chanEnd = false;
                    // A channel walk ends on 0xFF, an out-of-bounds jump, a revisited offset, or
                    // running off the end of the data.
                    while (cPos < data.Length && !chanEnd)
                    {
                        if (channelVisited.Contains(cPos))
                        {
                            logs.Add($"WARNING: Infinite loop detected in Channel parsing at offset 0x{cPos:X}");
                            break;
                        }
                        channelVisited.Add(cPos);

                        byte cCmd = data[cPos++];
                        // The channel pass keeps no return stack, so 0xFF always ends the walk of
                        // this channel.
                        if (cCmd == 0xFF)
                        {
                            break;
                        }
                        else if (cCmd == 0xFB) // Jump
                        {
                            int jTarget = (data[cPos++] << 8) | data[cPos++];
                            if (jTarget < 0 || jTarget >= data.Length)
                            {
                                logs.Add($"CRITICAL: Channel JUMP points to out-of-bounds offset 0x{jTarget:X}");
                                break;
                            }
                            cPos = jTarget;
                        }
                        else if (cCmd == 0xD9)
                        {
                            // The position after the read is one past the value byte, so cPos - 2
                            // is the opcode and cPos - 1 is the value.
                            byte decay = data[cPos++];
                            logs.Add($"Info: Channel set decay release to {decay} at offset 0x{cPos - 2:X}");
                            if (decay == 0)
                            {
                                logs.Add($"WARNING: Decay release value is 0 (may cause sound cutoffs or pops) at offset 0x{cPos - 1:X}");
                            }
                        }
                        else if ((cCmd & 0xF0) == 0x90)
                        {
                            // The low nibble is the layer index, so 0x92 sets layer 2. As in the
                            // sequence pass, an out-of-bounds offset is logged but the walk
                            // continues.
                            int layerIdx = cCmd & 0x0F;
                            int layerOffset = (data[cPos++] << 8) | data[cPos++];
                            logs.Add($"Info: Set Layer {layerIdx} pointing to offset 0x{layerOffset:X} at offset 0x{cPos - 3:X}");
                            if (layerOffset < 0 || layerOffset >= data.Length)
                            {
                                logs.Add($"CRITICAL: Layer {layerIdx} points to out-of-bounds offset 0x{layerOffset:X}");
                            }
                            else
                            {
                                if (!layerOffsets.ContainsKey(layerIdx))
                                {
                                    layerOffsets[layerIdx] = new System.Collections.Generic.List<int>();
                                }
                                if (!layerOffsets[layerIdx].Contains(layerOffset))
                                {
                                    layerOffsets[layerIdx].Add(layerOffset);
                                }
                            }
                        }
                        else
                        {
                            // Channel commands other than 0xFF, 0xFB, 0xD9 and 0x90–0x9F are sized
                            // by the reader in the same ref-then-add way as the sequence pass.
                            int chanCmdSize = M64CommandReader.GetChanCmdSize(cCmd, data, ref cPos);
                            cPos += chanCmdSize;
                        }
                    }
                }

                // Layers are scanned in dictionary order by index, and each start offset within an
                // index in the order it was collected.
                logs.Add($"--- Diagnosing Layers & Note Commands ---");
                foreach (var kvp in layerOffsets)
                {
                    int lIdx = kvp.Key;
                    foreach (var startOffset in kvp.Value)
                    {
                        logs.Add($"Scanning Layer {lIdx} at offset 0x{startOffset:X}");
                        int lPos = startOffset;
                        bool layerEnd = false;
                        // callDepth and layerReturns move together: each call increments one and
                        // pushes the other, and each nested 0xFF reverses both.
                        int callDepth = 0;
                        var layerReturns = new System.Collections.Generic.Stack<int>();
                        // Despite its name, this counts note and delay commands, one per command,
                        // regardless of their duration values.
                        int totalDelayTicks = 0;
                        int loopStartCount = 0;
                        int loopEndCount = 0;
                        // This map is created anew for each layer start, so two layers may walk
                        // the same bytes without tripping the loop check. It keeps each offset,
                        // with the offset its call returns to (-1 outside calls), and the count
                        // below when first reached.
                        var layerVisited = new System.Collections.Generic.Dictionary<(int, int), int>();
                        while (lPos < data.Length && !layerEnd)
                        {
                            var state = (lPos, layerReturns.Count > 0 ? layerReturns.Peek() : -1);
                            // Any revisit ends the scan of this layer start; the two branches
                            // differ only in the message.
                            if (layerVisited.TryGetValue(state, out int delaysBefore))
                            {
                                // This counts delay and note commands walked, not ticks. An
                                // unchanged count means the revisited code emitted no note or
                                // delay before coming back.
                                if (totalDelayTicks == delaysBefore)
                                {
                                    // For example, a layer that jumps back to its own start with
                                    // only a volume command in between reaches the start again
                                    // with the count unchanged.
                                    logs.Add($"CRITICAL: Infinite loop with ZERO tick delay/notes detected at offset 0x{lPos:X}! This WILL hang the N64 audio driver CPU thread!");
                                    break;
                                }
                                else
                                {
                                    logs.Add($"WARNING: Layer jump back (loop) to 0x{lPos:X} detected.");
                                    break;
                                }
                            }
                            // The count is stored at first arrival, since a second arrival leaves
                            // the loop before reaching this line.
                            layerVisited[state] = totalDelayTicks;

                            byte lCmd = data[lPos++];
                            if (lCmd == 0xFF)
                            {
                                // 0xFF inside a call returns to the call site and only ends the
                                // layer at depth 0.
                                if (callDepth > 0)
                                {
                                    logs.Add($"Info: Layer return from call at offset 0x{lPos - 1:X}");
                                    callDepth--;
                                    // Resumes after the call's operands, and the new key drops
                                    // back to the caller's return offset.
                                    lPos = layerReturns.Pop();
                                    continue;
                                }
                                logs.Add($"Info: Layer End (0xFF) reached at offset 0x{lPos - 1:X}");
                                break;
                            }
                            else if (lCmd == 0xFB) // Jump
                            {
                                int jTarget = (data[lPos++] << 8) | data[lPos++];
                                if (jTarget < 0 || jTarget >= data.Length)
                                {
                                    logs.Add($"CRITICAL: Layer JUMP points to out-of-bounds offset 0x{jTarget:X}");
                                    break;
                                }
                                lPos = jTarget;
                            }
                            else if (lCmd == 0xFC) // Call
                            {
                                int cTarget = (data[lPos++] << 8) | data[lPos++];
                                logs.Add($"Info: Layer CALL to 0x{cTarget:X} at offset 0x{lPos - 3:X}");
                                // Depth is raised before the bounds check, so the warning fires on
                                // the fifth nested call (depth 5) even when that call's target is
                                // out of range.
                                callDepth++;
                                if (callDepth > 4)
                                {
                                    logs.Add($"CRITICAL: Layer call stack depth is {callDepth} (exceeds SM64 audio driver limit of 4 calls). This WILL crash the audio driver stack memory!");
                                }
                                if (cTarget < 0 || cTarget >= data.Length)
                                {
                                    logs.Add($"CRITICAL: Layer call points to out-of-bounds offset 0x{cTarget:X}");
                                    break;
                                }
                                layerReturns.Push(lPos);
                                lPos = cTarget;
                            }
                            else if (lCmd == 0xF8) // Loop Start
                            {
                                // Only the loop's iteration byte is skipped; no return point is
                                // recorded, so the walk passes through the body once.
                                loopStartCount++;
                                lPos += 1; // iterCount (byte)
                            }
                            else if (lCmd == 0xF7) // Loop End
                            {
                                loopEndCount++;
                                // The counts are cumulative across the whole layer scan, not
                                // nested, so a warning appears only when ends have outnumbered
                                // starts at that point.
                                if (loopEndCount > loopStartCount)
                                {
                                    logs.Add($"WARNING: Loop End (0xF7) encountered without matching Loop Start (0xF8) at offset 0x{lPos - 1:X}");
                                }
                            }
                            else if (lCmd == 0xC0)
                            {
                                int startPos = lPos;
                                // The reader advances lPos past the variable-length value; a
                                // result beyond the array length means it ran off the end, and the
                                // while condition then ends the walk.
                                M64CommandReader.ReadVarInt(data, ref lPos);
                                totalDelayTicks++;
                                if (lPos > data.Length)
                                {
                                    logs.Add($"CRITICAL: Malformed Delay varint at offset 0x{startPos:X} reads out of file bounds!");
                                }
                            }
                            else if (lCmd >= 0x00 && lCmd <= 0x3F)
                            {
                                // Notes in 0x00–0x3F carry a duration varint, a velocity byte and
                                // a gate byte, and count toward the note-and-delay total.
                                totalDelayTicks++;
                                int startPos = lPos;
                                M64CommandReader.ReadVarInt(data, ref lPos);
                                if (lPos > data.Length)
                                {
                                    logs.Add($"CRITICAL: Malformed Type 0 note duration varint at offset 0x{startPos:X} reads out of file bounds!");
                                    break;
                                }
                                lPos += 1; // velocity
                                int gateTimePos = lPos;
                                // The gate byte is only read when it lies inside the array;
                                // otherwise the scan of this layer stops.
                                if (lPos >= data.Length)
                                {
                                    logs.Add($"CRITICAL: Malformed Type 0 note gateTime at offset 0x{gateTimePos:X} reads out of file bounds!");
                                    break;
                                }
                                byte gateTime = data[lPos++];
                            }
                            else if (lCmd >= 0x40 && lCmd <= 0x7F)
                            {
                                // Notes in 0x40–0x7F carry a duration varint and a velocity byte,
                                // but no gate byte.
                                totalDelayTicks++;
                                int startPos = lPos;
                                M64CommandReader.ReadVarInt(data, ref lPos);
                                if (lPos > data.Length)
                                {
                                    logs.Add($"CRITICAL: Malformed Type 1 note duration varint at offset 0x{startPos:X} reads out of file bounds!");
                                    break;
                                }
                                lPos += 1; // velocity
                            }
                            else if (lCmd >= 0x80 && lCmd <= 0xBF)
                            {
                                // Notes in 0x80–0xBF have two fixed operand bytes.
                                totalDelayTicks++;
                                lPos += 2; // 2 data bytes
                            }
                            else
                            {
                                // Remaining layer opcodes, including any operand bytes the reader
                                // needs to inspect, are sized through the same ref-then-add
                                // pattern.
                                int layerCmdSize = M64CommandReader.GetLayerCmdSize(lCmd, data, ref lPos);
                                lPos += layerCmdSize;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Lines logged before the exception are kept, and the message and stack trace are
                // appended as one final entry. This covers operand reads that run past the end of
                // the array.
                logs.Add($"CRITICAL DIAGNOSTIC ERROR: Exception occurred during analysis: {ex.Message}\n{ex.StackTrace}");
            }

            // On every path, including early errors, the caller receives a list and never an
            // exception.
            return logs;
        }
    }
}
