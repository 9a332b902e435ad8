/*
 * Decides which collision surface types may be used in one level area and checks a chosen surface
 * and force. The constructor reads surface defines from the project header, the area's warp setup
 * from the level script and speed table sizes from game sources, then builds Choices with each
 * name's enabled flag and reason. Reason is the shared rule behind both Choices and Validate;
 * ForPath derives the project, level and area from a collision file path, and ValidateChanges
 * applies Validate only to triangles that differ from the file on disk.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

public sealed class CollisionSurfacePolicy {
    public IReadOnlyList<CollisionSurfaceChoice> Choices { get; }
    readonly string level;
    /// <summary>
    /// Surfaces accepted in any area; also the base of the fallback definitions when the header is
    /// missing.
    /// </summary>
    static readonly HashSet<string> General = new(
        "SURFACE_DEFAULT SURFACE_BURNING SURFACE_0004 SURFACE_HANGABLE SURFACE_SLOW SURFACE_CLOSE_CAMERA SURFACE_WATER SURFACE_INTANGIBLE SURFACE_VERY_SLIPPERY SURFACE_SLIPPERY SURFACE_NOT_SLIPPERY SURFACE_TTM_VINES SURFACE_SHALLOW_QUICKSAND SURFACE_DEEP_QUICKSAND SURFACE_INSTANT_QUICKSAND SURFACE_DEEP_MOVING_QUICKSAND SURFACE_SHALLOW_MOVING_QUICKSAND SURFACE_QUICKSAND SURFACE_MOVING_QUICKSAND SURFACE_FLOWING_WATER SURFACE_WALL_MISC SURFACE_NOISE_DEFAULT SURFACE_NOISE_SLIPPERY SURFACE_HORIZONTAL_WIND SURFACE_INSTANT_MOVING_QUICKSAND SURFACE_ICE SURFACE_HARD SURFACE_HARD_SLIPPERY SURFACE_HARD_VERY_SLIPPERY SURFACE_HARD_NOT_SLIPPERY SURFACE_BOSS_FIGHT_CAMERA SURFACE_CAMERA_FREE_ROAM SURFACE_THI3_WALLKICK SURFACE_CAMERA_8_DIR SURFACE_CAMERA_MIDDLE SURFACE_CAMERA_ROTATE_RIGHT SURFACE_CAMERA_ROTATE_LEFT SURFACE_CAMERA_BOUNDARY SURFACE_NOISE_VERY_SLIPPERY_73 SURFACE_NOISE_VERY_SLIPPERY_74 SURFACE_NOISE_VERY_SLIPPERY SURFACE_NO_CAM_COLLISION SURFACE_NO_CAM_COLLISION_77 SURFACE_NO_CAM_COL_VERY_SLIPPERY SURFACE_NO_CAM_COL_SLIPPERY SURFACE_SWITCH SURFACE_VANISH_CAP_WALLS".Split(' '));
    readonly Dictionary<string, int> definitions = new();
    readonly HashSet<int> instantWarps = new();
    readonly HashSet<string> warpNodes = new();
    readonly int sandSpeedCount = 4, waterSpeedCount = 4;
    public CollisionSurfacePolicy(string projectRoot, string levelDirectory, int area) {
        level = Path.GetFileName(levelDirectory);
        var headerPath = Path.Combine(projectRoot, "include", "surface_terrains.h");
        if (File.Exists(headerPath)) {
            // Only hexadecimal defines are read, and SURFACE_CLASS_ and SURFACE_FLAG_ names are
            // dropped, so only surface type values become choices.
            foreach (Match match in Regex.Matches(CSourceCalls.MaskComments(File.ReadAllText(headerPath)), @"#define\s+(SURFACE_\w+)\s+(0x[\da-fA-F]+)"))
                if (!match.Groups[1].Value.StartsWith("SURFACE_CLASS_") && !match.Groups[1].Value.StartsWith("SURFACE_FLAG_"))
                    definitions[match.Groups[1].Value] = Convert.ToInt32(match.Groups[2].Value, 16);
        }
        else foreach (var name in General.Concat(new[] { "SURFACE_DEATH_PLANE", "SURFACE_VERTICAL_WIND", "SURFACE_WARP", "SURFACE_LOOK_UP_WARP", "SURFACE_PAINTING_WARP_D3", "SURFACE_MGR_MUSIC" })) definitions[name] = 0;
        var scriptPath = Path.Combine(levelDirectory, "script.c");
        if (File.Exists(scriptPath)) {
            var script = ActorSourceReader.Read(scriptPath);
            var calls = CSourceCalls.Read(script, n => n is "AREA" or "END_AREA" or "WARP_NODE" or "INSTANT_WARP");
            // Every area number declared anywhere in the script, so an instant warp is accepted
            // only when its destination area exists.
            var destinationAreas = calls.Where(c => c.Name == "AREA").Select(c => Number(c.Argument(script, 0))).Where(i => i.HasValue).Select(i => i!.Value).ToHashSet();
            int currentArea = -1;
            foreach (var call in calls) {
                // Calls are walked in source order; a non-numeric AREA argument or END_AREA resets
                // to -1, so later calls are not credited to any area.
                if (call.Name == "AREA") currentArea = Number(call.Argument(script, 0)) ?? -1;
                if (call.Name == "END_AREA") currentArea = -1;
                if (currentArea != area) continue;
                // Warp node identifiers are kept as written text, name or literal, and Warp
                // matches both forms.
                if (call.Name == "WARP_NODE") warpNodes.Add(call.Argument(script, 0));
                if (call.Name == "INSTANT_WARP" && call.Arguments.Count == 5) {
                    var id = Number(call.Argument(script, 0)); var destination = Number(call.Argument(script, 1));
                    if (id.HasValue && destination.HasValue && destinationAreas.Contains(destination.Value)) instantWarps.Add(id.Value);
                }
            }
        }
        sandSpeedCount = Speeds(Path.Combine(projectRoot, "src", "game", "mario_step.c"), "sMovingSandSpeeds");
        waterSpeedCount = Speeds(Path.Combine(projectRoot, "src", "game", "mario_actions_submerged.c"), "sWaterCurrentSpeeds");
        Choices = definitions.Keys.OrderBy(n=>n).Select(n=>new CollisionSurfaceChoice(n,Reason(n)==null,Reason(n)??"Supported in this area")).ToArray();
    }
    /// <summary>
    /// Counts the non-empty comma-separated entries of a name[] = { ... } initializer, so three
    /// values give 3; a missing file or array falls back to 4.
    /// </summary>
    internal static int Speeds(string path, string name) {
        if (!File.Exists(path)) return 4;
        var match = Regex.Match(CSourceCalls.MaskComments(File.ReadAllText(path)), "\\b"+name+@"\s*\[\]\s*=\s*\{([^}]+)\}");
        return match.Success ? match.Groups[1].Value.Split(',').Count(s=>s.Trim().Length>0) : 4;
    }
    /// <summary>Reads a decimal or 0x-prefixed hexadecimal C integer literal.</summary>
    static int? Number(string value) {
        if (int.TryParse(value, out var result)) return result;
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(value[2..], NumberStyles.HexNumber, null, out result)) return result;
        return null;
    }
    /// <summary>
    /// A node written as the literal 0xF1 matches id 241 the same as one written by name.
    /// </summary>
    bool Warp(string name, int id) => warpNodes.Contains(name) || warpNodes.Any(n=>Number(n)==id);
    string? Reason(string name) {
        if (!definitions.ContainsKey(name)) return "Surface is not defined by this game build";
        // Order matters: an undefined name or a value from 0x40 through 0x64 is rejected before
        // any general or warp check.
        if (definitions[name] >= 0x40 && definitions[name] < 0x65) return "This value is a terrain command rather than a collision surface";
        if (General.Contains(name)) return null;
        if (name=="SURFACE_DEATH_PLANE"||name=="SURFACE_VERTICAL_WIND") return Warp("WARP_NODE_DEATH",241)?null:"This area has no death warp node";
        if (name=="SURFACE_WARP") return Warp("WARP_NODE_WARP_FLOOR",243)?null:"This area has no floor warp node";
        if (name=="SURFACE_LOOK_UP_WARP") return Warp("WARP_NODE_TOTWC",242)?null:"This area has no look-up warp node";
        // The instant warp index is the define value minus 27, so a value of 27 needs an
        // INSTANT_WARP with id 0 in this area.
        if(name.StartsWith("SURFACE_INSTANT_WARP_")&&definitions.TryGetValue(name,out var id))return instantWarps.Contains(id-27)?null:"This instant warp index or destination area is not configured";
        // Timer surfaces are allowed only when the level directory is named pss.
        if(name=="SURFACE_TIMER_START"||name=="SURFACE_TIMER_END")return level=="pss"?null:"Slide timer surfaces require the secret slide setup";
        if(name=="SURFACE_MGR_MUSIC") return "Merry-go-round music requires its level behavior setup; keep existing configured surfaces";
        return "Requires level-specific painting or behavior data; keep existing configured surfaces";
    }
    public void Validate(string name, int? force) {
        var reason=Reason(name); if(reason!=null) throw new InvalidDataException(name+": "+reason);
        if(!CollisionSourceValidation.HasForce(name)) {
            if(force!=null)throw new InvalidDataException("This surface does not use a force parameter"); return;
        }
        // Only flowing water and moving quicksand names index a speed table; other force surfaces
        // get max 0 and need only the 16-bit range.
        int max=name=="SURFACE_FLOWING_WATER"?waterSpeedCount:name.Contains("MOVING_QUICKSAND")?sandSpeedCount:0;
        if(force is null||force<short.MinValue||force>short.MaxValue)throw new InvalidDataException("Force must fit signed 16-bit collision data");
        // The high byte selects the table entry: with 4 entries, 0x0305 passes with 3 and 0x0400
        // fails with 4; negative forces are rejected.
        if(max>0&&(force<0||(force.Value>>8)>=max))throw new InvalidDataException($"Force high byte must be 0 through {max-1}; the game indexes its speed table without a bounds check");
    }
    public static CollisionSurfacePolicy ForPath(string collisionPath) {
        var dir=new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(collisionPath))!);
        // When the file's directory sits inside a directory named areas, as in <level>/areas/1,
        // the level directory is two levels up; otherwise it is the file's own directory.
        string project=dir.Parent?.Name=="areas"?dir.Parent.Parent!.FullName:dir.FullName;
        // The project root is the nearest ancestor holding include/surface_terrains.h, or the
        // level directory when none does.
        var root=project; for(var parent=dir;parent!=null;parent=parent.Parent) if(File.Exists(Path.Combine(parent.FullName,"include","surface_terrains.h"))){root=parent.FullName;break;}
        return new(root, project, int.TryParse(dir.Name,out var area)?area:1);
    }

    /// <summary>Validates only collision records whose behavior-critical fields changed.</summary>
    public static void ValidateChanges(string path, Sm64DecompLevelViewer.Models.CollisionMesh mesh) {
        // The baseline is read from the path on disk, so this must run before the edited mesh is
        // written there.
        var original = new CollisionParser().ParseCollisionFile(path, "", "nonpersistent") ?? throw new InvalidDataException("Cannot read the collision baseline");
        var policy = ForPath(path);
        for (var i = 0; i < mesh.Triangles.Count; i++) {
            var t = mesh.Triangles[i];
            // Triangles are compared by index; any beyond the baseline count are always validated,
            // and one whose surface type and both params match is skipped.
            if (i < original.Triangles.Count && t.SurfaceType == original.Triangles[i].SurfaceType && t.SpecialParam == original.Triangles[i].SpecialParam && t.RawSpecialParam == original.Triangles[i].RawSpecialParam) continue;
            policy.Validate(t.SurfaceType, t.SpecialParam);
        }
    }
}
