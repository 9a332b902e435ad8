/*
 * Turns a GeoLayout's GEO_* macros in C source into placed display lists and a list of animation
 * joints. ReadLayouts splits a file into named layouts and their calls, and ParseActorGeoLayout
 * merges them with layouts from other files and picks a root. Walk steps through sibling commands,
 * and Node turns each command into a Frame that holds its world matrix, current joint and
 * billboard, and which of its children are drawn. GEO_OPEN_NODE recurses with the frame of the
 * command before it, and branches recurse into other layouts with the parent frame. Results build
 * up in the public lists and the transform map, and nothing clears them between calls.
 */
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Walks a GeoLayout's GEO_* node graph into placed display lists and animated joints. Matrices
/// use row vectors, so a child's world matrix is its local matrix times its parent's.
/// </summary>
public class GeoLayoutParser
{
    /// <summary>
    /// Captures the array name in each layout header, and each match marks where that layout's
    /// calls begin.
    /// </summary>
    private static readonly Regex LayoutPattern = new(@"\bGeoLayout\s+(\w+)\s*\[[^\]]*\]\s*=\s*\{", RegexOptions.Compiled);

    /// <summary>
    /// DisplayListInstances records every drawn list in walk order, while DlToJointIndex keeps the
    /// first joint seen for each list name.
    /// </summary>
    public List<GeoDisplayListInstance> DisplayListInstances { get; } = [];
    public Dictionary<string, int> DlToJointIndex { get; } = [];
    /// <summary>
    /// Joints are stored in creation order, so every ParentIndex is -1 or points to an earlier
    /// entry.
    /// </summary>
    public List<ParsedJoint> ParsedJoints { get; } = [];
    /// <summary>The scale of the first GEO_SCALE above every joint and list, 1 without one.</summary>
    public float RootScale { get; private set; } = 1;
    /// <summary>The layout that was walked, null when none was found.</summary>
    public string? SelectedRootLayout { get; private set; }

    /// <summary>
    /// Joint is -1 when no animated part is above. Selection is the one child index drawn, -1 draws
    /// none, and AllChildren overrides it.
    /// </summary>
    private sealed record Frame(Matrix4 World, int Joint, GeoBillboard? Billboard, int? Selection, bool AllChildren);
    /// <summary>
    /// Each layout keeps its whole file's masked text, because call argument offsets point into
    /// that text.
    /// </summary>
    private Dictionary<string, (string Source, List<CSourceCall> Calls)> _layouts = [];
    private IReadOnlyDictionary<string, int>? _switchSelections;
    private readonly Dictionary<string, Matrix4> _transforms = [];
    /// <summary>
    /// Branch nesting depth, capped at 16 so a layout that branches back to itself stops.
    /// </summary>
    private int _depth;

    /// <summary>
    /// Walks layoutName (or the file's last layout that no other layout branches to) and returns
    /// each display list's world matrix. otherGeoFiles supply layouts reached by GEO_BRANCH.
    /// switchSelections picks a GEO_SWITCH_CASE child by its function name; without one the first
    /// child is drawn, except area room switches (geo_switch_area), which draw every room. Of
    /// GEO_RENDER_RANGE detail levels, only the close-range one is drawn.
    /// </summary>
    public Dictionary<string, Matrix4> ParseActorGeoLayout(string path, string? layoutName = null,
        IEnumerable<string>? otherGeoFiles = null, IReadOnlyDictionary<string, int>? switchSelections = null)
    {
        _switchSelections = switchSelections;
        var own = ReadLayouts(path);
        _layouts = new(own);
        foreach (string other in otherGeoFiles ?? [])
            foreach (var layout in ReadLayouts(other)) _layouts.TryAdd(layout.Key, layout.Value);
        string? root = layoutName;
        if (root == null)
        {
            // A branch's target is its last argument.
            var branched = own.Values.SelectMany(l => l.Calls.Where(c => c.Name is "GEO_BRANCH" or "GEO_BRANCH_AND_LINK")
                .Select(c => c.Argument(l.Source, c.Arguments.Count - 1))).ToHashSet();
            root = own.Keys.LastOrDefault(name => !branched.Contains(name));
        }
        // With no root, nothing is walked and the transform map is returned as it stands.
        if (root == null || !_layouts.ContainsKey(root)) return _transforms;
        SelectedRootLayout = root;
        // The root frame is identity, with no joint and every child drawn.
        Walk(root, 0, new Frame(Matrix4.Identity, -1, null, null, true), true);
        return _transforms;
    }

    private static Dictionary<string, (string Source, List<CSourceCall> Calls)> ReadLayouts(string path)
    {
        var layouts = new Dictionary<string, (string, List<CSourceCall>)>();
        if (!File.Exists(path)) return layouts;
        string text = CSourceCalls.MaskComments(ActorSourceReader.Read(path, null, true, false, false, File.ReadAllText(path)));
        var calls = CSourceCalls.Read(text, n => n.StartsWith("GEO_", StringComparison.Ordinal));
        var starts = LayoutPattern.Matches(text).Cast<Match>().ToList();
        for (int i = 0; i < starts.Count; i++)
        {
            // A layout's calls are those after its header and before the next header, or before
            // the file's end for the last layout.
            int start = starts[i].Index, end = i + 1 < starts.Count ? starts[i + 1].Index : text.Length;
            layouts[starts[i].Groups[1].Value] = (text, calls.Where(c => c.Start > start && c.Start < end).ToList());
        }
        return layouts;
    }

    /// <summary>
    /// Walks sibling commands from index until their CLOSE_NODE (returning the index after it) or
    /// the layout's end (returning -1).
    /// </summary>
    private int Walk(string layout, int index, Frame parent, bool draw)
    {
        var (source, calls) = _layouts[layout];
        Frame last = parent;
        bool lastDrawn = draw;
        // child counts every sibling command except open, close, end and return, giving each the
        // index that the parent's Selection picks.
        int child = 0;
        while (index < calls.Count)
        {
            var call = calls[index++];
            switch (call.Name)
            {
                case "GEO_OPEN_NODE":
                    // Children use the frame and drawn flag of the command just before
                    // GEO_OPEN_NODE. A -1 from the nested walk means the layout ended, so this
                    // level ends too.
                    index = Walk(layout, index, last, lastDrawn);
                    if (index < 0) return -1;
                    continue;
                case "GEO_CLOSE_NODE": return index;
                case "GEO_END" or "GEO_RETURN": return -1;
            }
            // For example, under a switch with selection 1 only child index 1 is drawn. The other
            // children are still walked but record nothing, and under a selection of -1 no child
            // is drawn.
            bool drawn = draw && (parent.AllChildren || parent.Selection == null || parent.Selection == child);
            child++;
            if (call.Name is "GEO_BRANCH" or "GEO_BRANCH_AND_LINK")
            {
                string target = call.Argument(source, call.Arguments.Count - 1);
                // The return value of the branch walk is ignored, so an end inside the target does
                // not stop this layout.
                if (drawn && _layouts.ContainsKey(target) && _depth < 16) { _depth++; Walk(target, 0, parent, true); _depth--; }
                // A branch has no frame of its own, so a following GEO_OPEN_NODE uses the parent's
                // frame.
                last = parent; lastDrawn = drawn;
                continue;
            }
            last = Node(call, source, parent, drawn);
            lastDrawn = drawn;
        }
        return -1;
    }

    private Frame Node(CSourceCall call, string source, Frame parent, bool drawn)
    {
        string Arg(int i) => call.Argument(source, i);
        float F(int i) => ObjectParser.Number(Arg(i));
        Matrix4 local = Matrix4.Identity;
        string? displayList = null;
        // Argument 0 is read as the layer, but only commands that name a display list use it.
        int layer = call.Arguments.Count > 0 ? Layer(Arg(0)) : 1;
        int joint = parent.Joint;
        GeoBillboard? billboard = parent.Billboard;
        int? selection = null;
        bool all = false;
        switch (call.Name)
        {
            case "GEO_TRANSLATE_ROTATE" or "GEO_TRANSLATE_ROTATE_WITH_DL":
                // Rotation comes before translation with row vectors: arguments 1 to 3 translate
                // and 4 to 6 rotate.
                local = Rotation(F(4), F(5), F(6)) * Matrix4.CreateTranslation(new Vector3(F(1), F(2), F(3)));
                if (call.Arguments.Count > 7) displayList = Arg(7);
                break;
            case "GEO_TRANSLATE" or "GEO_TRANSLATE_NODE" or "GEO_TRANSLATE_WITH_DL" or "GEO_TRANSLATE_NODE_WITH_DL":
                local = Matrix4.CreateTranslation(new Vector3(F(1), F(2), F(3)));
                if (call.Arguments.Count > 4) displayList = Arg(4);
                break;
            case "GEO_ROTATE" or "GEO_ROTATION_NODE" or "GEO_ROTATE_WITH_DL" or "GEO_ROTATION_NODE_WITH_DL":
                local = Rotation(F(1), F(2), F(3));
                if (call.Arguments.Count > 4) displayList = Arg(4);
                break;
            case "GEO_SCALE" or "GEO_SCALE_WITH_DL":
                // For example, 0x4000 gives 0.25 and 65536 gives 1.
                float scale = F(1) / 65536f;
                local = Matrix4.CreateScale(new Vector3(scale));
                // RootScale is set only outside any joint and before any joint or list exists. A
                // first scale of exactly 1 leaves it at 1, so a later scale that meets these
                // conditions can still set it.
                if (parent.Joint < 0 && DisplayListInstances.Count == 0 && ParsedJoints.Count == 0 && RootScale == 1) RootScale = scale;
                if (call.Arguments.Count > 2) displayList = Arg(2);
                break;
            case "GEO_ANIMATED_PART":
                local = Matrix4.CreateTranslation(new Vector3(F(1), F(2), F(3)));
                if (call.Arguments.Count > 4 && Arg(4) is not ("NULL" or "0")) displayList = Arg(4);
                // Only a drawn part creates a joint, and an undrawn one leaves the parent's joint
                // in place for its children.
                if (!drawn) break;
                Matrix4 parentJointWorld = parent.Joint >= 0 ? ParsedJoints[parent.Joint].RestWorldMatrix : Matrix4.Identity;
                Matrix4 relative;
                // BaseTransform is the parent frame relative to the parent joint's rest matrix. If
                // that matrix cannot be inverted, the parent's world matrix is used as is.
                try { relative = parent.World * Matrix4.Invert(parentJointWorld); } catch (InvalidOperationException) { relative = parent.World; }
                ParsedJoints.Add(new ParsedJoint { ParentIndex = parent.Joint, Offset = new Vector3(F(1), F(2), F(3)), DisplayListName = displayList,
                    BaseTransform = relative, RestWorldMatrix = local * parent.World });
                // Descendants attach to this new joint.
                joint = ParsedJoints.Count - 1;
                break;
            case "GEO_BILLBOARD" or "GEO_BILLBOARD_WITH_PARAMS" or "GEO_BILLBOARD_WITH_PARAMS_AND_DL":
                if (call.Arguments.Count >= 4) local = Matrix4.CreateTranslation(new Vector3(F(1), F(2), F(3)));
                if (call.Arguments.Count > 4) displayList = Arg(4);
                // The billboard covers this node and is passed down to every frame under it.
                billboard = new GeoBillboard { ParentJointIndex = parent.Joint, RestWorldMatrix = local * parent.World };
                break;
            case "GEO_DISPLAY_LIST":
                if (call.Arguments.Count > 1) displayList = Arg(1);
                break;
            case "GEO_SWITCH_CASE":
                string function = call.Arguments.Count > 1 ? Arg(1) : "";
                // A picked index that is past the last child draws none of them.
                if (_switchSelections != null && _switchSelections.TryGetValue(function, out int chosen)) selection = chosen;
                else if (function == "geo_switch_area") all = true;
                else selection = 0;
                break;
            case "GEO_RENDER_RANGE":
                // Detail levels: only the one drawn at close range (min <= 0 < max) is walked.
                if (F(0) > 0 || F(1) <= 0) selection = -1;
                break;
        }
        Matrix4 world = local * parent.World;
        if (drawn && displayList != null)
        {
            DisplayListInstances.Add(new GeoDisplayListInstance { RenderLayer = layer, DisplayListName = displayList, Transform = world, JointIndex = joint,
                JointWorldMatrix = joint >= 0 ? ParsedJoints[joint].RestWorldMatrix : Matrix4.Identity, Billboard = billboard });
            // When a list is placed more than once, the first world matrix per name is kept.
            _transforms.TryAdd(displayList, world);
            if (joint >= 0) DlToJointIndex.TryAdd(displayList, joint);
        }
        // AllChildren is false only for a switch that picked an index or a render range that was
        // skipped.
        return new Frame(world, joint, billboard, selection, all || selection == null);
    }

    /// <summary>Geo rotations are in degrees and turn about Z, then X, then Y.</summary>
    internal static Matrix4 Rotation(float x, float y, float z) =>
        Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(z)) * Matrix4.CreateRotationX(MathHelper.DegreesToRadians(x)) * Matrix4.CreateRotationY(MathHelper.DegreesToRadians(y));

    /// <summary>
    /// Layer names map to 0 through 7; any other text is read as a number, and anything else falls
    /// back to 1.
    /// </summary>
    private static int Layer(string layer) => layer switch
    {
        "LAYER_FORCE" => 0, "LAYER_OPAQUE" => 1, "LAYER_OPAQUE_DECAL" => 2, "LAYER_OPAQUE_INTER" => 3,
        "LAYER_ALPHA" => 4, "LAYER_TRANSPARENT" => 5, "LAYER_TRANSPARENT_DECAL" => 6, "LAYER_TRANSPARENT_INTER" => 7,
        _ => ObjectParser.TryNumber(layer, out int value) ? value : 1
    };
}
