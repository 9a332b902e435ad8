/*
 * Builds the list of source, audio and texture paths that a chaos run will modify by walking fixed
 * folders under the project root for each option enabled in ChaosOptions and appending every match
 * to one list. Level, actor and level-editor C files are narrowed by the selected level name,
 * where the literal "All Levels" means the whole tree. Texture mode 0 takes a different route: it
 * groups textures by pixel size and overwrites them right here with shuffled copies of each other,
 * using the shared Random and the ChaosQueueState flags, so those textures are never returned. The
 * result is deduplicated ignoring case and sorted ordinally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>
/// Locates and filters the candidate file/texture pools for a chaos run based on the
/// user's checkbox + level selections. In texture mode 0 the textures are swapped in
/// place among files of matching size instead of being returned as targets.
/// </summary>
internal sealed class ChaosTargetCollector
{
    /// <summary>
    /// Base folder that every searched directory and each selected texture path is combined with.
    /// </summary>
    private readonly string _projectRoot;
    /// <summary>
    /// Shared random source; the texture swap draws from it in the order files are enumerated, and
    /// every listing is sorted before that happens.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// Run state that the texture swap checks to decide whether to read a live file or its backup,
    /// and where it records which files it wrote.
    /// </summary>
    private readonly ChaosQueueState _queue;

    public ChaosTargetCollector(string root, Random random, ChaosQueueState queue)
    {
        _projectRoot = root; _random = random; _queue = queue;
    }

    /// <summary>
    /// Returns the paths for the later corruption passes. In texture mode 0 it also writes texture
    /// files as a side effect, so calling it twice changes them again. Options are copied into
    /// locals first, then each enabled section appends its files in turn.
    /// </summary>
    public List<string> Collect(ChaosOptions options, IProgress<ChaosProgress> progress, CancellationToken token = default)
    {
        // Treated as a percentage at the swap step: 40 becomes 0.4, so each file in a matching
        // size group is rewritten with probability 0.4.
        double textureIntensity       = options.IntensityFor("textures");
        bool targetMusic              = options.TargetMusic;
        bool targetSounds             = options.TargetSounds;
        bool randomizeDl              = options.RandomizeDl;
        bool randomizeCollision       = options.RandomizeCollision;
        bool targetModels             = options.TargetModels;
        bool targetGoddard            = options.TargetGoddard;
        bool randomizeMarioColors     = options.RandomizeMarioColors;
        bool randomizeTextures        = options.RandomizeTextures;
        int textureMode               = options.TextureMode;
        bool glitchAnimations         = options.GlitchAnimations;
        bool glitchHud                = options.GlitchHud;
        string selectedLevel          = options.SelectedLevel;
        bool selectSpecificM64        = options.SelectSpecificM64;
        List<string> selectedM64Files = options.SelectedM64Files;
        bool randomizeSelectedOnly    = options.RandomizeSelectedOnly;
        List<string> selectedTextures = options.SelectedTextures;

        var targetFiles = new List<string>();

        // M64
        if (targetMusic)
        {
            // Selected M64 paths are taken exactly as given, without checking that they exist or
            // resolving them against the project root.
            if (selectSpecificM64)
            {
                foreach (var f in selectedM64Files)
                {
                    token.ThrowIfCancellationRequested();
                    targetFiles.Add(f);
                }
            }
            else
            {
                var musDir = Path.Combine(_projectRoot, "sound", "sequences");
                if (Directory.Exists(musDir))
                {
                    // Ordinal sorting keeps the list independent of the order in which the file
                    // system reports entries.
                    var m64Files = Directory.GetFiles(musDir, "*.m64", SearchOption.AllDirectories).Order(StringComparer.Ordinal);
                    foreach (var f in m64Files.ToArray())
                    {
                        token.ThrowIfCancellationRequested();
                        var name = Path.GetFileName(f).ToLower();
                        // Names are lowercased first, so "SFX" also matches; the sound player
                        // sequence and any sequence with sfx in its name are never targeted.
                        if (!name.Contains("00_sound_player") && !name.Contains("sfx"))
                            targetFiles.Add(f);
                    }
                }
            }
        }

        // Samples
        if (targetSounds)
        {
            var sampleDir = Path.Combine(_projectRoot, "sound", "samples");
            // Samples that SfxSampleEffects.IsSfx flags relative to the samples folder are
            // excluded before sorting.
            if (Directory.Exists(sampleDir))
                targetFiles.AddRange(Directory.GetFiles(sampleDir, "*.aiff", SearchOption.AllDirectories)
                    .Where(f => !SfxSampleEffects.IsSfx(sampleDir, f)).Order(StringComparer.Ordinal));
        }

        // Display-list / collision / model target files
        if (randomizeDl || targetModels || randomizeCollision)
        {
            string levelsRoot = Path.Combine(_projectRoot, "levels");

            if (Directory.Exists(levelsRoot))
            {
                // Any value other than the literal "All Levels" is treated as a folder name under
                // levels; if that folder is missing, nothing from levels is added and no error is
                // raised.
                if (selectedLevel != "All Levels")
                {
                    string levelDir = Path.Combine(levelsRoot, selectedLevel);
                    if (Directory.Exists(levelDir))
                    {
                        targetFiles.AddRange(Directory.GetFiles(levelDir, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                        targetFiles.AddRange(Directory.GetFiles(levelDir, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                    }
                }
                else
                {
                    targetFiles.AddRange(Directory.GetFiles(levelsRoot, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                    targetFiles.AddRange(Directory.GetFiles(levelsRoot, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                }
            }

            // Actor C files are added only when every level is selected; a single-level run adds
            // only level folders in this branch.
            if (selectedLevel == "All Levels")
            {
                string actorsRoot = Path.Combine(_projectRoot, "actors");
                if (Directory.Exists(actorsRoot))
                {
                    targetFiles.AddRange(Directory.GetFiles(actorsRoot, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                    targetFiles.AddRange(Directory.GetFiles(actorsRoot, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                }
            }

            // The level editor keeps a parallel levels tree, which is filtered by the same
            // selected level name.
            string leveleditorRoot = Path.Combine(_projectRoot, "leveleditor", "levels");
            if (Directory.Exists(leveleditorRoot))
            {
                if (selectedLevel != "All Levels")
                {
                    string leleditorDir = Path.Combine(leveleditorRoot, selectedLevel);
                    if (Directory.Exists(leleditorDir))
                    {
                        targetFiles.AddRange(Directory.GetFiles(leleditorDir, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                        targetFiles.AddRange(Directory.GetFiles(leleditorDir, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                    }
                }
                else
                {
                    targetFiles.AddRange(Directory.GetFiles(leveleditorRoot, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                    targetFiles.AddRange(Directory.GetFiles(leveleditorRoot, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                }
            }
        }

        // Mario colors limits scan to the Mario model
        if (randomizeMarioColors)
        {
            // Only the actors/mario tree is added here, even if the branch above already included
            // all actors; the duplicates are removed at the end.
            var marioDir = Path.Combine(_projectRoot, "actors", "mario");
            if (Directory.Exists(marioDir))
            {
                targetFiles.AddRange(Directory.GetFiles(marioDir, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
                targetFiles.AddRange(Directory.GetFiles(marioDir, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
            }
        }

        // Goddard: data lives in src/goddard/dynlists/; the master file is skipped.
        if (targetGoddard)
        {
            var goddardDir = Path.Combine(_projectRoot, "src", "goddard", "dynlists");
            if (Directory.Exists(goddardDir))
            {
                // Only the top folder is scanned, and the suffix check ignores case, so the master
                // list file is left out however its name is cased.
                foreach (var f in Directory.GetFiles(goddardDir, "*.c", SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal).ToArray())
                {
                    token.ThrowIfCancellationRequested();
                    if (!f.EndsWith("dynlist_mario_master.c", StringComparison.OrdinalIgnoreCase))
                        targetFiles.Add(f);
                }
            }
        }

        // Texture pool: .png files anywhere under /textures and /actors,
        // optionally filtered to a per-run user selection.
        if (randomizeTextures)
        {
            string textureRoot = Path.Combine(_projectRoot, "textures");
            string actorsRoot = Path.Combine(_projectRoot, "actors");
            var textureFiles = new List<string>();
            if (Directory.Exists(textureRoot))
                textureFiles.AddRange(Directory.GetFiles(textureRoot, "*.png", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());

            if (Directory.Exists(actorsRoot))
                textureFiles.AddRange(Directory.GetFiles(actorsRoot, "*.png", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());

            // Selected textures are project-relative paths with forward slashes. They are
            // converted to full paths and matched ignoring case, so a selection outside textures
            // or actors adds nothing.
            if (randomizeSelectedOnly)
            {
                var selectedSet = new HashSet<string>(selectedTextures.Select(p =>
                    Path.Combine(_projectRoot, p.Replace('/', Path.DirectorySeparatorChar))), StringComparer.OrdinalIgnoreCase);
                textureFiles = textureFiles.Where(f => selectedSet.Contains(f)).ToList();
            }

            // When custom replacement is on, a texture whose full path equals a rule's TargetPath
            // (ignoring case) is dropped, so neither mode touches it here.
            var filteredTextureFiles = textureFiles.Where(f =>
                !options.ReplaceTexturesCustom ||
                !options.TextureReplacementRules.Any(r => string.Equals(r.TargetPath, f, StringComparison.OrdinalIgnoreCase))).ToArray();

            if (textureMode == 0) // swap among textures of matching size
            {
                progress.Report(new ChaosProgress("Grouping and swapping textures of matching sizes...", null));

                var groups = new Dictionary<string, List<string>>();
                foreach (var file in filteredTextureFiles)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // The backup is created before the size is read and only when it is
                        // missing, so it keeps the contents first seen across later runs.
                        string backupPath = file + ".bak";
                        if (!File.Exists(backupPath))
                        {
                            File.Copy(file, backupPath);
                        }

                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Only the first frame's dimensions are used; a 32 by 64 image goes
                            // under the key "32_64".
                            var bmp = new PngBitmapDecoder(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
                            int w = bmp.Frames[0].PixelWidth;
                            int h = bmp.Frames[0].PixelHeight;
                            string sizeKey = $"{w}_{h}";
                            if (!groups.ContainsKey(sizeKey)) groups[sizeKey] = [];
                            groups[sizeKey].Add(file);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // An unreadable or non-PNG file stops the whole collection. Backups
                        // already made for earlier files stay in place, and no texture has been
                        // written yet at this point.
                        throw new InvalidDataException("invalid texture: " + file, ex);
                    }
                }

                foreach (var group in groups.Values)
                {
                    token.ThrowIfCancellationRequested();
                    // A size that has only one texture has nothing to swap with, so that texture
                    // is left untouched.
                    if (group.Count >= 2)
                    {
                        // When accumulating, already modified files are read live instead of from the backup.
                        var shuffled = new List<string>(group);
                        int n = shuffled.Count;
                        // This is a Fisher–Yates shuffle: for n = 3 it draws k from 0..2 and then
                        // from 0..1, which gives every ordering of the three files an equal
                        // chance.
                        while (n > 1)
                        {
                            n--;
                            int k = _random.Next(n + 1);
                            string value = shuffled[k];
                            shuffled[k] = shuffled[n];
                            shuffled[n] = value;
                        }

                        // Every source is read, keyed by its ".bak" name, before any write
                        // happens, so a file overwritten earlier in the loop still supplies its
                        // earlier bytes to the others. Bytes come from the backup unless an
                        // accumulating queue run has already modified the file, in which case the
                        // live file is read.
                        var sourceBytesTable = group.ToDictionary(f => f + ".bak", f => File.ReadAllBytes(_queue.IsRunning && _queue.IsAccumulating && _queue.FilesModified.Contains(f) ? f : f + ".bak"));
                        for (int i = 0; i < group.Count; i++)
                        {
                            // Each position is decided independently. When shuffled[i] equals
                            // group[i], the file is rewritten with its own source bytes.
                            if (_random.NextDouble() < (textureIntensity / 100.0))
                            {
                                string sourceKey = shuffled[i] + ".bak";
                                string targetPath = group[i];
                                token.ThrowIfCancellationRequested();
                                File.WriteAllBytes(targetPath, sourceBytesTable[sourceKey]);
                                // The path is recorded only while a queue run is active, and that
                                // record is what lets a later accumulating pass read this file
                                // live.
                                if (_queue.IsRunning) _queue.FilesModified.Add(targetPath);
                                File.SetLastWriteTime(targetPath, DateTime.Now);
                            }
                        }
                    }
                }
            }
            else
            {
                // Other modes return the textures as targets for a later pass instead of writing
                // them here.
                foreach (var file in filteredTextureFiles)
                {
                    token.ThrowIfCancellationRequested();
                    targetFiles.Add(file);
                }
            }
        }

        // HUD Glitching — separate checkbox so it runs independently of texture scramble.
        if (glitchHud)
        {
            // The HUD source is a single fixed file and is added only if it exists.
            string hudFile = Path.Combine(_projectRoot, "src", "game", "hud.c");
            if (File.Exists(hudFile))
            {
                targetFiles.Add(hudFile);
            }
        }

        // Animation Glitching (split from textures so the user can toggle it independently)
        if (glitchAnimations)
        {
            string animRoot = Path.Combine(_projectRoot, "assets", "anims");
            // Only .inc.c animation sources are collected.
            if (Directory.Exists(animRoot))
                targetFiles.AddRange(Directory.GetFiles(animRoot, "*.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray());
        }

        // Final dedup: a file may be added by multiple branches (e.g. .c and .inc.c both walk the same tree).
        targetFiles = targetFiles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

        // The list is already unique at this point; the returned copy is reordered with ordinal
        // comparison, so paths that differ in case sort by character code, for example "Z" before
        // "a".
        return targetFiles.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList();
    }
}
