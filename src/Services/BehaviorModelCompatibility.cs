/*
 * Warns when a model is paired with an animation that supplies fewer animated joints than the
 * model needs. Rejection asks Channels for the animation's channel count and compares it with the
 * model catalog's joint count. Channels gets that count by parsing actors' table.inc.c arrays
 * through FindBank and Read, then loading the matching AnimationParser clip. Bank tables, each
 * actor's clips and the channel counts are cached per instance, and null results are cached as
 * well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace Sm64DecompLevelViewer.Services;

sealed class BehaviorModelCompatibility(string root, string levelDirectory)
{
    readonly Lazy<LevelActorCatalog> _models = new(() => new(root, levelDirectory));
    readonly Dictionary<string, (string Actor, string[] Animations)?> _banks = new();
    readonly Dictionary<string, List<MarioAnimation>> _clips = new();
    readonly Dictionary<(string Bank, int Animation), int?> _channels = new();
    public string ModelActor(string model) => _models.Value.GetActorName(model);
    public string BankActor(string bank) => FindBank(bank)?.Actor;
    /// <summary>
    /// Returns warning text only when both counts are known and the needed joints exceed the
    /// channels, for example 20 joints against 10 channels; otherwise it returns null. The listed
    /// file and parse errors are logged and also give null.
    /// </summary>
    public string Rejection(string model, string bank, int index)
    {
        try
        {
            var channels = Channels(bank, index);
            if (channels is null) return null;
            var needed = _models.Value.GetJointCount(model);
            return needed is not null && needed > channels
                ? $"animation warning: {model} needs {needed} animated joints, but {bank} animation {index} provides only {channels}; this custom combination may animate incorrectly in game"
                : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or FormatException or OverflowException)
        {
            LogService.Log($"Unable to inspect {model}/{bank} animation {index}: {error.Message}");
            return null;
        }
    }
    int? Channels(string bank, int index)
    {
        if (_channels.TryGetValue((bank, index), out var channels)) return channels;
        var table = FindBank(bank);
        if (table is null || index < 0 || index >= table.Value.Animations.Length ||
            table.Value.Animations[index] is not { } symbol) return _channels[(bank, index)] = null;
        if (!_clips.TryGetValue(table.Value.Actor, out var clips))
            _clips[table.Value.Actor] = clips = new AnimationParser().ScanActorAnimations(root, table.Value.Actor);
        var animation = clips.FirstOrDefault(c => c.Symbol == symbol);
        if (animation is null) return _channels[(bank, index)] = null;
        new AnimationParser().LoadAnimationData(animation);
        // With 66 parsed indices this gives (66 - 6) / 6 = 10. Any count below 12 gives 0, through
        // integer truncation and the Math.Max floor.
        return _channels[(bank, index)] = Math.Max(0, (animation.Indices.Length - 6) / 6);
    }
    (string Actor, string[] Animations)? FindBank(string bank)
    {
        // First tries the actor named by the text before "_seg", so "foo_seg5_anims" gives "foo".
        // If that fails, it reads every table.inc.c under actors until one defines the bank. A
        // miss is cached as null.
        if (_banks.TryGetValue(bank, out var result)) return result;
        var directory = Path.Combine(root, "actors");
        if (!Directory.Exists(directory)) return _banks[bank] = null;
        var actor = bank.Split("_seg")[0];
        var table = Path.Combine(directory, actor, "anims", "table.inc.c");
        if (File.Exists(table)) Read(table);
        if (_banks.TryGetValue(bank, out result)) return result;
        foreach (var file in Directory.EnumerateFiles(directory, "table.inc.c", SearchOption.AllDirectories))
        {
            Read(file);
            if (_banks.TryGetValue(bank, out result)) return result;
        }
        return _banks[bank] = null;
    }
    void Read(string file)
    {
        var animDir = Path.GetDirectoryName(file)!;
        var actor = Path.GetFileName(animDir) == "anims"
            ? Path.GetFileName(Path.GetDirectoryName(animDir))
            : Path.GetFileName(animDir);
        foreach (Match match in Regex.Matches(ActorSourceReader.Read(file), @"\b(\w+)\s*\[\s*\]\s*=\s*\{([^}]+)\}"))
        {
            // Comments are masked before the body is split on commas, and blank pieces are
            // dropped. Each remaining entry yields its symbol when it reads &symbol, or null
            // otherwise, so an entry's position is its animation index.
            var names = CSourceCalls.MaskComments(match.Groups[2].Value).Split(',')
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => Regex.Match(s.Trim(), @"^&\s*(\w+)$"))
                .Select(m => m.Success ? m.Groups[1].Value : null).ToArray();
            _banks[match.Groups[1].Value] = (actor, names!);
        }
    }
}
