using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>
/// Applies the chaos options that change game code. Each hook is compiled only when its macro is
/// defined, and the macros live in include/chaos_config.h, which this stage rewrites on every run
/// from the queue's macros. A run outside an accumulating queue starts from no macros, so hooks an
/// earlier run left in the source stay inert.
/// </summary>
internal sealed class ChaosSourcePatchService
{
    private readonly string _projectRoot;
    private readonly Random _random;
    private readonly ChaosQueueState _queue;
    private readonly ChaosSourcePatcher _patcher;

    public ChaosSourcePatchService(string projectRoot, Random random, ChaosQueueState queue)
    {
        _projectRoot = projectRoot;
        _random = random;
        _queue = queue;
        _patcher = new ChaosSourcePatcher(projectRoot);
    }

    /// <summary>
    /// Stages run in a fixed order and each draws from the shared Random only when its option is
    /// set, so the same seed and options give the same source.
    /// </summary>
    internal void Apply(ChaosOptions options, CancellationToken token)
    {
        if (!_queue.IsRunning || !_queue.IsAccumulating) { _queue.Macros.Clear(); _queue.GameLogicModes.Clear(); }
        var macros = _queue.Macros;
        if (options.AudioDistortion)
        {
            // Bit n selects distortion mode n; an accumulating queue keeps the modes of earlier
            // runs.
            int mask = options.SelectedAudioDistortionModes.Aggregate(0, (bits, id) => bits | 1 << id);
            if (macros.TryGetValue("CHAOS_AUDIO_DISTORTION_MASK", out var previous)) mask |= Convert.ToInt32(previous, 16);
            macros["CHAOS_AUDIO_DISTORTION_MASK"] = $"0x{mask:X}";
            macros["CHAOS_AUDIO_DISTORTION_SEED"] = $"{(uint)_random.Next()}u";
            // Mode 6 is the long-note patch; every other mode is read by the interpreter and
            // playback patches.
            if ((mask & 0x40) != 0) { macros["CHAOS_LONG_NOTES_DISTORTION"] = "1"; LongNoteChaosPatch.Apply(_projectRoot); }
            if ((mask & ~0x40) != 0) AudioDistortionChaosPatch.Apply(_projectRoot);
            // The audio patches keep their own .bak files; the queue lists the files so a restore
            // puts them back too.
            if (_queue.IsRunning) _queue.FilesModified.UnionWith(new[] { "src/audio/seqplayer.c", "src/audio/playback.c", "src/audio/copt/seq_channel_layer_process_script_copt.inc.c" }.Select(f => Path.Combine(_projectRoot, f)).Where(f => File.Exists(f + ".bak")));
        }
        foreach (var (selected, name) in new[] { (options.WackierSounds, "CHAOS_WACKIER_SOUNDS"), (options.WackyInstruments, "CHAOS_WACKY_INSTRUMENTS"), (options.AdsrScrambler, "CHAOS_ADSR_SCRAMBLER"), (options.VibratoPitch, "CHAOS_VIBRATO_PITCH"), (options.DmaBitcrusher, "CHAOS_DMA_BITCRUSHER") })
            if (selected) macros[name] = "1";
        token.ThrowIfCancellationRequested();

        if (options.JumpWeird)
        {
            // Jump launch speed is scaled by 0.4 to 2.6.
            macros["CHAOS_JUMP_WEIRD"] = (0.4 + _random.NextDouble() * 2.2).ToString("0.00", CultureInfo.InvariantCulture) + "f";
            Hook("src/game/mario.c", "set_mario_y_vel_based_on_fspeed", "CHAOS_JUMP_WEIRD", "    @1 *= CHAOS_JUMP_WEIRD;");
        }
        if (options.JumpDeath)
        {
            macros["CHAOS_JUMP_DEATH"] = "1";
            Hook("src/game/mario.c", "set_mario_action_airborne", "CHAOS_JUMP_DEATH", "    if (@1 == ACT_JUMP || @1 == ACT_DOUBLE_JUMP || @1 == ACT_TRIPLE_JUMP) level_trigger_warp(@0, WARP_OP_DEATH);");
        }
        if (options.LimboMario)
        {
            // Mario drifts down slowly: falling speed is capped at 4 units a frame per mode step.
            macros["CHAOS_LIMBO_MARIO_MODE"] = options.LimboMarioMode.ToString(CultureInfo.InvariantCulture);
            Hook("src/game/mario_step.c", "apply_gravity", "CHAOS_LIMBO_MARIO_MODE", "    if (@0->vel[1] < -4.0f * (CHAOS_LIMBO_MARIO_MODE + 1)) @0->vel[1] = -4.0f * (CHAOS_LIMBO_MARIO_MODE + 1);");
        }
        if (options.GameLogicRandomizer)
        {
            _queue.GameLogicModes.UnionWith(options.ActiveGameLogicModes);
            macros["CHAOS_GAME_LOGIC_MODES"] = $"0x{_queue.GameLogicModes.Aggregate(0, (bits, mode) => bits | 1 << mode):X}";
            macros["CHAOS_GAME_LOGIC_COUNT"] = _queue.GameLogicModes.Count.ToString(CultureInfo.InvariantCulture);
            macros["CHAOS_GAME_LOGIC_CYCLE_FRAMES"] = options.GameLogicCycleFrames.ToString(CultureInfo.InvariantCulture);
            macros["CHAOS_GAME_LOGIC_SIMULTANEOUS"] = options.GameLogicSimultaneous ? "1" : "0";
            // gChaosGameLogicActive holds bit n while gameplay mode n is active: every chosen mode
            // at once, or one after another for the cycle length each.
            Hook("src/game/level_update.c", "play_mode_normal", "CHAOS_GAME_LOGIC_MODES", """
    {
        static u32 sChaosGameLogicFrame = 0;
        u32 mode;
        u32 slot = sChaosGameLogicFrame++ / CHAOS_GAME_LOGIC_CYCLE_FRAMES % CHAOS_GAME_LOGIC_COUNT;
        gChaosGameLogicActive = CHAOS_GAME_LOGIC_MODES;
        if (!CHAOS_GAME_LOGIC_SIMULTANEOUS) {
            for (mode = 1; mode <= 20; mode++) {
                if (((CHAOS_GAME_LOGIC_MODES >> mode) & 1) && slot-- == 0) break;
            }
            gChaosGameLogicActive = 1u << mode;
        }
    }
""", "u32 gChaosGameLogicActive = 0;");
        }
        token.ThrowIfCancellationRequested();

        if (options.ScrambleTitleScreen)
        {
            // The logo is left out on scrambled frames; a higher mode scrambles longer runs of
            // frames.
            macros["CHAOS_TITLE_SCRAMBLER_MODE"] = options.TitleScramblerMode.ToString(CultureInfo.InvariantCulture);
            macros["CHAOS_TITLE_SCRAMBLER_SEED"] = $"{(uint)_random.Next()}u";
            Hook("src/menu/intro_geo.c", "geo_intro_super_mario_64_logo", "CHAOS_TITLE_SCRAMBLER_MODE", """
    {
        static u32 sChaosTitleFrame = 0;
        if ((((sChaosTitleFrame++ >> CHAOS_TITLE_SCRAMBLER_MODE) * 1103515245u + CHAOS_TITLE_SCRAMBLER_SEED) >> 16) & 1) return NULL;
    }
""");
        }
        if (options.RandomizeCutsceneCamera)
        {
            macros["CHAOS_CUTSCENE_CAMERA_MODE"] = options.CutsceneCameraMode.ToString(CultureInfo.InvariantCulture);
            Hook("src/game/camera.c", "play_cutscene", "CHAOS_CUTSCENE_CAMERA_MODE", CameraShake("CHAOS_CUTSCENE_CAMERA_MODE", 30));
        }
        if (options.LakituCameraChaos)
        {
            macros["CHAOS_LAKITU_CAMERA_MODE"] = options.LakituCameraMode.ToString(CultureInfo.InvariantCulture);
            Hook("src/game/camera.c", "update_camera", "CHAOS_LAKITU_CAMERA_MODE", CameraShake("CHAOS_LAKITU_CAMERA_MODE", 90));
        }
        if (options.StartLevelChaos)
        {
            macros["CHAOS_START_LEVEL"] = options.StartLevelConstant;
            Hook("src/game/level_update.c", "lvl_init_from_save_file", "CHAOS_START_LEVEL", "    @1 = CHAOS_START_LEVEL;");
        }
        if (options.RandomizeSkybox) ShuffleSkyboxes(token);
        token.ThrowIfCancellationRequested();

        var header = new StringBuilder("/* Written by each chaos run from its options; edits here are replaced. */\n#ifndef CHAOS_CONFIG_H\n#define CHAOS_CONFIG_H\n\n");
        foreach (var pair in macros.OrderBy(p => p.Key, StringComparer.Ordinal)) header.Append($"#define {pair.Key} {pair.Value}\n");
        string path = Path.Combine(_projectRoot, "include", "chaos_config.h");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, header.Append("\n#endif\n").ToString());
    }

    /// <summary>
    /// Every few frames the camera gets a pitch, yaw or roll shake, chosen by mode modulo 3.
    /// </summary>
    private static string CameraShake(string macro, int period) => $$"""
    {
        static u32 sChaosCameraFrame = 0;
        if (sChaosCameraFrame++ % {{period}} == 0) {
            switch ({{macro}} % 3) {
                case 0: set_camera_pitch_shake(0x400, 0x40, 0x800); break;
                case 1: set_camera_yaw_shake(0x400, 0x40, 0x800); break;
                default: set_camera_roll_shake(0x400, 0x40, 0x800); break;
            }
        }
    }
""";

    /// <summary>
    /// Wraps a function definition: the original body is renamed chaos_original_NAME and the
    /// wrapper runs the hook, under #ifdef of the macro, before calling it. In the hook, @0, @1 and
    /// so on stand for the parameter names. The wrapper has no declarations ahead of the hook, so
    /// the hook may start a block of its own. The file also includes chaos_config.h.
    /// </summary>
    private void Hook(string relative, string function, string macro, string hook, string? prelude = null)
    {
        string path = Path.Combine(_projectRoot, relative);
        if (!File.Exists(path)) throw new InvalidDataException($"{macro} requires {relative}");
        string text = File.ReadAllText(path).Replace("\r\n", "\n");
        var definition = Regex.Match(text, @"(?m)^(?<type>[A-Za-z_][\w \t*]*?)\b" + function + @"\((?<parameters>[^;{}()]*)\)[ \t]*\{");
        if (!definition.Success) throw new InvalidDataException($"{macro}: {function} was not found in {relative}");
        string type = definition.Groups["type"].Value, parameters = definition.Groups["parameters"].Value;
        string plain = Regex.Replace(type, @"\b(?:static|inline)\b[ \t]*", "");
        var names = parameters.Split(',').Select(p => Regex.Match(p, @"(\w+)\s*(?:\[[^\]]*\])?\s*$").Groups[1].Value).Where(n => n is not "" and not "void").ToArray();
        for (int i = 0; i < names.Length; i++) hook = hook.Replace("@" + i, names[i]);
        string original = "chaos_original_" + function;
        string call = $"{(plain.Trim() == "void" ? "" : "return ")}{original}({string.Join(", ", names)});";
        string wrapper = (prelude is null ? "" : $"#ifdef {macro}\n{prelude}\n#endif\n") +
            $"static {plain}{original}({parameters});\n{definition.Value}\n#ifdef {macro}\n{hook.TrimEnd('\n')}\n#endif\n    {call}\n}}\nstatic {plain}{original}({parameters}) {{";
        if (!text.Contains("#include \"chaos_config.h\""))
        {
            var include = Regex.Match(text, "(?m)^#include[^\n]*");
            if (!include.Success || !_patcher.PatchSourceFile(relative, include.Value, include.Value + "\n#include \"chaos_config.h\"")) throw new InvalidDataException($"{macro}: {relative} has no include to follow");
        }
        if (!_patcher.PatchSourceFile(relative, definition.Value, wrapper)) throw new InvalidDataException($"{macro}: {function} could not be patched in {relative}");
        if (_queue.IsRunning) _queue.FilesModified.Add(path);
    }

    /// <summary>
    /// Level scripts load their skybox into segment 0x0A; the skybox names are shuffled among
    /// the levels, the same way in levels and in the level editor's copy.
    /// </summary>
    private void ShuffleSkyboxes(CancellationToken token)
    {
        var skybox = new Regex(@"_(\w+?)_skybox_mio0SegmentRom(?:Start|End)");
        var scripts = new[] { "levels", Path.Combine("leveleditor", "levels") }.Select(d => Path.Combine(_projectRoot, d)).Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "script.c", SearchOption.AllDirectories)).Order(StringComparer.Ordinal).ToArray();
        // Each script starts from its .bak, unless an accumulating queue already changed it.
        foreach (var file in scripts) if (File.Exists(file + ".bak") && !(_queue.IsRunning && _queue.IsAccumulating && _queue.FilesModified.Contains(file))) File.Copy(file + ".bak", file, true);
        var names = scripts.SelectMany(f => skybox.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value)).Distinct().Order(StringComparer.Ordinal).ToArray();
        if (names.Length < 2) throw new InvalidDataException("skybox randomizer needs level scripts that load at least two skyboxes");
        var shuffled = names.ToArray();
        for (int i = shuffled.Length - 1; i > 0; i--) { int j = _random.Next(i + 1); (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]); }
        var map = names.Zip(shuffled).ToDictionary(p => p.First, p => p.Second);
        foreach (var file in scripts)
        {
            token.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(_projectRoot, file);
            foreach (var line in File.ReadAllText(file).Replace("\r\n", "\n").Split('\n').Where(l => skybox.IsMatch(l)).Distinct().ToArray())
            {
                string changed = skybox.Replace(line, m => $"_{map[m.Groups[1].Value]}_skybox_mio0SegmentRom{(m.Value.EndsWith("Start") ? "Start" : "End")}");
                if (changed != line) { _patcher.PatchSourceFile(relative, line, changed); _queue.PreparedAssets.Add(file); if (_queue.IsRunning) _queue.FilesModified.Add(file); }
            }
        }
    }
}
