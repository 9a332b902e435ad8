/*
 * Applies per-file corruptors to the collected staged files in list order, choosing one by
 * extension and project-relative path. Each non-M64 file is first backed up to, or restored from,
 * its .bak. Reruns therefore corrupt pristine content unless the file was prepared earlier in the
 * run or a batch is accumulating. A file that throws is recorded and skipped while cancellation
 * still propagates, and any recorded failure fails the whole preparation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace Sm64DecompLevelViewer.Services.Chaos
{internal sealed class ChaosFileProcessor
{private readonly string _projectRoot;
 private readonly Random _random;
 private readonly ChaosQueueState _queue;
  public ChaosFileProcessor(string projectRoot, Random random, ChaosQueueState queue)
  {
   _projectRoot = projectRoot;
   _random = random;
   _queue = queue;
  }
  /// <summary>
  /// All corruptors share the caller's Random, so the numbers they draw depend on list order.
  /// </summary>
  public void Apply(List<string> filesToCorrupt, ChaosOptions options, IProgress<ChaosProgress> progress, CancellationToken token = default, List<string>? diagnostics = null)
  {var marioColorsCorruptor=new MarioColorCorruptor(_random);
   var goddardCorruptor = new GoddardCorruptor(_random);
   var collisionCorruptor=new CollisionCorruptor(_random);
   var displayListCorruptor=new DisplayListCorruptor(_random);
   var hudCorruptor=new HudCorruptor(_random);
   var animCorruptor=new AnimationCorruptor(_random);
   var sourceCorruptor=new SourceCorruptor(_random);
   var soundCorruptor = new SoundCorruptor(_random);
   var textureCorruptor = new TextureCorruptor(_random);
   double intensity=options.Intensity;
   bool targetMusic=options.TargetMusic;
   bool m64KeepStructure=options.M64KeepStructure;
   bool randomizeDl=options.RandomizeDl;
   int dlMode=options.DlMode;
   bool randomizeCollision=options.RandomizeCollision;
   int collisionMode=options.CollisionMode;
   bool targetModels=options.TargetModels;
   int goddardMode=options.GoddardMode;
   int mode=options.Mode;
   bool randomizeMarioColors=options.RandomizeMarioColors;
   int marioColorsArea=options.MarioColorsArea;
   int marioColorsMode=options.MarioColorsMode;
   int[] m64Modes=options.M64Modes;
   int textureMode=options.TextureMode;
   int animMode=options.AnimMode;
   int hudMode=options.HudMode;
   bool replaceSfx=options.ReplaceSfx;
   bool replaceTextures=options.ReplaceTexturesCustom;
   var sfxReplacements=options.SfxReplacementRules;
   var texReplacements=options.TextureReplacementRules;
   var errors=new List<string>();
   int totalFiles=filesToCorrupt.Count;
   // An empty list is an error only for music, where it means no M64 matched; for other targets it
   // is reported and treated as a no-op.
   if(totalFiles==0){if(targetMusic)throw new InvalidOperationException("No M64 files matched the selected music targets.");progress.Report(new ChaosProgress("No files found for selected targets.",null));return;}
    int processed=0;
    foreach(var file in filesToCorrupt){token.ThrowIfCancellationRequested();try{var ext=Path.GetExtension(file).ToLowerInvariant();
     // Routing looks at the project-relative path, so folder names in the staging location do
     // not decide which corruptor runs.
     var relative=Path.GetRelativePath(_projectRoot,file).Replace('\\','/');
     // batchActive is true only for a file already modified earlier in a running, accumulating
     // batch.
     if(ext==".m64"){bool batchActive=_queue.IsRunning&&_queue.IsAccumulating&&_queue.FilesModified.Contains(file);
      var corruptor=new M64Corruptor(_random,HarmonyBuilder.Apply);
      // Keep-structure passes the chosen mode list; otherwise no modes are passed and the flag
      // argument is true. Intensity is clamped to 0–100 although validation allows up to 500, so
      // an override of 250 acts as 100.
      corruptor.CorruptFile(file,m64KeepStructure?m64Modes:Array.Empty<int>(),Math.Clamp(options.IntensityFor("M64"),0,100),!m64KeepStructure,batchActive,options.MusicSettings,diagnostics);
      if(_queue.IsRunning)_queue.FilesModified.Add(file);
     }else{var backup=file+".bak";if(!File.Exists(backup))File.Copy(file,backup);else if(!_queue.PreparedAssets.Contains(file)&&(!_queue.IsRunning||!_queue.IsAccumulating||!_queue.FilesModified.Contains(file)))File.Copy(backup,file,true);if(_queue.IsRunning)_queue.FilesModified.Add(file);}
     // A sample or texture with a replacement rule for this exact path is left uncorrupted. Rule
     // paths were rewritten into staging, so they compare equal to staged file paths.
     if(ext==".aiff"){if(!replaceSfx||!sfxReplacements.Any(r=>r.TargetPath==file))soundCorruptor.CorruptBinaryFile(file,options.IntensityFor("samples"),mode);}
     else if(ext==".png"){if(!replaceTextures||!texReplacements.Any(r=>r.TargetPath==file))textureCorruptor.CorruptTexturePixels(file,options.IntensityFor("textures"),textureMode);}
     else if(file.EndsWith("hud.c",StringComparison.OrdinalIgnoreCase))hudCorruptor.CorruptHudFile(file,options.IntensityFor("HUD"),hudMode);
     else if(relative.StartsWith("assets/anims/",StringComparison.OrdinalIgnoreCase)&&file.EndsWith(".inc.c",StringComparison.OrdinalIgnoreCase))animCorruptor.CorruptAnimationFile(file,options.IntensityFor("animations"),animMode);
     else if(relative.StartsWith("src/goddard/",StringComparison.OrdinalIgnoreCase))goddardCorruptor.CorruptGoddardFile(file,options.IntensityFor("Goddard"),goddardMode);
     else if(file.EndsWith(".inc.c",StringComparison.OrdinalIgnoreCase)||ext==".c"||ext==".h"){
      // These checks are independent, so one C source can pass through Mario colors, display
      // lists, collision and model corruption in that order. The earlier branches take the first
      // match, so a hud.c file never reaches them.
      if(randomizeMarioColors&&relative.StartsWith("actors/mario/",StringComparison.OrdinalIgnoreCase))marioColorsCorruptor.CorruptMarioColorsFile(file,marioColorsArea,marioColorsMode);
      if(randomizeDl)displayListCorruptor.CorruptDisplayListFile(file,options.IntensityFor("display lists"),dlMode);
      if(randomizeCollision&&Path.GetFileName(file).Contains("collision"))collisionCorruptor.CorruptCollisionFile(file,options.IntensityFor("collision"),collisionMode);
      if(targetModels)sourceCorruptor.CorruptTextSourceFile(file,options.IntensityFor("models"),mode);
     }
    }catch(OperationCanceledException){throw;}catch(Exception ex){errors.Add($"{Path.GetFileName(file)}: {ex.Message}");}
    // The percentage truncates: 3 of 8 files gives 37.
    processed++;int percent=(int)((double)processed/totalFiles*100);
    progress.Report(new ChaosProgress($"Processed {processed}/{totalFiles} files ({errors.Count} failed)...", percent));
   }
   // Only the first 12 failures are listed, while the count covers all of them.
   if(errors.Count>0)throw new InvalidOperationException($"{errors.Count} file(s) failed during preparation; live files were not changed.\n{string.Join("\n",errors.Take(12))}");
  }}
}
