/*
 * Prepare applies up to three asset changes in a fixed order: it shuffles and optionally corrupts
 * AIFF samples under sound/samples, then copies replacement sound files over targets, then
 * rebuilds target PNGs from replacement images. Before a file is first overwritten, a ".bak" copy
 * is made once, so later runs can read the first-seen content from it. Each written path is added
 * to the shared queue's PreparedAssets and FilesModified, and its write time is set to now.
 * Cancellation is checked per file.
 */
using System.IO;

namespace Sm64DecompLevelViewer.Services.Chaos;

internal sealed class ChaosAssetPreparation
{
    /// <summary>
    /// Root under which the sound/samples directory is searched.
    /// </summary>
    private readonly string _projectRoot;
    /// <summary>
    /// Drives the Fisher–Yates shuffle and is also handed to both corruptors.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// Read to choose where source bytes come from, and written with every changed path.
    /// </summary>
    private readonly ChaosQueueState _queue;

    public ChaosAssetPreparation(string root, Random random, ChaosQueueState queue)
    {
        _projectRoot = root;
        _random = random;
        _queue = queue;
    }

    /// <summary>
    /// The steps run in this order, so a sound or texture replacement rule aimed at a file the
    /// shuffle also touched leaves the replacement content in place.
    /// </summary>
    public void Prepare(ChaosOptions options, IProgress<ChaosProgress> progress, CancellationToken token = default)
    {
        var soundCorruptor = new SoundCorruptor(_random);
        var textureCorruptor = new TextureCorruptor(_random);
        var shuffleSounds = options.ShuffleSounds;
        var excludeInstruments = options.ExcludeInstruments;
        var excludeSfx = options.ExcludeSfx;
        var shuffleSfxOnly = options.ShuffleSfxOnly;
        _ = options.Mode;
        var replaceSfx = options.ReplaceSfx;
        var replaceTexturesCustom = options.ReplaceTexturesCustom;
        var selectedSfxModes = options.SelectedSfxModes;
        var sfxIdentityShuffle = options.SfxIdentityShuffle;
        var sfxPitchVariation = options.SfxPitchVariation;
        var sfxReplacementRules = options.SfxReplacementRules;
        var textureReplacementRules = options.TextureReplacementRules;

        if (shuffleSounds)
        {
            progress.Report(new ChaosProgress("Randomizing and shuffling sound samples..."));
            var sampleDir = Path.Combine(_projectRoot, "sound", "samples");
            if (Directory.Exists(sampleDir))
            {
                // The ordinal sort gives the shuffle a stable input order for a given Random
                // sequence.
                var files = Directory.GetFiles(sampleDir, "*.aiff", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList();
                if (excludeInstruments) files = files.Where(f => SfxSampleEffects.IsSfx(sampleDir, f)).ToList();
                // If both exclude flags are set, these two filters leave no files, and nothing is
                // written.
                if (excludeSfx) files = files.Where(f => !SfxSampleEffects.IsSfx(sampleDir, f)).ToList();
                if (shuffleSfxOnly) files = files.Where(f => SfxSampleEffects.IsSfx(sampleDir, f)).ToList();
                var fileArray = files.ToArray();
                if (fileArray.Length > 0)
                {
                    // Every backup is made before any write, so each source can still be read from
                    // an untouched ".bak".
                    foreach (var file in fileArray)
                    {
                        token.ThrowIfCancellationRequested();
                        var backup = file + ".bak";
                        if (!File.Exists(backup)) File.Copy(file, backup);
                    }
                    var targetArray = new string[fileArray.Length];
                    if (sfxIdentityShuffle)
                    {
                        var targets = new List<string>(fileArray);
                        var n = targets.Count;
                        // Fisher–Yates swaps slot n with a random slot in 0..n while n drops to 1.
                        // With 3 files, n=2 picks k in 0..2, then n=1 picks k in 0..1.
                        while (n > 1) { n--; var k = _random.Next(n + 1); (targets[k], targets[n]) = (targets[n], targets[k]); }
                        // File i receives the backup of targets[i]. Without the identity shuffle,
                        // each file gets its own backup, so only the corruption changes it.
                        for (var i = 0; i < fileArray.Length; i++) targetArray[i] = targets[i] + ".bak";
                    }
                    else
                        for (var i = 0; i < fileArray.Length; i++) targetArray[i] = fileArray[i] + ".bak";
                    // All sources are read into memory, keyed by backup path, before any write.
                    // When the queue is running and accumulating and the file was already
                    // modified, the current file is read instead of its backup, so effects build
                    // on earlier ones.
                    var sourceBytes = fileArray.ToDictionary(f => f + ".bak", f => File.ReadAllBytes(_queue.IsRunning && _queue.IsAccumulating && _queue.FilesModified.Contains(f) ? f : f + ".bak"));
                    for (var i = 0; i < fileArray.Length; i++)
                    {
                        var source = targetArray[i];
                        var destination = fileArray[i];
                        token.ThrowIfCancellationRequested();
                        File.WriteAllBytes(destination, sourceBytes[source]);
                        _queue.PreparedAssets.Add(destination);
                        _queue.FilesModified.Add(destination);
                        // Corruption runs only when SFX modes are selected or pitch variation is
                        // on; otherwise this is a plain copy.
                        if (selectedSfxModes.Length > 0 || sfxPitchVariation) soundCorruptor.ModifyAiffFile(destination, selectedSfxModes, sfxPitchVariation);
                        File.SetLastWriteTime(destination, DateTime.Now);
                    }
                }
            }
        }

        if (replaceSfx && sfxReplacementRules.Count > 0)
        {
            progress.Report(new ChaosProgress("Replacing sound files..."));
            foreach (var rule in sfxReplacementRules)
            {
                token.ThrowIfCancellationRequested();
                // Cancellation is rethrown unchanged, and any other failure becomes an IOException
                // that names the target.
                try
                {
                    // The replacement's backup is used as the copy source, so later runs reuse its
                    // first-seen content.
                    var replacementBackup = rule.ReplacementPath + ".bak"; if (!File.Exists(replacementBackup)) File.Copy(rule.ReplacementPath, replacementBackup);
                    var targetBackup = rule.TargetPath + ".bak"; if (!File.Exists(targetBackup)) File.Copy(rule.TargetPath, targetBackup);
                    File.Copy(replacementBackup, rule.TargetPath, true);
                    _queue.PreparedAssets.Add(rule.TargetPath);
                    _queue.FilesModified.Add(rule.TargetPath);
                    File.SetLastWriteTime(rule.TargetPath, DateTime.Now);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { throw new IOException("Error replacing sound file " + rule.TargetPath + ": " + ex.Message, ex); }
            }
        }

        if (replaceTexturesCustom && textureReplacementRules.Count > 0)
        {
            progress.Report(new ChaosProgress("Applying custom texture replacements..."));
            foreach (var rule in textureReplacementRules)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var f2 = rule.TargetPath; var rp = rule.ReplacementPath;
                    // A missing replacement or target throws here, and the catch below reports it
                    // as an IOException.
                    if (!File.Exists(rp) || !File.Exists(f2)) throw new FileNotFoundException("texture replacement input is missing");
                    if (File.Exists(rp) && File.Exists(f2))
                    {
                        var bak = f2 + ".bak"; if (!File.Exists(bak)) File.Copy(f2, bak);
                        // These defaults are replaced by values read from the first frame of the
                        // target PNG.
                        var w = 64; var h = 64; double dpiX = 96; double dpiY = 96;
                        using (var fs = new FileStream(f2, FileMode.Open, FileAccess.Read, FileShare.Read)) { var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(fs, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None); w = decoder.Frames[0].PixelWidth; h = decoder.Frames[0].PixelHeight; dpiX = decoder.Frames[0].DpiX; dpiY = decoder.Frames[0].DpiY; }
                        // Pixels are produced at the target's size, so the output keeps the
                        // original dimensions. Stride is w*4 for Bgra32; for example, 32 pixels
                        // wide gives 128 bytes per row.
                        var pixels = textureCorruptor.GetTextureXPixels(rp, w, h);
                        var source = System.Windows.Media.Imaging.BitmapSource.Create(w, h, dpiX, dpiY, System.Windows.Media.PixelFormats.Bgra32, null, pixels, w * 4);
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                        // FileMode.Create truncates the target before the new PNG is written.
                        using (var fs = new FileStream(f2, FileMode.Create, FileAccess.Write, FileShare.None)) encoder.Save(fs);
                        _queue.PreparedAssets.Add(f2);
                        _queue.FilesModified.Add(f2);
                        File.SetLastWriteTime(f2, DateTime.Now);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { throw new IOException("Error replacing custom texture: " + ex.Message, ex); }
            }
        }
    }
}
