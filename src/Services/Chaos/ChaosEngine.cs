/*
 * Runs a chaos pass in two phases. Preparation copies only the source trees the chosen options
 * touch into a staging area and runs every corruption stage there. Commit then applies the staged
 * result to the project. Options and queue state are copied with their file paths pointed into
 * staging, so the stages never see live paths. The copied modified-file set is mapped back to
 * project paths before commit. The shared queue state is replaced only after a commit reports
 * completion, so a failed or abandoned run leaves it as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace Sm64DecompLevelViewer.Services.Chaos
{internal sealed class ChaosEngine{private readonly string _projectRoot;private readonly ChaosQueueState _queue;
 /// <summary>
 /// Every stage shares one Random seeded from options.Seed and draws from it in this fixed order,
 /// so a seed repeats its result only while the stage order and each stage's draws stay the same.
 /// The options are round-tripped through JSON to rewrite their path fields into staging. The three
 /// path lists become empty when their feature is off, and replacement files are imported into the
 /// plan. Any failure after the plan exists, cancellation included, disposes it before rethrowing.
 /// </summary>
 public ChaosEngine(string projectRoot,ChaosQueueState queue){_projectRoot=projectRoot;_queue=queue;}internal async Task<ChaosPreparedRun>PrepareAsync(ChaosOptions options,IProgress<ChaosProgress>progress,CancellationToken token=default){Validate(options);return await Task.Run(()=>{progress.Report(new ChaosProgress("copying source inputs into staging",0));var plan=ChaosRunPlan.Create(_projectRoot,token,SourceTrees(options),progress);try{plan.SettingsJson=JsonSerializer.Serialize(options);var copy=new ChaosQueueState{IsRunning=_queue.IsRunning,IsAccumulating=_queue.IsAccumulating};foreach(var file in _queue.FilesModified)copy.FilesModified.Add(plan.Target(file));foreach(var pair in _queue.Macros)copy.Macros.Add(pair.Key,pair.Value);copy.GameLogicModes.UnionWith(_queue.GameLogicModes);var obj=JsonSerializer.SerializeToNode(options)!.AsObject();obj["SelectedM64Files"]=JsonSerializer.SerializeToNode((options.TargetMusic&&options.SelectSpecificM64?options.SelectedM64Files:new()).Select(plan.Target).ToList());obj["SfxReplacementRules"]=JsonSerializer.SerializeToNode((options.ReplaceSfx?options.SfxReplacementRules:new()).Select(r=>new ChaosReplacement(plan.Target(r.TargetPath),plan.Import(r.ReplacementPath,token))).ToList());obj["TextureReplacementRules"]=JsonSerializer.SerializeToNode((options.ReplaceTexturesCustom?options.TextureReplacementRules:new()).Select(r=>new ChaosReplacement(plan.Target(r.TargetPath),plan.Import(r.ReplacementPath,token))).ToList());var staged=JsonSerializer.Deserialize<ChaosOptions>(obj)!;var random=new Random(options.Seed);var loggedProgress=new CheckedProgress(progress,token);new ChaosAssetPreparation(plan.StageRoot,random,copy).Prepare(staged,loggedProgress,token);token.ThrowIfCancellationRequested();new ChaosSourcePatchService(plan.StageRoot,random,copy).Apply(staged,token);token.ThrowIfCancellationRequested();new ChaosTextProcessor(plan.StageRoot,random,copy).Apply(staged,loggedProgress,token);var files=new ChaosTargetCollector(plan.StageRoot,random,copy).Collect(staged,loggedProgress,token);new ChaosFileProcessor(plan.StageRoot,random,copy).Apply(files,staged,loggedProgress,token,plan.Diagnostics);if(staged.RandomizeDl&&staged.DlMode==13&&staged.IntensityFor("display lists")>0)ModerateFacelessPatch.Apply(plan.StageRoot,copy);plan.Seal(token);var rebased=copy.FilesModified.Select(path=>Path.Combine(_projectRoot,Path.GetRelativePath(plan.StageRoot,path))).ToArray();copy.FilesModified.Clear();copy.FilesModified.UnionWith(rebased);return new ChaosPreparedRun(plan,copy);}catch{plan.Dispose();throw;}},token);}
 /// <summary>
 /// The commit runs off the calling thread. The prepared file set, macros and game-logic modes
 /// overwrite the shared queue only when the status is Completed; any other status is returned for
 /// the caller to handle.
 /// </summary>
 internal async Task<ChaosRunResult>CommitAsync(ChaosPreparedRun prepared,CancellationToken token=default){var result=await Task.Run(()=>prepared.Plan.Commit(token));if(result.Status==ChaosRunStatus.Completed){_queue.FilesModified.Clear();_queue.FilesModified.UnionWith(prepared.Queue.FilesModified);_queue.Macros.Clear();foreach(var pair in prepared.Queue.Macros)_queue.Macros.Add(pair.Key,pair.Value);_queue.GameLogicModes.Clear();_queue.GameLogicModes.UnionWith(prepared.Queue.GameLogicModes);}return result;}
 /// <summary>
 /// The using disposes the prepared run after commit, and a status other than Completed surfaces as
 /// an IOException carrying the plan's message.
 /// </summary>
 public async Task ExecuteAsync(ChaosOptions options,IProgress<ChaosProgress>progress){using var prepared=await PrepareAsync(options,progress);var result=await CommitAsync(prepared);if(result.Status!=ChaosRunStatus.Completed)throw new IOException(result.Message);}
 /// <summary>
 /// Yields project-relative paths to stage, widening with the options, and the same path can be
 /// yielded twice. For example, RandomizeDl with a SelectedLevel folder L yields include, src,
 /// levels/L and leveleditor/levels/L, while "All Levels" yields all of levels, leveleditor and
 /// actors. A replacement rule contributes only the top-level folder of its target. Every file
 /// already in the queue's modified set comes with its .bak, so batched runs see the same backups.
 /// </summary>
 internal IEnumerable<string>SourceTrees(ChaosOptions o){yield return"include";yield return"src";if(o.RandomizeDl&&o.DlMode==13){yield return"actors";yield return"levels/castle_grounds";}if(o.RandomizeSkybox||o.DlExclusion||((o.TargetModels||o.RandomizeDl||o.RandomizeCollision)&&o.SelectedLevel=="All Levels")){yield return"levels";yield return"leveleditor";}else if(o.TargetModels||o.RandomizeDl||o.RandomizeCollision){yield return Path.Combine("levels",o.SelectedLevel);yield return Path.Combine("leveleditor","levels",o.SelectedLevel);}if(o.RandomizeTextures||o.DlExclusion||((o.TargetModels||o.RandomizeDl||o.RandomizeCollision)&&o.SelectedLevel=="All Levels"))yield return"actors";else if(o.RandomizeMarioColors)yield return Path.Combine("actors","mario");if(o.TargetSounds||o.ShuffleSounds){yield return"sound";}else if(o.TargetMusic){if(o.SelectSpecificM64)foreach(var file in o.SelectedM64Files){var relative=Path.GetRelativePath(_projectRoot,file);yield return relative;yield return relative+".bak";}else yield return Path.Combine("sound","sequences");}if(o.RandomizeTextures)yield return"textures";if(o.GlitchAnimations)yield return"assets";if(o.RandomizeText)yield return"text";foreach(var replacement in(o.ReplaceSfx?o.SfxReplacementRules:new())!.Concat(o.ReplaceTexturesCustom?o.TextureReplacementRules:new()))yield return Path.GetRelativePath(_projectRoot,replacement.TargetPath).Split(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)[0];foreach(var file in _queue.FilesModified){var relative=Path.GetRelativePath(_projectRoot,file);yield return relative;yield return relative+".bak";}}
 /// <summary>
 /// Rejects out-of-range or contradictory options before anything is copied, each with an
 /// InvalidDataException message for the user. Intensity and every per-tool override must be finite
 /// and within 0–500, and override keys must be names in ChaosTuning.Tools. The last check requires
 /// at least one target flag.
 /// </summary>
 private static void Validate(ChaosOptions o){if(!double.IsFinite(o.Intensity)||o.Intensity<0||o.Intensity>500)throw new InvalidDataException("intensity must be 0-500");foreach(var item in o.IntensityOverrides)if(!ChaosTuning.Tools.Contains(item.Key)||!double.IsFinite(item.Value)||item.Value<0||item.Value>500)throw new InvalidDataException("invalid tool intensity: "+item.Key);if(o.RandomizeDl&&(o.DlMode<0||o.DlMode>13))throw new InvalidDataException("unknown display list mode");o.MusicSettings.Validate();if(o.SelectedSfxModes.Any(m=>m<0||m>SfxSampleEffects.Names.Length))throw new InvalidDataException("unknown sound effect mode");if(o.ShuffleSounds&&o.ExcludeSfx&&(o.ExcludeInstruments||o.ShuffleSfxOnly))throw new InvalidDataException("sound filters exclude every sample; choose instruments or sound effects");if(o.ShuffleSounds&&!o.SfxIdentityShuffle&&!o.SfxPitchVariation&&!o.SelectedSfxModes.Any(m=>m!=0))throw new InvalidDataException("select a sample effect, pitch variation or identity shuffle");if(o.GameLogicRandomizer&&(o.ActiveGameLogicModes.Count==0||o.ActiveGameLogicModes.Any(m=>m<1||m>20)))throw new InvalidDataException("select gameplay modes from 1 to 20");if(o.AudioDistortion&&(o.SelectedAudioDistortionModes.Length==0||o.SelectedAudioDistortionModes.Any(id=>id<0||id>17)))throw new InvalidDataException("select audio distortion modes from 0 to 17");if(o.GameLogicCycleFrames<1||o.GameLogicCycleFrames>3600)throw new InvalidDataException("cycle duration must be 1-3600 frames");if(o.TargetMusic&&o.M64KeepStructure&&o.M64Modes.Contains(27))throw new InvalidDataException("M64 pointer mutation is unavailable");if(!o.TargetMusic&&!o.TargetSounds&&!o.ShuffleSounds&&!o.RandomizeDl&&!o.RandomizeCollision&&!o.TargetModels&&!o.TargetGoddard&&!o.RandomizeMarioColors&&!o.RandomizeSkybox&&!o.RandomizeText&&!o.RandomizeTextures&&!o.GlitchAnimations&&!o.GlitchHud&&!o.ReplaceSfx&&!o.ReplaceTexturesCustom&&!o.JumpWeird&&!o.JumpDeath&&!o.LimboMario&&!o.AudioDistortion&&!o.GameLogicRandomizer&&!o.ScrambleTitleScreen&&!o.RandomizeCutsceneCamera&&!o.LakituCameraChaos&&!o.StartLevelChaos&&!o.DlExclusion)throw new InvalidDataException("select at least one chaos target");}
 /// <summary>
 /// Every report from a stage also checks cancellation, so long stages stop at their next progress
 /// update.
 /// </summary>
 private sealed class CheckedProgress(IProgress<ChaosProgress>inner,CancellationToken token):IProgress<ChaosProgress>{public void Report(ChaosProgress value){token.ThrowIfCancellationRequested();inner.Report(value);}}}
 /// <summary>
 /// Disposing a prepared run disposes its plan, which also covers runs that are never committed.
 /// </summary>
 internal sealed record ChaosPreparedRun(ChaosRunPlan Plan,ChaosQueueState Queue):IDisposable{public void Dispose()=>Plan.Dispose();}
}
