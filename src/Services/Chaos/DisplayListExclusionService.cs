/*
 * Turns a seeded share of gsSPDisplayList calls, and optionally gsSPBranchList calls, in the actor
 * and level C sources into commented, restorable replacement calls. Prepare builds a staged copy
 * through ChaosRunPlan and runs ApplyToStage on it, and Apply commits that plan. ApplyToStage
 * first undoes earlier exclusions and the older hook patches. It then checks that gbi.h defines
 * the needed macros, transforms every .c file, and writes all changed files in one step that rolls
 * back on failure. Each excluded call keeps its original text in Base64 inside a comment, so
 * Restore can put it back before the next pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>Code-safe, exact-cent per-DL skipping for actors/levels with guarded restore patches.</summary>
internal static class DisplayListExclusionService
{
    /// <summary>
    /// Restore treats any copy of this text that survives its regex as a marker it could not parse.
    /// </summary>
    private const string Marker = "LANNERIX_DL_EXCLUDED";
    /// <summary>
    /// Matches a marker comment with its Base64 payload and the replacement call Transform wrote
    /// right after it; group 1 is the payload and group 2 is the call.
    /// </summary>
    private static readonly Regex SavedCall = new(@"/\* LANNERIX_DL_EXCLUDED ([A-Za-z0-9+/=]+) \*/ (gsDPNoOp\(\)|gsSPEndDisplayList\(\))", RegexOptions.CultureInvariant);
    /// <summary>
    /// A nonzero alternative passes level 0 to ApplyToStage, so that pass only restores and cleans
    /// up. AlternativeExclusionService then works on the same stage and its result is returned. On
    /// any exception the plan is disposed before rethrowing.
    /// </summary>
    internal static (ChaosRunPlan Plan, DisplayListExclusionResult Result) Prepare(string root, int level, uint seed, bool includeBranches, CancellationToken token = default, int alternative = 0)
    {
        var plan = ChaosRunPlan.Create(root, token, ["include", "src", "actors", "levels"]);
        try
        {
            plan.SettingsJson = JsonSerializer.Serialize(new { operation = "display-list exclusion", level, seed, includeBranches });
            var result = ApplyToStage(plan.StageRoot, alternative == 0 ? level : 0, seed, includeBranches, token);
            if (alternative != 0) result = AlternativeExclusionService.ApplyToStage(plan.StageRoot, alternative, seed, token);
            // Serialized again so the recorded settings include the alternative number.
            plan.SettingsJson = JsonSerializer.Serialize(new { operation = "display-list exclusion", level, alternative, seed, includeBranches });
            plan.Seal(token);
            return (plan, result);
        }
        catch { plan.Dispose(); throw; }
    }

    /// <summary>
    /// Commits without a cancellation token. Any status other than Completed becomes an
    /// AggregateException whose message carries the run message and the recovery path.
    /// </summary>
    internal static DisplayListExclusionResult Apply(string root, int level, uint seed, bool includeBranches)
    {
        var (plan, result) = Prepare(root, level, seed, includeBranches);
        using (plan)
        {
            var run = plan.Commit(default);
            if (run.Status != ChaosRunStatus.Completed) throw new AggregateException(run.Message + "\n" + run.RecoveryPath, new IOException(run.Message));
            return result;
        }
    }

    /// <summary>
    /// The level sets tenths of calls to exclude: 0 excludes nothing and only undoes earlier
    /// changes, and 9 targets roughly 90 percent. Every file is transformed in memory before
    /// anything is written, so a parse error in any file leaves all files untouched.
    /// </summary>
    internal static DisplayListExclusionResult ApplyToStage(string root, int level, uint seed, bool includeBranches, CancellationToken token = default)
    {
        if (level is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(level));
        // Alternative exclusions on the stage go to AlternativeExclusionService.RestoreStage
        // before any file here is read.
        AlternativeExclusionService.RestoreStage(root, token);
        var gbi = Path.Combine(root, "include", "PR", "gbi.h");
        if (!File.Exists(gbi)) throw new InvalidDataException("SM64 include/PR/gbi.h was not found.");
        var gbiText = File.ReadAllText(gbi);
        // Each macro must appear as a function-like #define; otherwise the method throws before
        // any change is recorded.
        foreach (var macro in new[] { "gsSPDisplayList", "gsDPNoOp", "gsSPEndDisplayList", "gsSPBranchList" })
            if (!Regex.IsMatch(gbiText, @"#\s*define\s+" + macro + @"\s*\(")) throw new InvalidDataException($"The target GBI does not define {macro}; no files were changed.");
        var changes = new List<Change>(); int calls = 0, changedCalls=0;
        foreach (var dir in new[] { "actors", "levels" })
        {
            string path = Path.Combine(root, dir); if (!Directory.Exists(path)) continue;
            // Ordinal path order makes the file order, and so the commit order, the same on every
            // run.
            foreach (var file in Directory.EnumerateFiles(path, "*.c", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                // Decode throws on invalid UTF-8. Restore runs before Transform, so a new seed or
                // level starts from the original calls instead of stacking markers.
                var original = File.ReadAllBytes(file); var r = Transform(Restore(Decode(original)), level, seed, includeBranches);
                calls += r.TotalCalls; changedCalls += r.ExcludedCalls; Add(file, original, r.Text, ref changes);
            }
        }
        // gbi.h always goes through RemoveLegacyHeader; Add drops it again when nothing was
        // removed.
        Add(gbi, File.ReadAllBytes(gbi), RemoveLegacyHeader(gbiText), ref changes);
        var renderer = Path.Combine(root, "src", "game", "rendering_graph_node.c");
        if (File.Exists(renderer)) { var data = File.ReadAllBytes(renderer); Add(renderer, data, RemoveLegacyGraph(Decode(data)), ref changes); }
        var config = Path.Combine(root, "include", "chaos_config.h");
        // Deletes whole CHAOS_DL_EXCLUSION_LEVEL, CHAOS_DL_EXCLUSION_TRIGGER and
        // CHAOS_DL_EXCLUDE_SKYBOX define lines, newline included.
        if (File.Exists(config)) { var data = File.ReadAllBytes(config); var text = Regex.Replace(Decode(data), @"(?m)^[ \t]*#define[ \t]+CHAOS_DL_(?:EXCLUSION_LEVEL|EXCLUSION_TRIGGER|EXCLUDE_SKYBOX)\b[^\r\n]*(?:\r?\n|$)", ""); Add(config, data, text, ref changes); }
        // Finding no calls is an error only when something was meant to be excluded; level 0 may
        // run on an empty tree just to clean up.
        if (level > 0 && calls == 0) throw new InvalidDataException("No actor/level display-list calls were found; no files were changed.");
        Commit(changes);
        return new DisplayListExclusionResult(calls, changedCalls, changes.Count);
    }

    /// <summary>
    /// Each call's target is hashed with the seed, and the call is excluded when hash % 100 &lt;
    /// level * 10. For level 3 that means remainders 0 to 29. The same target with the same seed
    /// gets the same decision in every file.
    /// </summary>
    internal static (string Text, int TotalCalls, int ExcludedCalls) Transform(string source, int level, uint seed, bool includeBranches)
    {
        if (level is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(level));
        // CodeMask keeps length and line breaks, so match indices in code point at the same
        // characters in source. Calls inside comments, literals or preprocessor lines are blanked
        // and never match.
        source = Restore(source); var code = CodeMask(source); var output = new StringBuilder(); int cursor = 0, calls = 0, changed = 0;
        foreach (Match m in Regex.Matches(code, @"\b(gsSPDisplayList|gsSPBranchList)\s*\("))
        {
            bool branch = m.Groups[1].Value == "gsSPBranchList"; int open = code.IndexOf('(', m.Index), depth = 1, i = open + 1;
            // When the loop ends, i is one past the matching closing parenthesis.
            for (; i < code.Length && depth > 0; i++) if (code[i] == '(') depth++; else if (code[i] == ')') depth--;
            if (depth != 0) throw new InvalidDataException("Unbalanced display-list call; no output generated.");
            var argument = Regex.Replace(code[(open + 1)..(i - 1)], @"\s+", ""); if (argument.Length == 0) throw new InvalidDataException("Display-list call has no target.");
            calls++;
            // Calls that are not excluded are still counted, and branches are skipped unless
            // includeBranches is set.
            if (level == 0 || (branch && !includeBranches) || Hash(argument, seed) % 100 >= level * 10) continue;
            // Taken from source, not code, so comments inside the call are kept in the saved text.
            var original = source[m.Index..i];
            output.Append(source, cursor, m.Index - cursor);
            // A branch becomes an end-of-list call and a plain call becomes a no-op; Restore
            // checks this pairing when it decodes the marker.
            output.Append("/* LANNERIX_DL_EXCLUDED ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(original))).Append(" */ ")
                  .Append(branch ? "gsSPEndDisplayList()" : "gsDPNoOp()");
            cursor = i; changed++;
        }
        output.Append(source, cursor, source.Length - cursor);
        return (output.ToString(), calls, changed);
    }

    /// <summary>
    /// Each marker is decoded and must hold a saved gsSPDisplayList or gsSPBranchList call,
    /// followed by the replacement call of the matching kind; any mismatch throws. A marker altered
    /// so that the regex no longer matches it fails the final Marker check instead.
    /// </summary>
    internal static string Restore(string source)
    {
        var restored = SavedCall.Replace(source, match =>
        {
            string original;
            try { original = Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)); }
            catch (FormatException ex) { throw new InvalidDataException("Invalid exclusion restore marker.", ex); }
            bool branch = original.StartsWith("gsSPBranchList", StringComparison.Ordinal);
            if ((!branch && !original.StartsWith("gsSPDisplayList", StringComparison.Ordinal))
                || match.Groups[2].Value != (branch ? "gsSPEndDisplayList()" : "gsDPNoOp()"))
                throw new InvalidDataException("Edited exclusion marker; restore refused to preserve external changes.");
            return original;
        });
        if (restored.Contains(Marker, StringComparison.Ordinal)) throw new InvalidDataException("Unrecognized or edited exclusion marker; no files were changed.");
        return restored;
    }

    /// <summary>
    /// Only the exact conditional block is collapsed into the single plain gSPDisplayList define.
    /// Any remaining mention of should_exclude_display_list is a hook in another shape, and the
    /// method throws rather than overwrite it.
    /// </summary>
    internal static string RemoveLegacyHeader(string source)
    {
        var macroBlock = new Regex(@"(?m)^#if defined\(_LANGUAGE_C\) \|\| defined\(_LANGUAGE_C_DIRECT\)\r?\n#include ""chaos_config.h""\r?\n#ifdef CHAOS_DL_EXCLUSION_LEVEL\r?\nextern int should_exclude_display_list\(const void \*dl\);\r?\n#define[^\r\n]*should_exclude_display_list[^\r\n]*\r?\n#else\r?\n#define[^\r\n]*gSPDisplayList[^\r\n]*\r?\n#endif\r?\n#else\r?\n#define[^\r\n]*gSPDisplayList[^\r\n]*\r?\n#endif");
        var restored = macroBlock.Replace(source, "#define\tgSPDisplayList(pkt,dl)\tgDma1p(pkt,G_DL,dl,0,G_DL_PUSH)");
        if (restored.Contains("should_exclude_display_list", StringComparison.Ordinal)) throw new InvalidDataException("Unrecognized legacy GBI hook; refusing to overwrite it. Restore that hook before applying exclusions.");
        return restored;
    }

    /// <summary>
    /// Line endings are normalized to LF so the fixed patterns match. The cut runs from the include
    /// through the #endif and blank line, keeping the geo_append_display_list definition. CRLF is
    /// restored if the input had any, and the input is returned as-is when no patch is found.
    /// </summary>
    internal static string RemoveLegacyGraph(string source)
    {
        string text = source.Replace("\r\n", "\n");
        var start = text.IndexOf("#include \"chaos_config.h\"\n\n#ifdef CHAOS_DL_EXCLUSION_LEVEL\nextern u32 gGlobalTimer;", StringComparison.Ordinal);
        if (start >= 0) { var end = text.IndexOf("#endif\n\nstatic void geo_append_display_list(void *displayList, s16 layer) {", start, StringComparison.Ordinal); if (end < 0) throw new InvalidDataException("Incomplete legacy exclusion renderer patch."); text = text.Remove(start, end + "#endif\n\n".Length - start); }
        if (text.Contains("should_exclude_display_list", StringComparison.Ordinal)) throw new InvalidDataException("Unrecognized legacy renderer hook; no files were changed.");
        return start < 0 ? source : source.Contains("\r\n") ? text.Replace("\n", "\r\n") : text;
    }

    /// <summary>
    /// The seed is XORed into the starting value, then each UTF-8 byte is XORed in and multiplied;
    /// uint arithmetic wraps on overflow.
    /// </summary>
    private static uint Hash(string target, uint seed)
    {
        uint h = 2166136261u ^ seed;
        foreach (var b in Encoding.UTF8.GetBytes(target)) h = (h ^ b) * 16777619u;
        return h;
    }
    /// <summary>
    /// Comments, string and character literals, and preprocessor lines become spaces, while \r and
    /// \n stay, so the result has the same length and line positions as source.
    /// </summary>
    internal static string CodeMask(string source)
    {
        var chars = source.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            int start = i;
            if (source[i] == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                int close = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (close < 0) throw new InvalidDataException("Unterminated C comment.");
                // Leaves i on the closing slash, so the blanked span covers the whole comment.
                i = close + 1;
            }
            else if (source[i] == '/' && i + 1 < source.Length && source[i + 1] == '/')
                while (i + 1 < source.Length && source[i + 1] != '\n') i++;
            else if (source[i] == '"' || source[i] == '\'')
            {
                char q = source[i++];
                // A backslash skips the next character, so an escaped quote does not end the
                // literal.
                while (i < source.Length && source[i] != q) { if (source[i] == '\\') i++; i++; }
                if (i >= source.Length) throw new InvalidDataException("Unterminated C literal.");
            }
            else if (source[i] == '#' && IsDirectiveStart(source, i))
            {
                while (i + 1 < source.Length && !(source[i + 1] == '\n' && source[i] != '\\' && !(source[i] == '\r' && i > 0 && source[i - 1] == '\\'))) i++;
            }
            else continue;
            // The span from start through i is blanked inclusively.
            for (int j = start; j <= i; j++) if (chars[j] is not '\n' and not '\r') chars[j] = ' ';
        }
        return new string(chars);
    }
    /// <summary>
    /// A '#' starts a directive only if nothing but spaces, tabs or \r comes before it on its line.
    /// </summary>
    private static bool IsDirectiveStart(string source, int position)
    {
        for (int i = position - 1; i >= 0 && source[i] != '\n'; i--)
            if (source[i] is not ' ' and not '\t' and not '\r') return false;
        return true;
    }
    private static bool HasBom(byte[] data) => data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf;
    /// <summary>
    /// Strips a UTF-8 BOM and throws on invalid bytes instead of substituting characters.
    /// </summary>
    private static string Decode(byte[] data) => new UTF8Encoding(false, true).GetString(data, HasBom(data) ? 3 : 0, data.Length - (HasBom(data) ? 3 : 0));
    private static void Add(string path, byte[] before, string text, ref List<Change> changes)
    {
        // The BOM is put back if the original had one. Files whose bytes come out identical are
        // not recorded, so Commit never touches them.
        var after = Encoding.UTF8.GetBytes(text); if (HasBom(before)) after = new byte[] { 0xef, 0xbb, 0xbf }.Concat(after).ToArray(); if (!before.SequenceEqual(after)) changes.Add(new Change(path, before, after));
    }
    /// <summary>
    /// All new contents go to temp files next to the targets first. Every target is then checked
    /// against its Before bytes, and checked again just before its swap. A .bak is created only
    /// when none exists, so the earliest backup is kept. On failure, swapped files are restored
    /// from Before in reverse order, except files edited since, and all errors are collected. Temp
    /// files are deleted in every case.
    /// </summary>
    private static void Commit(List<Change> changes)
    {
        var temps = new Dictionary<string, string>(); var committed = new List<Change>();
        try
        {
            foreach (var c in changes) { var tmp = c.Path + ".lannerix-" + Guid.NewGuid().ToString("N") + ".tmp"; temps.Add(c.Path, tmp); File.WriteAllBytes(tmp, c.After); }
            foreach (var c in changes) if (!File.ReadAllBytes(c.Path).SequenceEqual(c.Before)) throw new IOException("A source file changed while exclusions were staged; retry after saving your edits.");
            foreach (var c in changes)
            {
                if (!File.ReadAllBytes(c.Path).SequenceEqual(c.Before)) throw new IOException("External edits prevented replacement of " + c.Path);
                if (!File.Exists(c.Path + ".bak")) File.Copy(c.Path, c.Path + ".bak");
                File.Move(temps[c.Path], c.Path, true);
                committed.Add(c);
            }
        }
        catch (Exception ex)
        {
            var errors = new List<Exception> { ex };
            foreach (var c in Enumerable.Reverse(committed))
                try { if (!File.ReadAllBytes(c.Path).SequenceEqual(c.After)) throw new IOException("External edits prevented rollback of " + c.Path); File.WriteAllBytes(temps[c.Path], c.Before); File.Move(temps[c.Path], c.Path, true); }
                catch (Exception rollbackEx) { errors.Add(rollbackEx); }
            throw new AggregateException("Display-list exclusion failed; " + (errors.Count == 1 ? "committed source edits were rolled back." : "some files could not be rolled back."), errors);
        }
        finally { foreach (var tmp in temps.Values) if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Path with the exact bytes read and the bytes to write.
    /// </summary>
    private sealed record Change(string Path, byte[] Before, byte[] After);
}

/// <summary>
/// Counts from one exclusion pass: display-list calls seen, calls excluded, and files changed.
/// </summary>
internal sealed record DisplayListExclusionResult(int TotalCalls, int ExcludedCalls, int ChangedFiles);
