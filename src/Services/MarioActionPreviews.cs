/*
 * Turns named action recipes into synthetic MarioAnimation entries that play several stock clips
 * back to back. Build reads the project's animation id header to map MARIO_ANIM_ names to numeric
 * ids and matches those ids to the supplied clips. The local Add function then lays each recipe's
 * phases onto one running timeline of segments. Each clip's frame data is loaded once, when a
 * recipe first reaches it, and recipes that fully resolve are appended in the order they are
 * declared.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Builds playback sequences out of the shared MARIO_ANIM_* clip table.
/// </summary>
public static class MarioActionPreviews
{
    /// <summary>
    /// One step of a recipe: Repeat plays the clip that many times, TrimEnd drops frames from its
    /// end, Limit replaces the computed length outright, and LoopFromHere marks where the finished
    /// sequence loops back to.
    /// </summary>
    private sealed record Phase(string Name, int Repeat = 1, int TrimEnd = 0,
        int? Limit = null, bool LoopFromHere = false);

    /// <summary>
    /// Resolves the recognisable stock MARIO_ANIM_* clips used by vanilla action files.
    /// Actions that reference unknown names are skipped so an imported project cannot crash the browser.
    /// </summary>
    public static List<MarioAnimation> Build(string projectRoot, IReadOnlyList<MarioAnimation> clips)
    {
        var result = new List<MarioAnimation>();
        var idsPath = Path.Combine(projectRoot, "include", "mario_animation_ids.h");
        // Without the header no name can be resolved, so an empty list is returned.
        if (!File.Exists(idsPath)) return result;

        // Captures the hex id in the comment before each MARIO_ANIM_ name; the dictionary key is
        // the name without its prefix, so phases use names such as "WALKING".
        var ids = Regex.Matches(File.ReadAllText(idsPath),
                "/\\*\\s*0x([\\da-fA-F]+)\\s*\\*/\\s*MARIO_ANIM_(\\w+)")
            .ToDictionary(m => m.Groups[2].Value, m => Convert.ToInt32(m.Groups[1].Value, 16));
        // When several clips share an id, only the first one in the list is used.
        var byId = clips.GroupBy(c => c.AnimationId).ToDictionary(g => g.Key, g => g.First());
        var parser = new AnimationParser();
        var loaded = new HashSet<MarioAnimation>();

        void Add(string name, bool loopLastPhase, Phase[] phases)
        {
            var segments = new List<MarioAnimationSegment>();
            var playbackFrame = 0;
            var loopStart = 0;
            int? loopFrame = null;
            foreach (var phase in phases)
            {
                // Any unresolved phase abandons the whole recipe, discarding segments already
                // built, but clips loaded for earlier phases stay loaded.
                if (!ids.TryGetValue(phase.Name, out var id) || !byId.TryGetValue(id, out var clip)) return;
                // The set makes LoadAnimationData run at most once per clip, even when many
                // recipes share it.
                if (loaded.Add(clip)) parser.LoadAnimationData(clip);
                if (phase.LoopFromHere) loopFrame = playbackFrame;
                var start = Math.Clamp(clip.StartFrame, 0, clip.FrameCount - 1);
                // Trimming never goes below one frame: 40 frames from start 0 with TrimEnd 1 gives
                // 39.
                var length = Math.Max(1, clip.FrameCount - start - phase.TrimEnd);
                if (phase.Limit is { } limit) length = limit;
                // Flag bit 2 plays the clip backwards, from its last frame down.
                var dir = (clip.Flags & 2) != 0 ? -1 : 1;
                var phaseStart = dir > 0 ? start : clip.FrameCount - 1;
                for (var repeat = 0; repeat < phase.Repeat; repeat++)
                {
                    // Forward repeats after the first restart at the clip's loop point, but never
                    // before the phase's start frame; backward repeats always restart at the last
                    // frame.
                    var from = repeat == 0 ? phaseStart : dir > 0
                        ? Math.Max(start, clip.LoopStart)
                        : phaseStart;
                    // A repeat shortens by the frames it skipped: 40 frames with LoopStart 10
                    // gives 40, then 30, 30.
                    var loopLength = repeat == 0
                        ? length
                        : Math.Max(1, length - Math.Abs(from - phaseStart));
                    segments.Add(new MarioAnimationSegment(clip, playbackFrame, from,
                        loopLength, dir, phase.Limit is not null));
                    // Offset of the clip's loop point inside this segment, clamped into the
                    // segment; overwritten per segment, so only the last one counts.
                    loopStart = playbackFrame + (dir > 0
                        ? Math.Clamp(clip.LoopStart - from, 0, loopLength - 1)
                        : 0);
                    // Checked addition throws on overflow instead of wrapping the timeline
                    // position.
                    playbackFrame = checked(playbackFrame + loopLength);
                }
            }
            // A recipe with no phases produces nothing.
            if (segments.Count == 0) return;
            result.Add(new MarioAnimation
            {
                Name = name,
                Symbol = "action:" + name,
                FrameCount = playbackFrame,
                LoopStart = loopFrame ?? (loopLastPhase ? loopStart : 0),
                Flags = 1,
                Segments = segments,
            });
        }

        var heads = new[] { new Phase("IDLE_HEAD_LEFT"), new Phase("IDLE_HEAD_RIGHT"),
            new Phase("IDLE_HEAD_CENTER") };
        // Same head cycle, but marked so sequences ending with it loop back to the idle heads
        // after their lead-in plays once.
        var lyingToIdle = new[] {
            new Phase("IDLE_HEAD_LEFT", LoopFromHere: true), new Phase("IDLE_HEAD_RIGHT"),
            new Phase("IDLE_HEAD_CENTER") };
        var sleep = new Phase[]
        {
            new("START_SLEEP_IDLE"), new("START_SLEEP_SCRATCH"), new("START_SLEEP_YAWN"),
            new("START_SLEEP_SITTING"), new("SLEEP_IDLE", 46), new("SLEEP_START_LYING"), new("SLEEP_LYING"),
        };
        // Ten head cycles (30 phases) precede the sleep chain.
        Add("Idle and falling asleep", true, Enumerable.Range(0, 10).SelectMany(_ => heads).Concat(sleep).ToArray());
        Add("Idle head cycle", false, heads);
        Add("Fall asleep", true, sleep);
        Add("Crouch", true, new[] { new Phase("START_CROUCHING", TrimEnd: 1), new Phase("CROUCHING") });
        Add("Crawl", true, new[] { new Phase("START_CROUCHING", TrimEnd: 1), new Phase("START_CRAWLING", TrimEnd: 1), new Phase("CRAWLING") });
        Add("Stop crawling", true, new[] { new Phase("STOP_CRAWLING", TrimEnd: 1), new Phase("CROUCHING") });
        Add("Stand up", false, new[] { new Phase("STOP_CROUCHING", TrimEnd: 1) }.Concat(lyingToIdle).ToArray());
        Add("Shiver", true, new[] { new Phase("SHIVERING_WARMING_HAND", TrimEnd: 1), new Phase("SHIVERING") });
        Add("Stop shivering", false, new[] { new Phase("SHIVERING_RETURN_TO_IDLE", TrimEnd: 1) }.Concat(lyingToIdle).ToArray());
        Add("Wake from sitting sleep", false, new[] { new Phase("WAKE_FROM_SLEEP", Limit: 20) }.Concat(lyingToIdle).ToArray());
        Add("Wake from lying sleep", false, new[] { new Phase("WAKE_FROM_LYING", Limit: 20) }.Concat(lyingToIdle).ToArray());
        // Limit 1 on the fast clips keeps just one frame of each between the full punches.
        Add("Punch, punch, kick", false, new[] { new Phase("FIRST_PUNCH", TrimEnd: 1), new Phase("FIRST_PUNCH_FAST", Limit: 1),
            new Phase("SECOND_PUNCH", TrimEnd: 1), new Phase("SECOND_PUNCH_FAST", Limit: 1),
            new Phase("GROUND_KICK") }.Concat(lyingToIdle).ToArray());
        Add("Punch and recover", false, new[] { new Phase("FIRST_PUNCH", TrimEnd: 1),
            new Phase("FIRST_PUNCH_FAST") }.Concat(lyingToIdle).ToArray());
        Add("Tiptoe", true, new[] { new Phase("START_TIPTOE", Limit: 24), new Phase("TIPTOE") });
        Add("Walk", true, new[] { new Phase("WALKING") });
        Add("Run", true, new[] { new Phase("RUNNING") });
        Add("Single jump", false, new[] { new Phase("SINGLE_JUMP"), new Phase("LAND_FROM_SINGLE_JUMP") }
            .Concat(lyingToIdle).ToArray());
        Add("Double jump", false, new[] { new Phase("DOUBLE_JUMP_RISE"), new Phase("DOUBLE_JUMP_FALL"),
            new Phase("LAND_FROM_DOUBLE_JUMP") }.Concat(lyingToIdle).ToArray());
        Add("Triple jump", false, new[] { new Phase("TRIPLE_JUMP"), new Phase("TRIPLE_JUMP_LAND") }
            .Concat(lyingToIdle).ToArray());
        Add("Long jump (fast)", true, new[] { new Phase("FAST_LONGJUMP"), new Phase("CROUCH_FROM_FAST_LONGJUMP"),
            new Phase("CROUCHING") });
        Add("Long jump (slow)", true, new[] { new Phase("SLOW_LONGJUMP"), new Phase("CROUCH_FROM_SLOW_LONGJUMP"),
            new Phase("CROUCHING") });
        Add("Swim flutter kick", true, new[] { new Phase("FLUTTERKICK") });
        Add("Swim stroke and recover", true, new[] { new Phase("SWIM_PART1", Limit: 13),
            new Phase("SWIM_PART2", Limit: 15), new Phase("WATER_ACTION_END"), new Phase("WATER_IDLE") });
        Add("Water idle", true, new[] { new Phase("WATER_IDLE") });
        // Only recipes whose every clip resolved are returned.
        return result;
    }
}
