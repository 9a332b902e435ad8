/*
 * Turns level objects back into C macro text. Baseline reads an existing OBJECT, OBJECT_WITH_ACTS,
 * MARIO_POS, MACRO_OBJECT or SPECIAL_OBJECT call into a LevelSaver.State snapshot, and Rewrite
 * later compares the edited object against that snapshot. Rewrite changes only the arguments whose
 * values differ, and it falls back to NewMacro when the call's shape cannot hold the new values.
 * For an object that has no call yet, NewMacro produces the text and InsertionPoint gives the
 * offset where it goes. Rewrite and NewMacro call ValidateObject before producing new text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;
namespace Sm64DecompLevelViewer.Services;
internal static class ObjectMacroWriter
{
    /// <summary>
    /// Tries decimal first, then a 0x-prefixed hex literal; anything else, such as a named
    /// constant, yields 0. For example, "0x1F" gives 31 and "ACT_1" gives 0.
    /// </summary>
    private static int Integer(string text) { if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) { if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) return value; return 0; } return value; }
    internal static LevelSaver.State Baseline(string source, CSourceCall c, LevelObject o)
    {
        // Starts from the object's current state, so any field the macro does not carry keeps its
        // present value; only the fields read from the argument texts are overwritten.
        var current = LevelSaver.Current(o); var t = Enumerable.Range(0, c.Arguments.Count).Select(i => c.Argument(source,i)).ToArray();
        // The parameter is kept both as its written text (Raw) and as a number, and Rewrite
        // compares both.
        if((c.Name=="OBJECT" || c.Name=="OBJECT_WITH_ACTS") && t.Length>=9) return current with{Model=t[0],X=Integer(t[1]),Y=Integer(t[2]),Z=Integer(t[3]),RX=Integer(t[4]),RY=Integer(t[5]),RZ=Integer(t[6]),Raw=t[7],Params=(uint)Integer(t[7]),Behavior=t[8],Acts=t.Length>9?t[9]:null};
        if(c.Name=="MARIO_POS"&&t.Length==5) return current with{Area=Integer(t[0]),RY=Integer(t[1]),X=Integer(t[2]),Y=Integer(t[3]),Z=Integer(t[4])};
        if(c.Name.StartsWith("MACRO_OBJECT",StringComparison.Ordinal)&&t.Length>=5) return current with{Preset=t[0],RY=Integer(t[1]),X=Integer(t[2]),Y=Integer(t[3]),Z=Integer(t[4]),Raw=t.Length>5?t[5]:null,Params=t.Length>5?(uint)Integer(t[5]):current.Params};
        // Special objects store yaw in 256ths of a turn, and this converts it to degrees: 64
        // becomes 90. A missing yaw argument becomes 0.
        if(c.Name.StartsWith("SPECIAL_OBJECT",StringComparison.Ordinal)&&t.Length>=4) return current with{Preset=t[0],X=Integer(t[1]),Y=Integer(t[2]),Z=Integer(t[3]),RY=t.Length>4?(int)Math.Round(Integer(t[4])*360.0/256.0):0,Raw=t.Length>5?t[5]:null,Params=(uint)(t.Length>5?Integer(t[5]):0)};
        // Any other macro name, or too few arguments for a known one, ends here.
        throw new InvalidDataException("Unsupported object macro: "+c.Name);
    }
    /// <summary>
    /// Uses the parameter text as written when there is one; otherwise formats the number as eight
    /// hex digits, so 5 becomes 0x00000005.
    /// </summary>
    private static string Parameter(LevelObject o) => string.IsNullOrWhiteSpace(o.RawParams)?$"0x{o.Params:X8}":o.RawParams!;
    internal static string Preset(LevelObject o) => !string.IsNullOrWhiteSpace(o.PresetName) ? o.PresetName! : o.ModelName;
    /// <summary>
    /// Normalizes degrees into 0..359 before scaling to 256ths. For example, -90 becomes 270 and
    /// then 192.
    /// </summary>
    internal static int Yaw(LevelObject o) => (int)Math.Round((double)((o.RY%360+360)%360)*256/360)%256;
    internal static string Rewrite(string source,string path,CSourceCall call,LevelObject o,LevelSaver.State old)
    {
        // An unchanged object returns its call text as is, without validation.
        if(LevelSaver.Current(o)==old) return call.Text(source);
        ValidateObject(o);
        var values=new System.Collections.Generic.Dictionary<int,string>();
        // Records an argument only when its value differs from the baseline. Untouched arguments
        // therefore keep their original text, such as named constants that Integer would have read
        // as 0.
        void Replace(int index,object value,object previous){if(!Equals(value,previous))values[index]=Convert.ToString(value,CultureInfo.InvariantCulture)!;}
        string result;
        if(call.Name=="OBJECT" || call.Name=="OBJECT_WITH_ACTS")
        {
            // OBJECT must have exactly 9 arguments and OBJECT_WITH_ACTS exactly 10, because index
            // 9 may be written for acts.
            if(call.Arguments.Count!=(call.Name=="OBJECT"?9:10)) throw new InvalidDataException("Malformed object record.");
            Replace(0,o.ModelName,old.Model);Replace(1,o.X,old.X);Replace(2,o.Y,old.Y);Replace(3,o.Z,old.Z);Replace(4,o.RX,old.RX);Replace(5,o.RY,old.RY);Replace(6,o.RZ,old.RZ);Replace(8,o.Behavior,old.Behavior);
            if(o.Params != old.Params || o.RawParams != old.Raw) values[7]=Parameter(o);
            if(call.Name=="OBJECT_WITH_ACTS" && o.RawActs != old.Acts && o.RawActs != null) values[9]=o.RawActs;
        }
        else if(call.Name=="MARIO_POS")
        {
            Replace(0,o.AreaIndex,old.Area);Replace(1,o.RY,old.RY);Replace(2,o.X,old.X);Replace(3,o.Y,old.Y);Replace(4,o.Z,old.Z);
        }
        else if(call.Name.StartsWith("MACRO_OBJECT",StringComparison.Ordinal))
        {
            // A five-argument MACRO_OBJECT has no parameter slot, so a changed parameter
            // regenerates the whole call. NewMacro emits MACRO_OBJECT_WITH_BHV_PARAM when the
            // parameter is nonzero or has text.
            if(call.Arguments.Count==5 && (o.Params != old.Params || o.RawParams != old.Raw))
                return NewMacro(source,path,o);
            // The baseline name falls back to the model when the preset is empty, matching how
            // Preset picks its value.
            Replace(0,Preset(o),string.IsNullOrEmpty(old.Preset)?old.Model:old.Preset);Replace(1,o.RY,old.RY);Replace(2,o.X,old.X);Replace(3,o.Y,old.Y);Replace(4,o.Z,old.Z);
            if(call.Arguments.Count>5 && (o.Params != old.Params || o.RawParams != old.Raw)) values[5]=Parameter(o);
        }
        else
        {
            // For a special object, a changed preset rebuilds the whole call through NewMacro and
            // SpecialObjectFormats.
            if(Preset(o)!=(string.IsNullOrEmpty(old.Preset)?old.Model:old.Preset)) return NewMacro(source,path,o);
            Replace(1,o.X,old.X);Replace(2,o.Y,old.Y);Replace(3,o.Z,old.Z);
            // The comparison is in degrees, as Baseline converted them, but the written value is
            // in 256ths via Yaw.
            if(call.Arguments.Count>4&&o.RY!=old.RY)values[4]=Yaw(o).ToString(CultureInfo.InvariantCulture);
            if(call.Arguments.Count>5 && (o.Params != old.Params || o.RawParams != old.Raw))values[5]=Parameter(o);
        }
        result=CSourceCalls.ReplaceArguments(source,call,values);
        // A plain OBJECT that gains acts is renamed to OBJECT_WITH_ACTS, and the acts text is
        // appended just before the last closing parenthesis.
        if(call.Name=="OBJECT" && o.RawActs != old.Acts && o.RawActs != null)
        {
            int close=result.LastIndexOf(')');string inner=result["OBJECT".Length..close];
            result="OBJECT_WITH_ACTS"+inner+", "+o.RawActs+result[close..];
        }
        return result;
    }
    private static void ValidateObject(LevelObject o)
    {
        // Macro and special objects are checked by preset name only, and other objects by model
        // and behavior. Empty names are skipped, and every other name must look like a C
        // identifier.
        foreach(var value in (o.SourceType==ObjectSourceType.Macro || o.SourceType==ObjectSourceType.Special ? new[]{Preset(o)} : new[]{o.ModelName,o.Behavior}).Where(s=>!string.IsNullOrEmpty(s)))
            if(!Regex.IsMatch(value!,"^[A-Za-z_]\\w*$")) throw new InvalidDataException("Invalid object identifier: "+value);
        // Each coordinate must lie within -32768..32767.
        if(o.X<short.MinValue||o.X>short.MaxValue||o.Y<short.MinValue||o.Y>short.MaxValue||o.Z<short.MinValue||o.Z>short.MaxValue) throw new InvalidDataException("Object coordinates must fit signed 16-bit values.");
        // Area indices start at 1, so normal and Mario objects need an assigned area.
        if((o.SourceType==ObjectSourceType.Normal||o.SourceType==ObjectSourceType.Mario)&&o.AreaIndex<1) throw new InvalidDataException("Object destination area is missing.");
    }
    internal static string NewMacro(string source,string path,LevelObject o)
    {
        ValidateObject(o);
        if(o.SourceType==ObjectSourceType.Normal)
        {
            if(string.IsNullOrWhiteSpace(o.Behavior)) throw new InvalidDataException("A new object needs a behavior.");
            // Acts are appended, and the macro name switches to OBJECT_WITH_ACTS, only when acts
            // text is present.
            return $"{(o.RawActs==null? "OBJECT" : "OBJECT_WITH_ACTS")}({o.ModelName}, {o.X}, {o.Y}, {o.Z}, {o.RX}, {o.RY}, {o.RZ}, {Parameter(o)}, {o.Behavior}{(o.RawActs==null?"":", "+o.RawActs)})";
        }
        if(o.SourceType==ObjectSourceType.Mario)return $"MARIO_POS({o.AreaIndex}, {o.RY}, {o.X}, {o.Y}, {o.Z})";
        if(o.SourceType==ObjectSourceType.Macro)return o.Params==0&&string.IsNullOrWhiteSpace(o.RawParams)?$"MACRO_OBJECT({Preset(o)}, {o.RY}, {o.X}, {o.Y}, {o.Z})":$"MACRO_OBJECT_WITH_BHV_PARAM({Preset(o)}, {o.RY}, {o.X}, {o.Y}, {o.Z}, {Parameter(o)})";
        if(o.SourceType==ObjectSourceType.Special) return SpecialObjectFormats.Format(source,path,o);
        throw new InvalidDataException("Unsupported new object type.");
    }
    internal static int InsertionPoint(string source,System.Collections.Generic.List<CSourceCall> calls,LevelObject o)
    {
        // Only the structural markers that bound each kind of object list are read here.
        var all=CSourceCalls.Read(source,n=>n is "AREA" or "END_AREA" or "MACRO_OBJECT_END" or "COL_SPECIAL_INIT" or "COL_END" or "COL_WATER_BOX_INIT" or "COL_TRI_STOP");
        if(o.SourceType==ObjectSourceType.Normal)
        {
            // A normal object goes just before the first END_AREA after the AREA whose first
            // argument equals the object's area index.
            var area=all.FirstOrDefault(c=>c.Name=="AREA" && Integer(c.Argument(source,0))==o.AreaIndex) ?? throw new InvalidDataException("Destination area not found: "+o.AreaIndex);
            return (all.FirstOrDefault(c=>c.Name=="END_AREA" && c.Start>area.End) ?? throw new InvalidDataException("Destination area has no END_AREA.")).Start;
        }
        // Macro objects go before the last terminator in the file.
        if(o.SourceType==ObjectSourceType.Macro) return (all.LastOrDefault(c=>c.Name=="MACRO_OBJECT_END") ?? throw new InvalidDataException("Macro object terminator is missing.")).Start;
        if(o.SourceType==ObjectSourceType.Special)
        {
            // SingleOrDefault throws if the name occurs more than once.
            var init=all.SingleOrDefault(c=>c.Name=="COL_SPECIAL_INIT");
            if(init==null)
            {
                var stop=all.SingleOrDefault(c=>c.Name=="COL_TRI_STOP") ?? throw new InvalidDataException("A unique collision triangle section is required for special objects.");
                // Without a special-object section, the insertion point is the first
                // COL_WATER_BOX_INIT or COL_END after the single COL_TRI_STOP.
                return (all.FirstOrDefault(c=>c.Start>stop.End && c.Name is "COL_WATER_BOX_INIT" or "COL_END") ?? throw new InvalidDataException("Collision terminator is missing.")).Start;
            }
            // With a section, the new object goes after the last SPECIAL_OBJECT following
            // COL_SPECIAL_INIT, or after COL_SPECIAL_INIT itself when there is none.
            int insert=calls.LastOrDefault(c=>c.Start>init.End&&c.Name.StartsWith("SPECIAL_OBJECT",StringComparison.Ordinal))?.End ?? init.End;
            // Whitespace and at most one comma after that call are skipped in the comment-masked
            // text, so the returned offset lies past the separator.
            var masked=CSourceCalls.MaskComments(source);
            while(insert<masked.Length && char.IsWhiteSpace(masked[insert]))insert++;
            if(insert<masked.Length&&masked[insert]==',')insert++;
            return insert;
        }
        // Mario start records and any other source type cannot be added.
        throw new InvalidDataException("Adding another Mario start record is not supported.");
    }
}
