/*
 * Writes and checks special-object macro calls, where the argument count of each record must agree
 * with the type of its preset. Presets finds the preset header by walking up from the level file,
 * and Count turns a type into an argument count; Format and Validate both rely on these two.
 */
using System.IO;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;
namespace Sm64DecompLevelViewer.Services;
internal static class SpecialObjectFormats
{
    static Dictionary<string,string> Presets(string path)
    {
        // Searches the level file's directory and each parent in turn; an empty map means no
        // header was found.
        for(var directory=new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!);directory!=null;directory=directory.Parent)
        {
            var include=Path.Combine(directory.FullName,"include","special_presets.inc.c");
            if(!File.Exists(include))continue;
            // Captures the name and SPTYPE from entries shaped like { NAME, SPTYPE_X, and a
            // duplicated name keeps its first type.
            return Regex.Matches(ActorSourceReader.Read(include),
                    @"\{\s*(\w+)\s*,\s*(SPTYPE_\w+)\s*,").GroupBy(m=>m.Groups[1].Value)
                                .ToDictionary(g=>g.Key,g=>g.First().Groups[2].Value);
        }
        return new();
    }
    static int Count(string type)=>type switch
    {
        "SPTYPE_NO_YROT_OR_PARAMS"=>4,"SPTYPE_YROT_NO_PARAMS"or"SPTYPE_DEF_PARAM_AND_YROT"=>5,"SPTYPE_PARAMS_AND_YROT"=>6,
        _=>throw new InvalidDataException("Unsupported special-object preset format: "+type)
    };
    public static string Format(string source,string path,LevelObject o)
    {
        string preset=ObjectMacroWriter.Preset(o);int count;
        if(Presets(path).TryGetValue(preset,out var type))count=Count(type);
        else
        {
            // Without a header definition, the size comes from existing calls for the same preset,
            // and only when they all agree.
            var calls=CSourceCalls.Read(source,n=>n.StartsWith("SPECIAL_OBJECT",StringComparison.Ordinal)).Where(c=>c.Argument(source,0)==preset).ToList();
            if(calls.Count==0||calls.Select(c=>c.Arguments.Count).Distinct().Count()!=1)
                throw new InvalidDataException("Cannot determine the record size for special preset "+preset+". Its special_presets.inc.c definition is required.");
            count=calls[0].Arguments.Count;
        }
        string name=count switch
        {
            4=>"SPECIAL_OBJECT",5=>"SPECIAL_OBJECT_WITH_YAW",6=>"SPECIAL_OBJECT_WITH_YAW_AND_PARAM",
            _=>throw new InvalidDataException("Unsupported special object record size.")
        };
        // For count 5 this gives SPECIAL_OBJECT_WITH_YAW(preset, x, y, z, yaw); count 6 adds
        // RawParams as written or Params as eight hex digits.
        return name+"("+preset+", "+o.X+", "+o.Y+", "+o.Z
            +(count>=5?", "+ObjectMacroWriter.Yaw(o):"")
            +(count>=6?", "+(!string.IsNullOrWhiteSpace(o.RawParams)?o.RawParams:"0x"+o.Params.ToString("X8")):"")+")";
    }
    public static void Validate(string source,string path)
    {
        var presets=Presets(path);
        foreach(var call in CSourceCalls.Read(source,n=>n=="SPECIAL_OBJECT"||n=="SPECIAL_OBJECT_WITH_YAW"||n=="SPECIAL_OBJECT_WITH_YAW_AND_PARAM"))
        {
            int expected=call.Name=="SPECIAL_OBJECT"?4:call.Name=="SPECIAL_OBJECT_WITH_YAW"?5:6;
            // A call fails when its argument count differs from its macro, or when its preset's
            // type needs another count; presets absent from the header are checked against the
            // macro only.
            if(call.Arguments.Count!=expected||(presets.TryGetValue(call.Argument(source,0),out var type)&&Count(type)!=expected))
                throw new InvalidDataException("Special-object record size does not match its preset: "+call.Argument(source,0)+". This would corrupt the game's terrain stream.");
        }
    }
}
