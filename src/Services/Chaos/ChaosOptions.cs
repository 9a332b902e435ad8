/*
 * Holds one run's settings as init-only properties. The engine validates them, serializes them,
 * and round-trips them through System.Text.Json to rewrite paths into staging, so every member has
 * to survive that round trip. Per-tool intensity comes from IntensityFor. SelectedSfxModes and
 * SelectedAudioDistortionModes derive their mode lists from the array fields, falling back to
 * single-value fields.
 */
using System;
using System.Collections.Generic;
namespace Sm64DecompLevelViewer.Services.Chaos
{internal sealed class ChaosOptions{
 public required int Seed{get;init;}
 public required double Intensity{get;init;}
 public required bool TargetMusic{get;init;}
 public required bool M64KeepStructure{get;init;}
 public required bool TargetSounds{get;init;}
 public required bool ShuffleSounds{get;init;}
 public required bool ExcludeInstruments{get;init;}
 public required bool ExcludeSfx{get;init;}
 public required bool ShuffleSfxOnly{get;init;}
 public required bool RandomizeDl{get;init;}
 /// <summary>
 /// Validation accepts 0–13 when display lists are randomized; 13 also stages actors and
 /// castle_grounds and adds a patch pass.
 /// </summary>
 public required int DlMode{get;init;}
 public required bool RandomizeCollision{get;init;}
 public required int CollisionMode{get;init;}
 public required bool TargetModels{get;init;}
 public required bool TargetGoddard{get;init;}
 public required int GoddardMode{get;init;}
 public required int Mode{get;init;}
 public required bool RandomizeMarioColors{get;init;}
 public required int MarioColorsArea{get;init;}
 public required int MarioColorsMode{get;init;}
 public required bool RandomizeSkybox{get;init;}
 public required bool RandomizeText{get;init;}
 public required int TextMode{get;init;}
 /// <summary>
 /// Read only when M64KeepStructure is set, where validation rejects mode 27.
 /// </summary>
 public required int[] M64Modes{get;init;}
 public required bool RandomizeTextures{get;init;}
 public required int TextureMode{get;init;}
 public required bool GlitchAnimations{get;init;}
 public required int AnimMode{get;init;}
 public required bool GlitchHud{get;init;}
 public required int HudMode{get;init;}
 public required bool ReplaceSfx{get;init;}
 public required bool ReplaceTexturesCustom{get;init;}
 public required bool JumpWeird{get;init;}
 public required bool JumpDeath{get;init;}
 public required bool LimboMario{get;init;}
 public required int LimboMarioMode{get;init;}
 public int[]? AudioDistortionModes{get;init;}
 /// <summary>
 /// A non-null AudioDistortionModes wins even when empty; otherwise AlienSound alone yields {6}.
 /// </summary>
 public int[] SelectedAudioDistortionModes=>AudioDistortionModes is not null?AudioDistortionModes:AlienSound?new[]{6}:Array.Empty<int>();
 public required bool AudioDistortion{get;init;}
 public required bool AlienSound{get;init;}
 public required bool WackierSounds{get;init;}
 public required bool WackyInstruments{get;init;}
 public required bool AdsrScrambler{get;init;}
 public required bool VibratoPitch{get;init;}
 public required bool DmaBitcrusher{get;init;}
 public required bool GameLogicRandomizer{get;init;}
 public required bool ScrambleTitleScreen{get;init;}
 public required int TitleScramblerMode{get;init;}
 public required bool RandomizeCutsceneCamera{get;init;}
 public required int CutsceneCameraMode{get;init;}
 public required bool LakituCameraChaos{get;init;}
 public required int LakituCameraMode{get;init;}
 public required bool StartLevelChaos{get;init;}
 public required string StartLevelConstant{get;init;}
 /// <summary>
 /// "All Levels" widens staging to every level, and any other value is used as a folder name under
 /// levels and leveleditor/levels.
 /// </summary>
 public required string SelectedLevel{get;init;}
 public required bool DlExclusion{get;init;}
 public int[]? SfxModes{get;init;}
 /// <summary>
 /// SfxMode 0 counts as no mode: with SfxModes null, SfxMode 3 gives {3} and 0 gives an empty list.
 /// </summary>
 public int[] SelectedSfxModes=>SfxModes??(SfxMode!=0?new[]{SfxMode}:Array.Empty<int>());
 public required int SfxMode{get;init;}
 public required bool SfxIdentityShuffle{get;init;}
 public required bool SfxPitchVariation{get;init;}
 public required bool SelectSpecificM64{get;init;}
 /// <summary>
 /// Paths under the project root. Preparation rewrites them into staging, and empties the list
 /// unless TargetMusic and SelectSpecificM64 are both set.
 /// </summary>
 public required List<string> SelectedM64Files{get;init;}
 public required bool RandomizeSelectedOnly{get;init;}
 public required List<int> ActiveGameLogicModes{get;init;}
 public required bool GameLogicSimultaneous{get;init;}
 public required List<string> SelectedTextures{get;init;}
 public required List<ChaosReplacement> SfxReplacementRules{get;init;}
 public required List<ChaosReplacement> TextureReplacementRules{get;init;}
 /// <summary>
 /// Validation requires keys from ChaosTuning.Tools and values within 0–500.
 /// </summary>
 public Dictionary<string,double> IntensityOverrides{get;init;}=new();
 public M64MutationSettings MusicSettings{get;init;}=new();
 /// <summary>
 /// Game-logic cycle length in frames; validation requires 1–3600.
 /// </summary>
 public int GameLogicCycleFrames{get;init;}=300;
 /// <summary>
 /// An exact-name lookup with the global value as fallback. With Intensity 120 and an "M64"
 /// override of 40, IntensityFor("M64") is 40 and IntensityFor("textures") is 120.
 /// </summary>
 public double IntensityFor(string tool)=>IntensityOverrides.TryGetValue(tool,out var value)?value:Intensity;
}}
