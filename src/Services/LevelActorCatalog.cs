/*
 * Maps model names from level scripts to previewable meshes and joint counts. The constructor
 * builds every lookup up front: model-to-data names from the global and level scripts, which
 * entries are bare display lists, which geo layouts live in the level or in actor folders, and
 * aliases for ids sharing a numeric value. Resolve and GetJointCount only read those tables and
 * memoise each answer per model. The level's model source and materials are read lazily on first
 * need.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public sealed class LevelActorCatalog
{
    /// <summary>
    /// Model name to data name, which is a geo layout or display list; level script entries replace
    /// global ones.
    /// </summary>
    private readonly Dictionary<string, string> _models = [];

    public IEnumerable<string> RegisteredModels => _models.Keys;
    private readonly Dictionary<string, string> _actors = [];
    /// <summary>
    /// Models loaded with LOAD_MODEL_FROM_DL, whose data name is a display list rather than a geo
    /// layout; they report zero joints.
    /// </summary>
    private readonly HashSet<string> _directModels = [];
    /// <summary>
    /// Geo layout name to the level file declaring it; a name declared in several files keeps the
    /// last file scanned.
    /// </summary>
    private readonly Dictionary<string, string> _levelGeos = [];
    /// <summary>
    /// Per-model memo; null is stored for misses and failures so they are not retried.
    /// </summary>
    private readonly Dictionary<string, (VisualMesh Mesh, MarioAnimation Animation)?> _cache = [];
    private readonly string _projectRoot;
    private readonly string _levelDirectory;
    private readonly Lazy<string> _levelSource;
    private readonly Lazy<VisualMesh> _levelMaterials;
    private readonly Dictionary<string, int?> _jointCounts = [];

    public LevelActorCatalog(string root, string levelDirectory, LevelActorCatalog? sharedCatalog = null)
    {
        _projectRoot = root;
        _levelDirectory = levelDirectory;
        // All level model sources joined with newlines so one regex can search them together;
        // empty when there is no level directory.
        _levelSource = new(() => levelDirectory == null ? "" : string.Join("\n", LevelSceneLoader.GetModelSourceFiles(levelDirectory).Select(path => ActorSourceReader.Read(path))));
        _levelMaterials = new(() =>
        {
            VisualMesh mesh = new();
            if (levelDirectory != null) LevelSceneLoader.ResolveLevelMaterials(root, levelDirectory, mesh);
            return mesh;
        });
        var parser = new ObjectParser();
        foreach (var (modelId, dataName) in parser.ParseLoadModels(Path.Combine(root, "levels", "scripts.c"))) _models[modelId] = dataName;
        LoadDirectModels(Path.Combine(root, "levels", "scripts.c"));
        if (levelDirectory != null)
        {
            foreach (var item in parser.ParseLoadModels(Path.Combine(levelDirectory, "script.c")))
            {
                _models[item.Key] = item.Value;
                // A level LOAD_MODEL replaces the global entry, so a direct flag from scripts.c is
                // dropped and only comes back if the level script uses LOAD_MODEL_FROM_DL, scanned
                // next.
                _directModels.Remove(item.Key);
            }
            LoadDirectModels(Path.Combine(levelDirectory, "script.c"));
            foreach (string path in Directory.GetFiles(levelDirectory, "geo.inc.c", SearchOption.AllDirectories).Concat(File.Exists(Path.Combine(levelDirectory, "geo.c")) ? new[]{Path.Combine(levelDirectory, "geo.c")} : []))
                foreach (Match match in Regex.Matches(File.ReadAllText(path), @"GeoLayout\s+(\w+)\s*\[")) _levelGeos[match.Groups[1].Value] = path;
        }
        var ids = parser.ParseModelIds(Path.Combine(root, "include", "model_ids.h"));
        var owners = new Dictionary<int, (string Data, bool Direct)>();
        // Aliasing: an unloaded model name inherits data from a loaded one with the same numeric
        // id, e.g. if MODEL_X and MODEL_Y both equal 5 and only MODEL_X is loaded, MODEL_Y gets
        // MODEL_X's data and direct flag. When loaded models share an id, the last one enumerated
        // wins.
        foreach (var item in _models) if (ids.TryGetValue(item.Key, out int id)) owners[id] = (item.Value, _directModels.Contains(item.Key));
        foreach (var item in ids) if (!_models.ContainsKey(item.Key) && owners.TryGetValue(item.Value, out var owner))
            { _models[item.Key] = owner.Data; if (owner.Direct) _directModels.Add(item.Key); }

        // A catalog on the same root, compared ignoring case, has already scanned the actors, so
        // its map is copied instead of rereading every actor folder.
        if (sharedCatalog != null && string.Equals(sharedCatalog._projectRoot, root, StringComparison.OrdinalIgnoreCase))
            foreach (var item in sharedCatalog._actors) _actors[item.Key] = item.Value;
        else foreach (var dir in Directory.Exists(Path.Combine(root, "actors")) ? Directory.GetDirectories(Path.Combine(root, "actors")) : [])
        {
            var path = Path.Combine(dir, "geo.inc.c");
            if (File.Exists(path)) foreach (Match match in Regex.Matches(File.ReadAllText(path), @"GeoLayout\s+(\w+)\s*\[")) _actors[match.Groups[1].Value] = Path.GetFileName(dir);
        }
    }

    public string? GetActorName(string model)
        => _models.TryGetValue(model, out string? dataName) ? _actors.GetValueOrDefault(dataName) : null;

    public int? GetJointCount(string model)
    {
        if (model == "MODEL_NONE") return 0;
        if (_jointCounts.TryGetValue(model, out int? cached)) return cached;
        // Every outcome, null included, is memoised.
        if (!_models.TryGetValue(model, out string? data)) return _jointCounts[model] = null;
        if (_directModels.Contains(model)) return _jointCounts[model] = 0;
        string? path = _actors.TryGetValue(data, out string? actor) ? Path.Combine(_projectRoot, "actors", actor, "geo.inc.c")
            : _levelGeos.GetValueOrDefault(data);
        if (path == null) return _jointCounts[model] = null;
        GeoLayoutParser parser = new();
        // Only level layouts also get the distinct set of level geo files; actor layouts pass
        // null.
        parser.ParseActorGeoLayout(path, data, actor == null ? _levelGeos.Values.Distinct() : null);
        return _jointCounts[model] = parser.ParsedJoints.Count;
    }

    /// <summary>
    /// Copies the level's shared texture paths, then runs a full per-mesh resolution only if some
    /// textured triangle still names neither a known texture nor a light group colour.
    /// </summary>
    private void ResolveLevelMaterials(VisualMesh mesh)
    {
        foreach (var item in _levelMaterials.Value.TexturePaths) mesh.TexturePaths[item.Key] = item.Value;
        if (mesh.Triangles.Any(t => t.TextureName != null && !mesh.TexturePaths.ContainsKey(t.TextureName) && !mesh.LightGroupColors.ContainsKey(t.TextureName)))
            LevelSceneLoader.ResolveLevelMaterials(_projectRoot, _levelDirectory, mesh);
    }

    private void LoadDirectModels(string path)
    {
        if (!File.Exists(path)) return;
        foreach (Match match in Regex.Matches(ActorSourceReader.Read(path), @"LOAD_MODEL_FROM_DL\s*\(\s*(\w+)\s*,\s*(\w+)\s*,"))
        {
            _models[match.Groups[1].Value] = match.Groups[2].Value;
            _directModels.Add(match.Groups[1].Value);
        }
    }

    public (VisualMesh Mesh, MarioAnimation? Animation)? Resolve(string model)
    {
        if (_cache.TryGetValue(model, out var cached)) return cached;
        // Marking the model first means a repeated request after a failure gets null instead of
        // parsing again; every early return below leaves this null in place.
        _cache[model] = null;
        if (model == "MODEL_NONE" || !_models.TryGetValue(model, out string? dataName)) return null;
        // A script may install level or actor geometry as a custom drawing layer.
        // Preview the drawing list explicitly instead of treating it as resident level geometry.
        try
        {
            if (_directModels.Contains(model))
            {
                // A display list defined in the level's own source is parsed alone, at scale 1 and
                // with no joint transforms.
                if (_levelDirectory != null && Regex.IsMatch(_levelSource.Value, @"\bGfx\s+" + Regex.Escape(dataName) + @"\s*\["))
                {
                    var level = new ModelParser().ParseModelFile(Path.Combine(_levelDirectory, "script.c"), "", model, null, null,
                        [new GeoDisplayListInstance { DisplayListName = dataName }], 1, _levelSource.Value);
                    if (level == null || level.Triangles.Count == 0) return null;
                    ResolveLevelMaterials(level);
                    return _cache[model] = (level, null);
                }
                // Otherwise the first actor folder whose model.inc.c defines the Gfx array
                // supplies it; a missing actors folder throws and is handled by the catch.
                foreach (string actor in Directory.GetDirectories(Path.Combine(_projectRoot, "actors")))
                {
                    string path = Path.Combine(actor, "model.inc.c");
                    if (!File.Exists(path) || !Regex.IsMatch(File.ReadAllText(path), @"\bGfx\s+" + Regex.Escape(dataName) + @"\s*\[")) continue;
                    return _cache[model] = (ActorModelLoader.LoadDisplayList(_projectRoot, Path.GetFileName(actor), dataName), null);
                }
                return null;
            }
            if (!_actors.TryGetValue(dataName, out string? actorName))
            {
                if (_levelDirectory == null || !_levelGeos.TryGetValue(dataName, out string? levelPath)) return null;
                GeoLayoutParser levelParser = new();
                var levelTransforms = levelParser.ParseActorGeoLayout(levelPath, dataName, _levelGeos.Values.Distinct());
                string levelSource = _levelSource.Value;
                // A level layout with no display lists may still draw generated geometry, either a
                // movtex quicksand call or a flying carpet.
                if (levelParser.DisplayListInstances.Count == 0)
                {
                    var water = Regex.Match(File.ReadAllText(levelPath), @"GEO_ASM\(\s*(0x80[12])\s*,\s*geo_movtex_draw_colored_2_no_update\)");
                    if (water.Success)
                    {
                        // The area number comes from an "areas/N" segment of the path relative to
                        // the level; without one, int.Parse throws into the catch.
                        int areaIndex = int.Parse(Regex.Match(Path.GetRelativePath(_levelDirectory, levelPath), @"areas[/\\](\d+)").Groups[1].Value);
                        VisualMesh level = new() { LevelDirectory = _levelDirectory, AreaIndex = areaIndex };
                        foreach (var material in _levelMaterials.Value.TexturePaths) level.TexturePaths[material.Key] = material.Value;
                        // 0x801 picks the first triangle set, and the other matched value picks
                        // the second.
                        string waterName = water.Groups[1].Value == "0x801" ? "ssl_movtex_tris_quicksand_pit" : "ssl_movtex_tris_pyramid_quicksand_pit";
                        var waterMesh = LevelWaterBuilder.Build(_projectRoot, level, new CollisionMesh(), waterName, _levelSource.Value);
                        if (waterMesh.Triangles.Count == 0) return null;
                        waterMesh.LevelName = model;
                        return _cache[model] = (waterMesh, null);
                    }
                    if (!File.ReadAllText(levelPath).Contains("geo_exec_flying_carpet_create")) return null;
                    // Generated carpet source is appended to the level source, and its display
                    // list becomes the only instance parsed.
                    levelSource = LevelGeneratedGeometry.FlyingCarpet(levelSource) ?? ""; if (levelSource.Length == 0) return null;
                    levelParser.DisplayListInstances.Add(new GeoDisplayListInstance { DisplayListName = "preview_flying_carpet" });
                }
                var levelModel = new ModelParser().ParseModelFile(levelPath, "", model, levelTransforms, levelParser.DlToJointIndex, levelParser.DisplayListInstances, levelParser.RootScale, levelSource);
                if (levelModel == null || levelModel.Triangles.Count == 0) return null;
                ResolveLevelMaterials(levelModel);
                levelModel.Joints = levelParser.ParsedJoints;
                return _cache[model] = (levelModel, null);
            }
            // Actor path: load the layout's mesh, load the default animation sized to its joint
            // count, and pose the mesh at frame 0.
            var mesh = ActorModelLoader.Load(_projectRoot, actorName, dataName);
            AnimationParser animations = new();
            var animation = animations.LoadDefaultActorAnimation(_projectRoot, actorName, mesh.Joints.Count);
            animations.ApplyFrame(mesh, animation, 0);
            return _cache[model] = (mesh, animation);
        }
        catch (Exception ex)
        {
            // Any exception is logged and yields null, leaving the memo entry null.
            Console.WriteLine($"Actor preview unavailable for {model}: {ex.Message}");
            return null;
        }
    }
}
