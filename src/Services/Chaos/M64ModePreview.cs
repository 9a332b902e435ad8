/*
 * Previews an M64 mutation without writing files. It runs M64Corruptor.Mutate over the source with
 * a Random seeded from seed, so the same inputs give the same image. It then scans the unmodified
 * source for commands and reports the selected modes that no eligible command could apply to. It
 * also reports how many harmony-skip notes the mutation logged.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>In-memory per-mode preview using the same deterministic path the build uses.</summary>
internal sealed record M64ModePreviewResult(byte[] Data, int ChangedBytes, int[] ModesWithoutTargets, int HarmonySkipped);

internal static class M64ModePreview
{
    internal static M64ModePreviewResult Create(byte[] source, string region, IEnumerable<int> modes,
        double intensity, int seed, M64MutationSettings settings,
        Func<byte[], string, double, Random, M64MutationSettings, int[], byte[]>? harmony = null)
    {
        var selected = modes.Distinct().ToArray();
        var notes = new List<string>();
        byte[] image = new M64Corruptor(new Random(seed), harmony).Mutate(
            source, region, selected, intensity, false, settings, notes);
        var values = M64CommandScanner.Scan(source, region);
        // A channel counts as percussion when any of its commands uses instrument 127; with
        // ProtectPercussion set, every command on that channel is ineligible.
        var percussion = values.Where(v => v.Instrument == 127 && v.Channel >= 0)
            .Select(v => v.Channel).ToHashSet();
        var eligible = values.Where(v =>
            (v.Channel < 0 ? settings.IncludeSequenceControls : settings.Channels.Contains(v.Channel)) &&
            (!settings.ProtectPercussion || (v.Instrument != 127 && !percussion.Contains(v.Channel)))).ToArray();
        // Length difference plus the differing bytes in the shared prefix: for a 100-byte source,
        // a 104-byte image and 3 differing bytes, this gives 7.
        int changed = Math.Abs(image.Length - source.Length) +
            source.Take(Math.Min(source.Length, image.Length)).Where((value, index) => value != image[index]).Count();
        return new M64ModePreviewResult(image, changed,
            selected.Where(mode => !eligible.Any(v => M64Corruptor.AppliesTo(mode, v))).ToArray(),
            notes.Count(message => message.StartsWith("harmony skipped: channel ", StringComparison.Ordinal)));
    }
}
