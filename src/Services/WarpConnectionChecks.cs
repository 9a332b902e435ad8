/*
 * Checks that each warp node points at exactly one matching node in its destination level. Inspect
 * climbs from a level folder to the project root and uses Levels to map each node's destination
 * level to a folder from include/level_defines.h. It then loads that folder's script.c once per
 * path and asks DestinationProblem about the match, returning prefixed problem strings in node
 * order.
 */
using System.IO;

namespace Sm64DecompLevelViewer.Services;

public static class WarpConnectionChecks
{
    public static string? DestinationProblem(WarpScriptDocument.Node node,
        IReadOnlyList<WarpScriptDocument.Node> destinations)
    {
        // A candidate matches when its SourceArea equals the node's DestArea and its Id equals
        // DestNode, both compared through NodeKey.
        int matches = destinations.Count(other =>
            WarpScriptDocument.NodeKey(other.SourceArea) == WarpScriptDocument.NodeKey(node.DestArea) &&
            WarpScriptDocument.NodeKey(other.Id) == WarpScriptDocument.NodeKey(node.DestNode));
        // One match means success (null); zero matches gives "was not found" and two or more give
        // "is ambiguous".
        return matches == 1 ? null :
            $"destination area {node.DestArea}, node {node.DestNode} " +
            (matches == 0 ? "was not found" : "is ambiguous");
    }

    public static Dictionary<string, string> Levels(string root)
    {
        string include = Path.Combine(root, "include", "level_defines.h");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(include)) return result;
        string source = File.ReadAllText(include);
        foreach (var call in CSourceCalls.Read(source, static name => name == "DEFINE_LEVEL"))
            if (call.Arguments.Count >= 4) result[call.Argument(source, 1)] = call.Argument(source, 3);
        return result;
    }

    public static string[] Inspect(string levelDirectory, IReadOnlyList<WarpScriptDocument.Node> nodes)
    {
        // The root is two parents up, so for a level folder at levels/bob under the project, root
        // is the project folder.
        string root = Directory.GetParent(Directory.GetParent(levelDirectory)!.FullName)!.FullName;
        Dictionary<string, string> levels = Levels(root);
        var problems = new List<string>();
        var scripts = new Dictionary<string, IReadOnlyList<WarpScriptDocument.Node>>();
        foreach (var node in nodes)
        {
            string prefix = $"area {node.SourceArea}, node {node.Id}: ";
            if (!levels.TryGetValue(node.DestLevel, out var folder))
            { problems.Add(prefix + "destination level could not be resolved: " + node.DestLevel); continue; }
            string script = Path.Combine(root, "levels", folder, "script.c");
            if (!File.Exists(script)) { problems.Add(prefix + "destination script is missing"); continue; }
            if (!scripts.TryGetValue(script, out var destination))
            {
                // For the level being inspected, the passed nodes are reused instead of re-reading
                // its own script.c; the cache means any other script is parsed at most once.
                destination = string.Equals(Path.GetFullPath(script),
                    Path.GetFullPath(Path.Combine(levelDirectory, "script.c")), StringComparison.OrdinalIgnoreCase)
                    ? nodes : new WarpScriptDocument(script).Nodes;
                scripts[script] = destination;
            }
            string? problem = DestinationProblem(node, destination);
            if (problem != null) problems.Add(prefix + problem);
        }
        return problems.ToArray();
    }
}
