using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Reads Vtx arrays, Gfx display lists, Lights and texture includes of a model source.
/// </summary>
public class ModelParser
{
    private static readonly Regex VertexArrayPattern = new(@"\bVtx\s+(\w+)\s*\[[^\]]*\]\s*=\s*\{", RegexOptions.Compiled);
    private static readonly Regex VertexPattern = new(@"\{\s*\{\s*\{\s*([^,}]+),\s*([^,}]+),\s*([^,}]+)\}\s*,\s*[^,]+,\s*\{\s*([^,}]+),\s*([^,}]+)\}\s*,\s*\{\s*([^,}]+),\s*([^,}]+),\s*([^,}]+),\s*([^,}]+)\}\s*\}\s*\}", RegexOptions.Compiled);
    private static readonly Regex TexturePattern = new(@"\b(?:Texture|u8|u16|u32|u64)\s+(\w+)\s*\[[^\]]*\]\s*=\s*\{\s*#\s*include\s*""([^""]+)\.inc\.c""", RegexOptions.Compiled);
    private static readonly Regex LightsPattern = new(@"\bLights1\s+(\w+)\s*=\s*gdSPDefLights1\(([^)]*)\)", RegexOptions.Compiled);

    /// <summary>
    /// Builds the mesh of a model source. With geo display-list instances only those lists are
    /// drawn; otherwise every list is, under the given per-list transforms. sourceText replaces the
    /// file's own text; rootScale scales a model drawn without instances. Null when there is no
    /// source.
    /// </summary>
    public VisualMesh? ParseModelFile(string modelPath, string texturesDir, string actor,
        Dictionary<string, Matrix4>? transforms = null, Dictionary<string, int>? dlToJointIndex = null,
        List<GeoDisplayListInstance>? displayListInstances = null, float rootScale = 1, string? sourceText = null)
    {
        if (sourceText == null && !File.Exists(modelPath)) return null;
        string content = CSourceCalls.MaskComments(sourceText ?? ActorSourceReader.Read(modelPath));
        var mesh = new VisualMesh { DlToJointIndex = dlToJointIndex != null ? new Dictionary<string, int>(dlToJointIndex) : null };
        foreach (var instance in displayListInstances ?? []) mesh.DisplayListInstances.Add(instance);
        new DisplayListInterpreter().ParseDisplayLists(content, ParseVertexArrays(content), mesh, transforms, displayListInstances);
        if ((displayListInstances == null || displayListInstances.Count == 0) && rootScale != 1)
            foreach (var vertex in mesh.Vertices)
            {
                vertex.X = (int)Math.Round(vertex.X * rootScale); vertex.Y = (int)Math.Round(vertex.Y * rootScale); vertex.Z = (int)Math.Round(vertex.Z * rootScale);
                vertex.RestX = vertex.X; vertex.RestY = vertex.Y; vertex.RestZ = vertex.Z;
            }
        return mesh;
    }

    /// <summary>
    /// Every Vtx array of a source by name, in order: {{{x, y, z}, flag, {s, t}, {r|nx, g|ny, b|nz, a}}}.
    /// </summary>
    public Dictionary<string, List<ModelVertex>> ParseVertexArrays(string content)
    {
        var arrays = new Dictionary<string, List<ModelVertex>>();
        content = CSourceCalls.MaskComments(content);
        foreach (Match array in VertexArrayPattern.Matches(content))
        {
            int start = array.Index + array.Length, end = content.IndexOf("};", start, StringComparison.Ordinal);
            if (end < 0) end = content.Length;
            var vertices = new List<ModelVertex>();
            foreach (Match v in VertexPattern.Matches(content[start..end]))
            {
                int N(int group) => ObjectParser.Number(v.Groups[group].Value);
                vertices.Add(new ModelVertex(N(1), N(2), N(3), N(4), N(5), unchecked((byte)N(6)), unchecked((byte)N(7)), unchecked((byte)N(8)), unchecked((byte)N(9))) { SourceArrayName = array.Groups[1].Value, SourceArrayIndex = vertices.Count });
            }
            arrays[array.Groups[1].Value] = vertices;
        }
        return arrays;
    }

    /// <summary>
    /// Maps texture symbols of a model file to absolute PNG paths (a "x.rgba16.inc.c" include
    /// becomes "x.rgba16.png", taken root-relative, else beside the file) and Lights1 symbols to
    /// their diffuse colour. Symbols already mapped are kept.
    /// </summary>
    public void ParseActorTextureMapping(string? directory, string modelPath, VisualMesh mesh, string root)
    {
        if (!File.Exists(modelPath)) return;
        string text = File.ReadAllText(modelPath);
        foreach (Match m in TexturePattern.Matches(text))
        {
            string include = m.Groups[2].Value.Replace('/', Path.DirectorySeparatorChar) + ".png";
            string[] candidates = [Path.Combine(root, include), Path.Combine(directory ?? Path.GetDirectoryName(modelPath)!, include), Path.Combine(directory ?? Path.GetDirectoryName(modelPath)!, Path.GetFileName(include))];
            string? found = candidates.FirstOrDefault(File.Exists);
            if (found != null) mesh.TexturePaths.TryAdd(m.Groups[1].Value, Path.GetFullPath(found));
        }
        foreach (Match m in LightsPattern.Matches(CSourceCalls.MaskComments(text)))
        {
            var values = m.Groups[2].Value.Split(',').Select(ObjectParser.Number).ToArray();
            // gdSPDefLights1(ambient r, g, b, diffuse r, g, b, direction x, y, z): the diffuse colour is the face colour.
            if (values.Length >= 6) mesh.LightGroupColors.TryAdd(m.Groups[1].Value, new Vector3(values[3], values[4], values[5]) / 255f);
        }
    }
}
