/*
 * Builds a graph of every level area and the warps between them. Load parses each scanned level's
 * script.c, records its areas under a "level/area" key and keeps the documents by short name; a
 * level that fails to parse adds an error and no areas. A second pass turns every warp node into a
 * connection, resolving the destination through the level_defines.h map and those documents. When
 * resolution fails, it records a warning rather than dropping the warp.
 */
using System.IO;

namespace Sm64DecompLevelViewer.Services;
public sealed record WarpGraphArea(string Key, string Level, string Area, string LevelPath);
public sealed record WarpGraphConnection(WarpGraphArea Source, WarpGraphArea? Destination, WarpScriptDocument.Node Node, string Warning)
{ public string Label => $"{Source.Level}/{Source.Area} [{Node.Id}] → {Node.DestLevel}/{Node.DestArea} [{Node.DestNode}]"; }
public sealed record WarpGraphData(List<WarpGraphArea> Areas, List<WarpGraphConnection> Connections, List<string> Errors);
public static class WarpGraph {
    public static WarpGraphData Load(string root) {
        root = ProjectObjectIndex.Root(root);
        var data = new WarpGraphData(new List<WarpGraphArea>(), new List<WarpGraphConnection>(), new List<string>());
        var documents = new Dictionary<string, (string Path, WarpScriptDocument Document)>();
        foreach (var level in new LevelScanner().ScanLevels(root)) {
            try {
                var document = new WarpScriptDocument(Path.Combine(level.LevelPath, "script.c"));
                documents[level.ShortName] = (level.LevelPath, document);
                foreach (var area in document.Areas)
                    data.Areas.Add(new WarpGraphArea(level.ShortName + "/" + WarpScriptDocument.NodeKey(area), level.ShortName, area, level.LevelPath));
            } catch (Exception ex) { data.Errors.Add(level.ShortName + ": " + ex.Message); }
        }
        var levelFolders = WarpConnectionChecks.Levels(root);
        foreach (var pair in documents) foreach (var node in pair.Value.Document.Nodes) {
            var source = data.Areas.FirstOrDefault(a => a.Level == pair.Key && WarpScriptDocument.NodeKey(a.Area) == WarpScriptDocument.NodeKey(node.SourceArea));
            // Such a warp is reported as an error and gets no connection.
            if (source is null) { data.Errors.Add(pair.Key + ": warp outside a declared area"); continue; }
            string warning = ""; WarpGraphArea? dest = null;
            // The folder from level_defines.h is looked up in documents, which are keyed by
            // scanned short name, so the two must coincide for a destination to resolve.
            if (!levelFolders.TryGetValue(node.DestLevel, out string? folder)) warning = "Destination level expression is unresolved";
            else if (!documents.ContainsKey(folder)) warning = "Destination script is missing or unreadable";
            else {
                dest = data.Areas.FirstOrDefault(a => a.Level == folder && WarpScriptDocument.NodeKey(a.Area) == WarpScriptDocument.NodeKey(node.DestArea));
                if (dest is null) warning = "Destination area is missing or unresolved";
                else warning = WarpConnectionChecks.DestinationProblem(node, documents[folder].Document.Nodes) ?? "";
            }
            // Counts nodes in this script that share the node's area and id; each of them gets the
            // note, joined with "; " after any destination warning.
            if (pair.Value.Document.Nodes.Count(n => WarpScriptDocument.NodeKey(n.SourceArea) == WarpScriptDocument.NodeKey(node.SourceArea) && WarpScriptDocument.NodeKey(n.Id) == WarpScriptDocument.NodeKey(node.Id)) > 1)
                warning = warning + (warning.Length > 0 ? "; " : "") + "Duplicate source warp id";
            // Dest is null whenever a destination warning was set.
            data.Connections.Add(new WarpGraphConnection(source, dest, node, warning));
        }
        return data;
    }
}
