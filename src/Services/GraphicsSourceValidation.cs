/*
 * Finds every "gs" macro call in C source and throws InvalidDataException if one did not parse as
 * a whole call, has the wrong argument count, or holds another gs call inside its arguments.
 */
using System.IO;
using System.Text.RegularExpressions;
namespace Sm64DecompLevelViewer.Services;
public static class GraphicsSourceValidation
{
    /// <summary>
    /// Expected argument counts; commands missing from this table skip the count check.
    /// </summary>
    private static readonly Dictionary<string,int> Arity = new()
    {
        ["gsDPLoadBlock"]=5,["gsDPLoadTile"]=5,["gsDPSetTileSize"]=5,["gsDPSetTile"]=12,
        ["gsDPLoadTextureBlock"]=12,["gsDPLoadTextureBlock_4b"]=11,["gsSP1Triangle"]=4,
        ["gsSP2Triangles"]=8,
    };
    /// Reject graphics commands whose argument lists are not closed; otherwise a later
    /// command can silently pair with an earlier opening parenthesis.
    public static void Validate(string source)
    {
        string masked = CSourceCalls.MaskComments(source);
        // Keyed by start offset so each regex match on the masked text can be found by its index.
        var calls = CSourceCalls.Read(source, n => n.StartsWith("gs")).ToDictionary(c => c.Start);
        foreach (Match matched in Regex.Matches(masked, @"\bgs[A-Z]\w*\s*\("))
        {
            if (!calls.TryGetValue(matched.Index, out CSourceCall call))
                throw new InvalidDataException($"unbalanced graphics command near {matched.Value}");
            if (Arity.TryGetValue(call.Name, out int expected) && call.Arguments.Count != expected)
                throw new InvalidDataException($"{call.Name} has {call.Arguments.Count} arguments; expected {expected}");
            // Drops the name and the one character after it, leaving only the argument text to
            // search.
            string text = call.Text(source); string argumentList = text[(call.Name.Length + 1)..];
            if (Regex.IsMatch(argumentList, @"\bgs[A-Z]\w*\s*\("))
                throw new InvalidDataException($"a graphics command was swallowed by an unbalanced argument list: {call.Name}");
        }
    }
}
