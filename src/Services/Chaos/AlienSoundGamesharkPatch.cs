using System;
using System.IO;

namespace Sm64DecompLevelViewer.Services.Chaos
{
    internal static class AlienSoundGamesharkPatch
    {
        internal const string PatternHelper =
@"static u32 *chaos_find_alien_instruction(u32 *code, s32 count) {
    u32 *target = NULL;
    s32 i;

    for (i = 0; i + 6 < count; i++) {
        if (code[i] == 0x90440000 && code[i + 1] == 0x288100C1
            && (code[i + 2] & 0xFFFF0000) == 0x14200000
            && (code[i + 3] == 0x00802825 || code[i + 3] == 0x008028DD)
            && code[i + 4] == 0x288100CB
            && (code[i + 5] & 0xFFFF0000) == 0x14200000
            && (code[i + 6] & 0xFFE0FFFF) == 0x24A0FF3F) {
            if (target != NULL) {
                return NULL;
            }
            target = &code[i + 3];
        }
    }
    return target;
}";

        internal const string Helper =
@"#if defined(CHAOS_AUDIO_DISTORTION_MASK) && (CHAOS_AUDIO_DISTORTION_MASK & 0x3FC01)
#if !defined(TARGET_N64) || (!defined(VERSION_US) && !defined(VERSION_JP))
#error Alien sounds requires the US/JP N64 sequence interpreter
#endif
static u32 *chaos_find_alien_instruction(u32 *code, s32 count) {
    u32 *target = NULL;
    s32 i;

    for (i = 0; i + 6 < count; i++) {
        if (code[i] == 0x90440000 && code[i + 1] == 0x288100C1
            && (code[i + 2] & 0xFFFF0000) == 0x14200000
            && (code[i + 3] == 0x00802825 || code[i + 3] == 0x008028DD)
            && code[i + 4] == 0x288100CB
            && (code[i + 5] & 0xFFFF0000) == 0x14200000
            && (code[i + 6] & 0xFFE0FFFF) == 0x24A0FF3F) {
            if (target != NULL) {
                return NULL;
            }
            target = &code[i + 3];
        }
    }
    return target;
}
static s32 chaos_is_gate_load(u32 *code, s32 count, s32 i) {
    u32 load;
    if (i < 0 || i + 2 >= count) return FALSE;
    load = code[i] & 0xFFE0FFFF;
    return (load == 0x92000002 || load == 0x92000003)
        && (code[i + 1] & 0xFFE0FFFF) == 0xA600003C
        && (code[i + 2] & 0xFC00FFFF) == 0x00000019;
}

static s32 chaos_variant_word(u32 *code, s32 count, s32 i, s32 mode, u32 *result) {
    u32 word = code[i];
    u32 field = word & 0xFFE0FFFF;
    u32 rs = (word >> 21) & 31;
    u32 rt = (word >> 16) & 31;
    u32 next;
    s32 j;

    *result = word;
    switch (mode) {
        case 0: /* Fold the decoded note into a 32-note range. */
            if (word != 0x00A91823 && word != 0x30A3001F) return FALSE;
            *result = 0x30A3001F;
            return TRUE;
        case 1: /* Read the portamento target byte as the note gate. */
            if (!chaos_is_gate_load(code, count, i)) return FALSE;
            *result = (word & 0xFFFF0000) | 3;
            return TRUE;
        case 2: /* Multiply velocity by the command register rather than itself. */
            if (i + 2 >= count || (word & 0xFC00FFFF) != 0x19) return FALSE;
            next = code[i + 1];
            if (next != 0x00A91823 && next != 0x30A3001F) return FALSE;
            if (rt != rs && rt != 5) return FALSE;
            if ((code[i + 2] & 0xFFFF07FF) != 0x12) return FALSE;
            *result = (word & 0xFFE0FFFF) | (5 << 16);
            return TRUE;
        case 3: /* Read the note delay as layer transposition. */
            if (field != 0x8600001E && field != 0x8600003C) return FALSE;
            for (j = i - 3; j < i; j++) {
                if (j < 0) continue;
                next = code[j] & 0xFFE0FFFF;
                if (next == 0x85A0001A || next == 0x85A00018) {
                    *result = (word & 0xFFFF0000) | 0x3C;
                    return TRUE;
                }
            }
            return FALSE;
        case 4: /* Read the instrument selector as channel transposition. */
            if (field != 0x85A0001A && field != 0x85A00018) return FALSE;
            for (j = i + 1; j <= i + 3 && j < count; j++) {
                next = code[j] & 0xFFE0FFFF;
                if (next == 0x8600001E || next == 0x8600003C) {
                    *result = (word & 0xFFFF0000) | 0x18;
                    return TRUE;
                }
            }
            return FALSE;
        case 5: /* Crosswire command bits into the portamento target (0..63). */
            if (field != 0x92000003 && field != 0x30A0003F) return FALSE;
            if (chaos_is_gate_load(code, count, i)) return FALSE;
            *result = 0x30A0003F | (rt << 16);
            return TRUE;
        case 6: /* Collapse low sample selection into the normal sample range. */
            if (field != 0x90600001 && field != 0x34000000) return FALSE;
            for (j = i + 1; j <= i + 2 && j < count; j++) {
                if (code[j] == (0x0040082A | (rt << 16))) {
                    *result = 0x34000000 | (rt << 16);
                    return TRUE;
                }
            }
            return FALSE;
        case 7: /* Square the gate byte instead of multiplying it by delay. */
            if (i < 2 || !chaos_is_gate_load(code, count, i - 2)) return FALSE;
            if (rs != ((code[i - 2] >> 16) & 31) || (rt != 4 && rt != rs)) return FALSE;
            *result = (word & 0xFFE0FFFF) | (rs << 16);
            return TRUE;
    }
    return FALSE;
}

static s32 chaos_apply_alien_variants(u32 *code, s32 count, u32 mask) {
    static const s32 expected[8] = { 2, 1, 1, 3, 3, 2, 2, 1 };
    s32 positions[16];
    u32 values[16];
    s32 planned = 0;
    s32 found;
    s32 i, mode, j;
    u32 value;

    /* Validate every selected operation before changing any instruction. */
    for (mode = 0; mode < 8; mode++) {
        if (!(mask & (1 << (10 + mode)))) continue;
        found = 0;
        for (i = 0; i < count; i++) {
            if (!chaos_variant_word(code, count, i, mode, &value)) continue;
            if (planned >= 16) return FALSE;
            for (j = 0; j < planned; j++) {
                if (positions[j] == i) return FALSE;
            }
            positions[planned] = i;
            values[planned++] = value;
            found++;
        }
        if (found != expected[mode]) return FALSE;
    }
    for (i = 0; i < planned; i++) code[positions[i]] = values[i];
    return TRUE;
}
/* 1 = installed; -1 = unsupported compiled interpreter; visible to debuggers. */
s32 gChaosAlienPatchStatus = 0;
static void chaos_install_alien_sound(void) {
    u32 *code = (u32 *) seq_channel_layer_process_script;
    u32 *target;
    u32 size;

    /* Only search this function, with an additional small scan limit. */
    size = (u32) get_instrument - (u32) code;
    if (size == 0 || size > 0x4000) {
        gChaosAlienPatchStatus = -1;
        return;
    }
    target = chaos_find_alien_instruction(code, size < 0x400 ? size / 4 : 256);
    if (target == NULL) {
        gChaosAlienPatchStatus = -1;
        stubbed_printf(""Alien sounds: unsupported compiled sequence interpreter\n"");
        return;
    }
    if (!chaos_apply_alien_variants(code, size / 4, CHAOS_AUDIO_DISTORTION_MASK)) {
        gChaosAlienPatchStatus = -1;
        stubbed_printf(""Alien variants: unsupported compiled sequence interpreter\n"");
        return;
    }
    /* Exact original corruption remains independently selectable as mode zero. */
#if CHAOS_AUDIO_DISTORTION_MASK & 1
    *target = 0x008028DD;
#endif
    osWritebackDCache(code, size);
    osInvalICache(code, size);
    gChaosAlienPatchStatus = 1;
}
#endif
";

        internal static void Apply(string root)
        {
            string path = Path.Combine(root, "src/audio/seqplayer.c");
            if (!File.Exists(path))
            {
                throw new InvalidDataException(
                    "alien sounds requires the original sequence interpreter");
            }
            string content = File.ReadAllText(path).Replace("\r\n", "\n");
            string original = content;
            if (!content.Contains("void init_sequence_players(void) {") ||
                !content.Contains("    for (i = 0; i < ARRAY_COUNT(gSequenceChannels); i++) {") ||
                !content.Contains("#include \"seqplayer.h\"")) {
                throw new InvalidDataException(
                    "alien sounds initialization does not match this audio source");
            }
            if (!content.Contains("#include \"chaos_config.h\"")) {
                content = content.Replace(
                    "#include \"seqplayer.h\"",
                    "#include \"seqplayer.h\"\n#include \"chaos_config.h\"");
            }
            if (!content.Contains("#include <ultra64.h>")) {
                content = content.Replace(
                    "#include <PR/ultratypes.h>",
                    "#include <PR/ultratypes.h>\n#include <ultra64.h>");
            }
            int existing = content.IndexOf("static u32 *chaos_find_alien_instruction",
                StringComparison.Ordinal);
            if (existing >= 0) {
                int start = content.LastIndexOf("#if defined(CHAOS_AUDIO_DISTORTION_MASK)",
                    existing, StringComparison.Ordinal);
                int end = content.IndexOf("void init_sequence_players(void) {", existing,
                    StringComparison.Ordinal);
                if (start < 0 || end < 0) {
                    throw new InvalidDataException(
                        "unrecognized existing alien interpreter patch");
                }
                content = content.Substring(0, start) + Helper + "\n" + content.Substring(end);
            } else {
                content = content.Replace(
                    "void init_sequence_players(void) {",
                    Helper + "\nvoid init_sequence_players(void) {");
            }
            content = content.Replace(
                "#if defined(CHAOS_AUDIO_DISTORTION_MASK) && (CHAOS_AUDIO_DISTORTION_MASK & 1)\n    chaos_install_alien_sound();",
                "#if defined(CHAOS_AUDIO_DISTORTION_MASK) && (CHAOS_AUDIO_DISTORTION_MASK & 0x3FC01)\n    chaos_install_alien_sound();");
            string statements =
@"#if defined(CHAOS_AUDIO_DISTORTION_MASK) && (CHAOS_AUDIO_DISTORTION_MASK & 0x3FC01)
    chaos_install_alien_sound();
#endif

";
            int loopStart = content.IndexOf(
                "    for (i = 0; i < ARRAY_COUNT(gSequenceChannels); i++) {",
                content.IndexOf("void init_sequence_players(void) {",
                    StringComparison.Ordinal),
                StringComparison.Ordinal);
            if (loopStart < 0) {
                throw new InvalidDataException("alien sounds initialization loop is missing");
            }
            if (!content.Contains(statements)) {
                content = content.Insert(loopStart, statements);
            }
            if (content != original) {
                if (!File.Exists(path + ".bak")) File.Copy(path, path + ".bak");
                File.WriteAllText(path, content);
            }
        }

    }
}
