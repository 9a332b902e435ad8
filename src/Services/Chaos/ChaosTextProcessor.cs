/*
 * Rewrites every .h and .inc.c file under the project's text folder through GameTextCorruptor when
 * text randomization is enabled, processing the files in ordinal path order so the shared Random
 * is used in a fixed sequence.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>
/// Applies the dialog/text randomization to every .h and .inc.c file under /text.
/// Writes a .bak the first time a file is touched so the user can restore.
/// </summary>
internal sealed class ChaosTextProcessor
{
    private readonly string _projectRoot;
    private readonly Random _random;
    private readonly ChaosQueueState _queue;

    public ChaosTextProcessor(string root, Random random, ChaosQueueState queue)
    {
        _projectRoot = root; _random = random; _queue = queue;
    }

    /// <summary>
    /// Does nothing unless RandomizeText is set. The corruptor is built on the shared Random, so
    /// its draws interleave with those of other users of that instance.
    /// </summary>
    public void Apply(ChaosOptions options, IProgress<ChaosProgress> progress, CancellationToken token = default)
    {
        var corruptor = new GameTextCorruptor(_random);
        bool randomizeText = options.RandomizeText;
        int textMode = options.TextMode;

        if (randomizeText)
        {
            progress.Report(new ChaosProgress("Randomizing game text and dialogs...", null));
            var textRoot = Path.Combine(_projectRoot, "text");
            if (Directory.Exists(textRoot))
            {
                var files = Directory.GetFiles(textRoot, "*.h", SearchOption.AllDirectories)
                    .Concat(Directory.GetFiles(textRoot, "*.inc.c", SearchOption.AllDirectories))
                    .Order(StringComparer.Ordinal);
                foreach (var file in files.ToArray())
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        string backupPath = file + ".bak";
                        // The backup is made only once, so it holds the contents from before the
                        // first run that touched the file.
                        if (!File.Exists(backupPath))
                        {
                            File.Copy(file, backupPath);
                        }
                        // A run that is not accumulating always starts from the backup, so
                        // repeated runs replace earlier corruption instead of stacking it. An
                        // accumulating queue run reads the live file once that run has modified
                        // it.
                        string content = File.ReadAllText(_queue.IsRunning && _queue.IsAccumulating && _queue.FilesModified.Contains(file) ? file : backupPath);
                        var newContent = corruptor.RandomizeGameText(content, textMode);
                        File.WriteAllText(file, newContent);
                        File.SetLastWriteTime(file, DateTime.Now);
                        // The file is recorded only after the write succeeds; outside a queue run
                        // nothing is recorded.
                        if (_queue.IsRunning) _queue.FilesModified.Add(file);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // One failing file stops the remaining files, and files already processed
                        // keep their new text.
                        throw new IOException("Error randomizing text file " + file + ": " + ex.Message, ex);
                    }
                }
            }
        }
    }
}
