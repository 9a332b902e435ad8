/*
 * Classifies an object by behavior name and decides, from text searches of the project's C
 * sources, whether its star can be edited through its behavior parameters. Describe reads
 * spawn_star, hidden_star, an optional reward file and, for Koopa, object_constants.h through a
 * replaceable reader. It combines the matches into an ObjectiveInfo.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public sealed record ObjectiveInfo(string Kind, string Evidence, bool CanEditStar, string Requirements);

public static class ObjectiveCatalog
{
    public static string Kind(string behavior) => behavior switch
    {
        "bhvStar" or "bhvStarSpawnCoordinates" => "placed star",
        "bhvHiddenRedCoinStar" or "bhvBowserCourseRedCoinStar" => "red coins",
        "bhvHiddenStar" => "secrets",
        "bhvKoopa" or "bhvRacingPenguin" => "race controller",
        "bhvKingBobomb" or "bhvEyerokBoss" or "bhvWhompKingBoss" or "bhvBigBully" or "bhvBigBullyWithMinions" or "bhvBigBoo" => "boss reward candidate",
        _ => "custom / source reference"
    };

    /// <summary>
    /// Accepts 0x-prefixed hex or plain decimal, culture-invariant. A bare "0x" or a value outside
    /// the uint range returns false.
    /// </summary>
    public static bool TryParameters(string text, out uint value)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            var hex = text.AsSpan(2);
            return uint.TryParse(hex.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }
        return uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public static ObjectiveInfo Describe(string root, ProjectObjectEntry entry, Func<string, string>? readSource = null)
    {
        // The default reader yields an empty string for a missing file, so later Contains and
        // regex checks fail instead of throwing.
        readSource ??= file => File.Exists(file) ? CSourceCalls.MaskComments(File.ReadAllText(file)) : "";
        var kind = entry.Behavior;
        var spawnStarFile = Path.Combine(root, "src", "game", "behaviors", "spawn_star.inc.c");
        var starSource = readSource(spawnStarFile);
        // The star file must both shift oBhvParams right by 24 and mention starIndex.
        var starPattern = Regex.IsMatch(starSource, @"oBhvParams\s*>>\s*24") && starSource.Contains("starIndex");
        var helper = Kind(kind);
        // The relationship flag tracks whether the object's own parameters reach the spawned star.
        // The three star behaviors start true, and the others must earn it below.
        var relationship = kind is "bhvStar" or "bhvStarSpawnCoordinates" or "bhvHiddenRedCoinStar";
        if (kind == "bhvHiddenStar")
            relationship = readSource(Path.Combine(root, "src", "game", "behaviors", "hidden_star.inc.c")).Contains("star->oBhvParams = o->oBhvParams");
        var reward = kind switch
        {
            "bhvKoopa" => "koopa.inc.c",
            "bhvRacingPenguin" => "racing_penguin.inc.c",
            "bhvKingBobomb" => "king_bobomb.inc.c",
            "bhvWhompKingBoss" => "whomp.inc.c",
            "bhvBigBully" or "bhvBigBullyWithMinions" => "bully.inc.c",
            "bhvEyerokBoss" => "eyerok.inc.c",
            "bhvBigBoo" => "boo.inc.c",
            _ => ""
        };
        var rewardPath = reward.Length == 0 ? "" : Path.Combine(root, "src", "game", "behaviors", reward);
        var rewardSource = rewardPath.Length == 0 ? "" : readSource(rewardPath);
        // A reward file counts only when the star spawner copies its parent's parameters and the
        // file calls spawn_default_star without assigning o->oBhvParams.
        var casedkey = starSource.Contains("star->oBhvParams = o->oBhvParams");
        if (rewardSource.Length > 0 && casedkey && Regex.IsMatch(rewardSource, @"\bspawn_default_star\s*\(") && !Regex.IsMatch(rewardSource, @"o->oBhvParams\s*="))
        {
            relationship = true;
        }
        if (kind == "bhvBowserCourseRedCoinStar")
            relationship = casedkey && readSource(Path.Combine(root, "src", "game", "behaviors", "hidden_star.inc.c")).Contains("spawn_no_exit_star(");

        if (kind == "bhvKoopa")
        {
            var constant = Regex.Match(readSource(Path.Combine(root, "include", "object_constants.h")), @"#define\s+KOOPA_BP_KOOPA_THE_QUICK_BASE\s+(\d+)");
            // Bits 16-23 must equal the header's base or one more. With a base of 2, 0x01030000
            // yields 3 and passes.
            relationship = relationship && constant.Success && TryParameters(entry.Parameters, out var p)
                && uint.TryParse(constant.Groups[1].Value, out var racer)
                && (p >> 16 & 255) >= racer && (p >> 16 & 255) <= racer + 1;
        }

        // Because of this read, a custom reader may receive this path up to three times per call.
        var hiddenPath = Path.Combine(root, "src", "game", "behaviors", "hidden_star.inc.c");
        var hidden = readSource(hiddenPath);
        // A category whose counter comparison is absent falls to the unresolved note.
        var requirements = helper switch
        {
            "red coins" when starSource.Contains("oHiddenStarTriggerCounter == 8") || hidden.Contains("oHiddenStarTriggerCounter == 8")
                => "source target: 8 red coins; candidates in this area may differ by act",
            "secrets" when hidden.Contains("oHiddenStarTriggerCounter == 5")
                => "source target: 5 triggers; triggers use the nearest hidden-star controller during gameplay",
            "placed star" => "collect the placed star",
            _ => "requirements unresolved; inspect behavior source"
        };

        // Editing also requires a normal-sourced object with parseable parameters.
        return new ObjectiveInfo(helper, starPattern ? $"{spawnStarFile}{(reward.Length>0?"\nReward behavior: "+rewardPath:"")}" : "star encoding unverified in selected source",
            entry.Object.SourceType == ObjectSourceType.Normal && starPattern && relationship && TryParameters(entry.Parameters, out _), requirements);
    }
}
