using System.IO;
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class ActorModelLoader
{
    /// <summary>
    /// Assembles an actor's geometry: runs its geo.inc.c node graph into a joint-
    /// tagged skeleton, then bakes each piece's model.inc.c graph under that
    /// joint's transform. Gfx that the actor's own model file lacks are looked
    /// up in other actors' model files and generated sources.
    /// </summary>
    public static VisualMesh Load(string projectRoot, string actor, string geoLayout = null,
        IReadOnlyDictionary<string, int> switchSelections = null)
    {
        var dir = Path.Combine(projectRoot, "actors", actor);
        var modelPath = Path.Combine(dir, "model.inc.c");
        var parser = new GeoLayoutParser();
        var transforms = parser.ParseActorGeoLayout(Path.Combine(dir, "geo.inc.c"),
            layoutName: geoLayout, switchSelections: switchSelections);
        var modelSource = File.Exists(modelPath)
            ? ActorSourceReader.Read(modelPath)
            : "";
        var actorFiles = new List<string>();
        // Some actor Gfx live under other actors' model.inc.c files. Keep this
        // cross-file recovery scoped to Gfx missing from the layout's own
        // model/generated files.
        if (parser.DisplayListInstances.Count == 0 && parser.SelectedRootLayout == null)
        {
            // With no layout-placed Gfx and no root layout, every Gfx defined in the model file
            // that no other Gfx calls or branches to is treated as a top-level piece, so nested
            // lists are not drawn twice.
            var instantiated = Regex.Matches(modelSource, @"gsSP(?:DisplayList|BranchList)\(\s*(\w+)\s*\)")
                .Select(match => match.Groups[1].Value)
                .ToHashSet();
            foreach (Match definition in Regex.Matches(
                modelSource, @"const\s+Gfx\s+(\w+)\s*\[\s*\]\s*="))
                if (!instantiated.Contains(definition.Groups[1].Value))
                    parser.DisplayListInstances.Add(new GeoDisplayListInstance
                    {
                        DisplayListName = definition.Groups[1].Value,
                    });
        }
        // A Gfx counts as resolved when its array definition appears in the combined source, so
        // each name is looked up at most once across files.
        var unresolvedGfx = parser.DisplayListInstances
            .Select(i => i.DisplayListName).Distinct()
            .Where(name => !Regex.IsMatch(modelSource,
                @"\bGfx\s+" + Regex.Escape(name) + @"\s*\["))
            .ToHashSet();
        // Candidate files are appended only when they define at least one still-missing Gfx, and
        // the scan stops as soon as none remain, so unrelated actors are never read into the
        // source.
        if (unresolvedGfx.Count > 0)
            foreach (var candidatePath in Directory.GetFiles(
                         Path.Combine(projectRoot, "actors"), "model.inc.c",
                         SearchOption.AllDirectories)
                         .Concat(Directory.GetFiles(
                             Path.Combine(projectRoot, "bin"), "*.c")))
            {
                var candidateSource = File.ReadAllText(candidatePath);
                var resolvedHere = unresolvedGfx.Where(name =>
                        Regex.IsMatch(candidateSource,
                            @"\bGfx\s+" + Regex.Escape(name) + @"\s*\["))
                    .ToList();
                if (resolvedHere.Count == 0)
                    continue;
                // The whole candidate file is appended so its vertices, textures and nested lists
                // come along with the Gfx it defines.
                modelSource += "\n" + ActorSourceReader.Read(candidatePath);
                actorFiles.Add(candidatePath);
                foreach (var name in resolvedHere)
                    unresolvedGfx.Remove(name);
                if (unresolvedGfx.Count == 0)
                    break;
            }
        var pieceParser = new ModelParser();
        var mesh = pieceParser.ParseModelFile(modelPath,
            texturesDir: "", actor: actor, transforms: transforms,
            dlToJointIndex: parser.DlToJointIndex,
            displayListInstances: parser.DisplayListInstances,
            rootScale: parser.RootScale,
            sourceText: modelSource)
            ?? throw new InvalidDataException($"Unable to load actor: {actor}");
        mesh.Joints = parser.ParsedJoints;
        // Texture symbols for Gfx borrowed from other files are mapped relative to those files'
        // directories.
        foreach (var actorFile in actorFiles)
            pieceParser.ParseActorTextureMapping(Path.GetDirectoryName(actorFile),
                actorFile, mesh, projectRoot);
        ResolveMaterials(projectRoot, dir, modelPath, mesh);
        // A layout that selects only empty branches still fails here rather than returning an
        // invisible mesh.
        if (mesh.Triangles.Count == 0)
            throw new InvalidDataException($"No renderable geometry in actor: {actor}");
        return mesh;
    }

    public static VisualMesh LoadDisplayList(string projectRoot, string actor, string displayList)
    {
        var dir = Path.Combine(projectRoot, "actors", actor);
        var modelPath = Path.Combine(dir, "model.inc.c");
        var mesh = new ModelParser().ParseModelFile(modelPath, texturesDir: "", actor: actor,
            displayListInstances: new List<GeoDisplayListInstance>
            {
                new() { DisplayListName = displayList },
            })
            ?? throw new InvalidDataException($"Unable to load display list: {displayList}");
        ResolveMaterials(projectRoot, dir, modelPath, mesh);
        if (mesh.Triangles.Count == 0)
            throw new InvalidDataException($"Empty display list: {displayList}");
        return mesh;
    }

    private static void ResolveMaterials(string projectRoot, string directory,
        string modelPath, VisualMesh mesh)
    {
        var parser = new ModelParser();
        parser.ParseActorTextureMapping(directory, modelPath, mesh, projectRoot);

        // Symbols mapped as light groups carry colors instead of textures and are not searched
        // for.
        var unmapped = mesh.Triangles.Select(triangle => triangle.TextureName)
            .Where(symbol => symbol is not null
                && !mesh.TexturePaths.ContainsKey(symbol)
                && !mesh.LightGroupColors.ContainsKey(symbol))
            .Distinct()
            .ToList();
        if (unmapped.Count == 0)
            return;

        // Shared textures live beside the actor that owns them. Actor
        // directories whose name starts with an unresolved symbol's prefix are
        // tried first, and only model files containing an unresolved symbol
        // are consulted.
        var prefixes = unmapped.Select(symbol => symbol.Split("_seg")[0]).ToList();
        var candidateDirectories = Directory.GetDirectories(Path.Combine(projectRoot, "actors"))
            .OrderByDescending(path => prefixes.Any(prefix =>
                Path.GetFileName(path).StartsWith(prefix)));
        foreach (var sharedDirectory in candidateDirectories)
        {
            var sharedModel = Path.Combine(sharedDirectory, "model.inc.c");
            if (!File.Exists(sharedModel))
                continue;
            var sharedSource = File.ReadAllText(sharedModel);
            // A plain substring test is only a cheap filter; the full mapping pass decides what
            // actually resolves.
            if (!unmapped.Any(symbol => sharedSource.Contains(symbol)))
                continue;
            parser.ParseActorTextureMapping(sharedDirectory, sharedModel, mesh, projectRoot);
            unmapped.RemoveAll(symbol => mesh.TexturePaths.ContainsKey(symbol));
            if (unmapped.Count == 0)
                return;
        }
    }

    /// <summary>
    /// Reports the spatial bounds of the mesh over a small set of animation
    /// samples: the start, middle and end of each distinct timeline segment,
    /// or nine evenly spaced frames when the animation has no segments.
    /// </summary>
    public static (Vector3 Min, Vector3 Max) GetPreviewBounds(
        VisualMesh mesh, MarioAnimation animation, Vector3 facing)
    {
        var parser = new AnimationParser();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        // With no animation, FrameCount falls back to 1, so last is 0 and all nine samples land on
        // frame 0.
        var last = Math.Max(0, (animation?.FrameCount ?? 1) - 1);
        // Segments that replay the same clip span in the same direction give the same poses, so
        // they are sampled once.
        var sampledFrames = animation?.Segments.Count > 0
            ? animation.Segments.DistinctBy(s =>
                    (s.Clip, s.FirstFrame, s.FrameCount, s.Direction))
                .SelectMany(s => new[]
                {
                    s.TimelineStart,
                    s.TimelineStart + s.FrameCount / 2,
                    s.TimelineStart + s.FrameCount - 1,
                })
            : Enumerable.Range(0, 9).Select(sample => sample * last / 8);
        foreach (var sampleFrame in sampledFrames.Distinct())
        {
            // Each sample overwrites the vertex positions, so the mesh is left posed at the last
            // sampled frame.
            parser.ApplyFrame(mesh, animation, sampleFrame, facing);
            foreach (var vertex in mesh.Vertices)
            {
                var position = new Vector3((float)vertex.X, (float)vertex.Y, (float)vertex.Z);
                min = Vector3.ComponentMin(min, position);
                max = Vector3.ComponentMax(max, position);
            }
        }
        return (min, max);
    }
}
