using Sm64DecompLevelViewer.Models;
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Sm64DecompLevelViewer.Services.Levels;
/// <summary>
/// Transform holds X, Y, Z, then the three rotations as 16-bit angles, then the raw object params,
/// then the yaw again in plain degrees for the macro and special yaw encoders.
/// </summary>
internal sealed record LiveObjectSnapshot(int[] Transform, ObjectSourceType SourceType, string Behavior, string Preset, string RawParams, string Model = "");
/// <summary>
/// Turns edits to existing level objects into fixed-size integer requests and sends them over a
/// local TCP socket. The constructor resolves build symbols, level indices and macro or special
/// identities up front, so each request only adds the new transform.
/// </summary>
internal sealed class KernelLiveBridge
{
    /// <summary>
    /// _hash is the SHA-256 of the ROM at construction; each request compares it with a fresh hash
    /// to detect a rebuilt ROM.
    /// </summary>
    private readonly int _port; private readonly string _rom, _hash; private readonly Dictionary<string,int> _symbols=new();
    private readonly Dictionary<LevelObject,LiveObjectSnapshot> _original=new(); private readonly Dictionary<LevelObject,int[]> _specials=new();
    /// <summary>
    /// Holds the last transform the receiver accepted for a special object, so the next request can
    /// locate the object where it now is.
    /// </summary>
    private readonly Dictionary<LevelObject,int[]> _lastSpecialTransforms=new();
    /// <summary>
    /// _macroErrors also stores special preset failures; SelectionRestriction shows them instead of
    /// letting requests fail later.
    /// </summary>
    private readonly Dictionary<LevelObject,int[]> _macros=new(); private readonly Dictionary<LevelObject,string> _macroErrors=new();
    /// <summary>
    /// Level names map to 1-based positions counted over both DEFINE_LEVEL and STUB_LEVEL lines.
    /// </summary>
    private readonly Dictionary<string,int> _levels=new();
    public KernelLiveBridge(string root,string rom,Dictionary<LevelObject,LiveObjectSnapshot> originals,int port=64640)
    {
        if(port is<1 or>65535) throw new ArgumentOutOfRangeException(nameof(port)); _port=port; _rom=rom; _hash=Hash();
        var types=File.ReadAllText(Path.Combine(root,"include/types.h"));
        // Only accepts a types.h whose object struct has these exact field offset comments.
        if(!types.Contains("/*0x25C*/ void *respawnInfo")||!types.Contains("/*0x1F6*/ s16 respawnInfoType")) throw new IOException("Unsupported decomp object layout");
        // Reads the .map file next to the ROM. Addresses are parsed as 64-bit and truncated to
        // int, so only the low 32 bits are kept. A repeated name keeps its last address.
        foreach(Match m in Regex.Matches(File.ReadAllText(Path.ChangeExtension(rom,".map")),@"0x([0-9a-fA-F]{8,16})\s+(\w+)\s*$",RegexOptions.Multiline)) _symbols[m.Groups[2].Value]=(int)Convert.ToUInt64(m.Groups[1].Value,16);
        // For example, a STUB_LEVEL line followed by a DEFINE_LEVEL line naming bob maps bob to 2.
        // Stubs advance the count but are not recorded.
        int index=0;foreach(var line in File.ReadLines(Path.Combine(root,"levels/level_defines.h"))) if(Regex.IsMatch(line,@"^\s*(DEFINE_LEVEL|STUB_LEVEL)\(")) { index++;var match=Regex.Match(line,@"DEFINE_LEVEL\([^,]+,[^,]+,[^,]+,\s*(\w+)");if(match.Success)_levels[match.Groups[1].Value]=index; }
        // A failed macro lookup is recorded rather than thrown, so one bad preset does not block
        // live preview of other objects.
        foreach(var pair in originals) { _original[pair.Key]=pair.Value;if(pair.Value.SourceType==ObjectSourceType.Macro)try{_macros[pair.Key]=MacroIdentity(root,pair.Value);}catch(IOException ex){_macroErrors[pair.Key]=ex.Message;}}
        foreach(var pair in originals.Where(e=>e.Value.SourceType==ObjectSourceType.Special)) try{_specials[pair.Key]=SpecialIdentity(root,pair.Value);}catch(IOException ex){_macroErrors[pair.Key]=ex.Message;}
        // Makes construction fail early if any symbol that every request needs is missing.
        Symbol("gObjectPool");Symbol("gCurrLevelNum");Symbol("gCurrAreaIndex");
    }
    /// <summary>
    /// New objects and other source types are left out, which is why SelectionRestriction later
    /// rejects them.
    /// </summary>
    public static Dictionary<LevelObject,LiveObjectSnapshot> Capture(IEnumerable<LevelObject> objects)=>objects.Where(o=>!o.IsNew&&o.SourceType is ObjectSourceType.Normal or ObjectSourceType.Macro or ObjectSourceType.Special).ToDictionary(o=>o,o=>new LiveObjectSnapshot(new[]{o.X,o.Y,o.Z,Angle(o.RX),Angle(o.RY),Angle(o.RZ),(int)o.Params,o.RY},o.SourceType,o.Behavior,o.PresetName,o.RawParams,o.ModelName));
    /// <summary>
    /// degrees*16/45 is degrees*128/360, a 7-bit step placed in the top bits of a 16-bit angle. For
    /// example, 90 gives 32&lt;&lt;9 = 0x4000, and 270 gives 0xC000, which the short cast turns
    /// into -16384.
    /// </summary>
    internal static int MacroYaw(int degrees)=>unchecked((short)(((int)(degrees*16L/45L)&127)<<9));
    private static int[] MacroIdentity(string root,LiveObjectSnapshot snapshot)
    {
        // Resolves a parameter expression only as a known enum constant or an integer literal;
        // anything else throws.
        var constants=new Dictionary<string,int>();int Value(string expression){expression=expression.Trim();if(constants.TryGetValue(expression,out int value))return value;if(Regex.IsMatch(expression,@"^-?(?:0x[0-9a-fA-F]+|\d+)$"))return Literal(expression);throw new IOException("Cannot safely resolve macro parameter: "+expression);}
        foreach(string header in new[]{"include/macro_presets.h","include/dialog_ids.h"})
        {
            string path=Path.Combine(root,header);if(!File.Exists(path))continue;
            // Comments are stripped first so they cannot break the enum body match.
            foreach(Match em in Regex.Matches(Regex.Replace(File.ReadAllText(path),@"/\*[\s\S]*?\*/|//[^\r\n]*",""),@"enum\s+\w+\s*\{([^}]+)\}"))
            {
                // Follows C numbering: an unassigned entry is one more than the previous one, so
                // A, B=5, C gives 0, 5, 6.
                int next=0;foreach(string item in em.Groups[1].Value.Split(',')){if(string.IsNullOrWhiteSpace(item))continue;var parsed=Regex.Match(item.Trim(),@"^(\w+)(?:\s*=\s*(-?(?:0x[0-9a-fA-F]+|\d+)))?$");if(!parsed.Success)throw new IOException("Unsupported macro or dialog enum declaration");if(parsed.Groups[2].Success)next=Literal(parsed.Groups[2].Value);constants[parsed.Groups[1].Value]=next++;}
            }
        }
        string table=Path.Combine(root,"include/macro_presets.inc.c");if(!File.Exists(table))throw new IOException("Macro preset table is missing");
        // The preset's index comes from its enum value and must line up with the table's entry
        // order.
        var presets=Regex.Matches(File.ReadAllText(table),@"/\*\s*(macro_\w+)\s*\*/\s*\{\s*(\w+)\s*,\s*\w+\s*,\s*([^}]+)\}");int id=Value(snapshot.Preset);
        // id+31 must stay within 9 bits because it shares a 16-bit word with the 7-bit yaw.
        if(id<0||id>=presets.Count||presets[id].Groups[1].Value!=snapshot.Preset||presets[id].Groups[2].Value!=snapshot.Behavior||id+31>511)throw new IOException("Macro preset does not match its source table");
        int param=snapshot.RawParams==null?0:Value(snapshot.RawParams);if(param is<-32768 or>65535)throw new IOException("Macro parameter exceeds 16 bits");
        // A nonzero preset param replaces the low byte: param 0x1234 with preset 0x05 gives
        // 0x1205.
        int paramKey=Value(presets[id].Groups[3].Value),maskedParams=paramKey!=0?(param&0xFF00)+(paramKey&0xFF):param&0xFFFF;
        // The low param byte moves to bits 16–23 and the high byte stays in bits 8–15, so 0x1205
        // becomes 0x051200. Yaw 90 gives 0x4000|(id+31).
        int model=((maskedParams&0xFF)<<16)+(maskedParams&0xFF00), behavior=(ushort)MacroYaw(snapshot.Transform[7])|(id+31);
        return new[]{behavior,param&0xFFFF,model};
    }
    internal static int SpecialYaw(int degrees)
    {
        // Wraps the angle into 0–359, scales it to 256 steps and rounds, so 90 gives 64 and then
        // 0x4000. A result of 256 wraps to 0.
        int normalized=(int)Math.Round((((degrees%360)+360)%360)*256.0/360.0)%256,signed=normalized<<8;
        // Values one step below a quarter turn snap up to it. For example, 89° rounds to 63,
        // giving 0x3F00, which becomes 0x4000.
        return unchecked((short)(signed switch{0x3F00=>0x4000,0x7F00=>0x8000,0xBF00=>0xC000,0xFF00=>0,_=>signed}));
    }
    private int[] SpecialIdentity(string root,LiveObjectSnapshot snapshot)
    {
        string table=Path.Combine(root,"include/special_presets.inc.c");if(!File.Exists(table))throw new IOException("Special preset table is missing");
        // Captures the layout type, default param, model name and behavior symbol from the
        // preset's table entry.
        var match=Regex.Match(File.ReadAllText(table),@"\{\s*"+Regex.Escape(snapshot.Preset)+@"\s*,\s*(SPTYPE_\w+)\s*,\s*([^,]+),\s*(\w+)\s*,\s*(\w+)\s*\}");if(!match.Success)throw new IOException("Cannot resolve special preset: "+snapshot.Preset);
        string ids=Path.Combine(root,"include/model_ids.h");if(!File.Exists(ids))throw new IOException("Model ID definitions are missing");
        // Model names are resolved through #define aliases, with comments removed.
        string source=Regex.Replace(File.ReadAllText(ids),@"/\*[\s\S]*?\*/|//[^\r\n]*","");int model=ModelValue(match.Groups[3].Value,null,ref source);
        // The model must fit in a byte, and the object's own model must resolve to the same value.
        if(model is < 0 or > 255||ModelValue(snapshot.Model,null,ref source)!=model)throw new IOException("Special preset model does not match the source object");
        string layout=match.Groups[1].Value;int param=0;
        // The param comes from the raw text, or from the captured params when there is none. It
        // must fit in 16 bits and is moved to the upper half.
        if(layout=="SPTYPE_PARAMS_AND_YROT"){string raw=snapshot.RawParams??snapshot.Transform[6].ToString(CultureInfo.InvariantCulture);if(!Regex.IsMatch(raw,@"^-?(?:0x[0-9a-fA-F]+|\d+)$"))throw new IOException("Cannot safely resolve special parameter: "+raw);int p=Literal(raw);if(p is<-32768 or>65535)throw new IOException("Special parameter exceeds 16 bits");param=p<<16;}
        else if(layout=="SPTYPE_DEF_PARAM_AND_YROT")param=Literal(match.Groups[2].Value.Trim())<<24;else if(layout is not ("SPTYPE_NO_YROT_OR_PARAMS"or"SPTYPE_YROT_NO_PARAMS"))throw new IOException("Unsupported special preset layout: "+layout);
        // Checks that the symbols CreateRequest uses for special objects exist.
        Symbol("gLoadedGraphNodes");Symbol("gMacroObjectDefaultParent");Symbol("sSegmentTable");
        // The last element is 1 when the layout carries a yaw, which decides whether yaw edits are
        // allowed.
        return new[]{Symbol(match.Groups[4].Value),model,param,layout!="SPTYPE_NO_YROT_OR_PARAMS"?1:0};
    }
    private static int Literal(string text)
    {
        bool negative=text.StartsWith('-');string s=negative?text[1..]:text;int value=s.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?Convert.ToInt32(s[2..],16):int.Parse(s,CultureInfo.InvariantCulture);return negative?-value:value;
    }
    /// <summary>
    /// Hashes the whole ROM file on every call.
    /// </summary>
    private string Hash(){using var s=File.OpenRead(_rom);return Convert.ToHexString(SHA256.HashData(s));}
    private int Symbol(string name)=>_symbols.TryGetValue(name,out int value)?value:throw new IOException("Missing build symbol: "+name);
    /// <summary>
    /// 65536 units per full turn: 90 gives 16384, and 180 gives 32768, which the short cast turns
    /// into -32768.
    /// </summary>
    private static int Angle(int degrees)=>unchecked((short)(degrees*65536L/360));
    /// <summary>
    /// Returns null when the object can be previewed live, otherwise a message. The checks run in
    /// order and the first one that fails decides the message.
    /// </summary>
    public string? SelectionRestriction(LevelObject? obj)
    {
        if(obj==null)return"Select an existing normal, macro, or special object to preview its transform.";
        if(obj.IsDeleted)return"Deleted objects cannot be previewed live. Select an existing normal, macro, or special object.";
        // The object must have been captured at construction and still have the same source type.
        if(obj.IsNew||!_original.TryGetValue(obj,out var original)||obj.SourceType!=original.SourceType)return"Live preview supports existing normal, macro, and special objects. Mario and new objects require saving and rebuilding the game.";
        if(_macroErrors.TryGetValue(obj,out string? error))return error;
        if(obj.SourceType==ObjectSourceType.Macro&&(obj.RX!=0||obj.RZ!=0))return"Macro objects support position and yaw only. Set RX and RZ to zero for live preview.";
        // A special preset without yaw support only allows an RY equal to the captured degrees.
        if(obj.SourceType==ObjectSourceType.Special&&(obj.RX!=0||obj.RZ!=0||(_specials.TryGetValue(obj,out var special)&&special[3]==0&&obj.RY!=original.Transform[7])))return"This special preset supports position edits only; yaw-enabled presets also support yaw. Reset unsupported rotations to preview live.";
        return null;
    }
    internal int[] CreateRequest(LevelObject obj,int area)
    {
        // The same restrictions that the UI shows are enforced here as exceptions.
        string? restriction=SelectionRestriction(obj);if(restriction!=null)throw new IOException(restriction);
        var original=_original[obj];var transform=original.Transform;
        if(Hash()!=_hash)throw new IOException("Build changed; disconnect and select the rebuilt ROM");
        var levelMatch=Regex.Match((obj.SourceFile??"").Replace('\\','/'),@"/levels/(\w+)/");if(!levelMatch.Success||!_levels.TryGetValue(levelMatch.Groups[1].Value,out int level))throw new IOException("Cannot resolve the source level");
        // Slots 0–4 give addresses, level and area. Slots 5–12 identify the object by behavior,
        // original params and original transform. Slots 13–18 hold the new transform, and slot 19
        // stays 0 for normal objects.
        var request=new int[24];request[0]=Symbol("gObjectPool");request[1]=Symbol("gCurrLevelNum");request[2]=Symbol("gCurrAreaIndex");request[3]=level;request[4]=area;request[5]=original.SourceType==ObjectSourceType.Special?_specials[obj][0]:Symbol(original.Behavior);request[6]=transform[6];Array.Copy(transform,0,request,7,6);request[13]=obj.X;request[14]=obj.Y;request[15]=obj.Z;request[16]=Angle(obj.RX);request[17]=Angle(obj.RY);request[18]=Angle(obj.RZ);
        // Macro objects use the macro yaw encoding, kind 1 and their packed identity in slots
        // 20–23.
        if(_macros.TryGetValue(obj,out int[]? macro)){request[17]=MacroYaw(obj.RY);request[19]=1;request[20]=macro[0];request[21]=macro[1];request[22]=Symbol("sSegmentTable");request[23]=macro[2];}
        if(_specials.TryGetValue(obj,out int[]? special)){
            // A special object that has already been moved is located by its last accepted
            // transform. Otherwise its captured position with special yaw and zero pitch and roll
            // is used.
            var spawn=_lastSpecialTransforms.GetValueOrDefault(obj)??new[]{transform[0],transform[1],transform[2],0,SpecialYaw(transform[7]),0};Array.Copy(spawn,0,request,7,6);
            // Kind 2. Slot 6 holds the parent symbol address instead of params, and yaw is 0 for
            // presets without yaw.
            request[17]=special[3]==0?0:SpecialYaw(obj.RY);request[19]=2;request[20]=Symbol("gLoadedGraphNodes");request[21]=special[1];request[22]=Symbol("sSegmentTable");request[23]=special[2];request[6]=Symbol("gMacroObjectDefaultParent");
        }
        return request;
    }
    public async Task SendAsync(LevelObject obj,int area)
    {
        // One 4-second budget covers the connection, the write and both reads.
        var request=CreateRequest(obj,area);using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(4));
        // Connection failures, an early end of stream and this request's own timeout become
        // LiveBridgeUnavailableException.
        try
        {
            using var client=new TcpClient();await client.ConnectAsync("127.0.0.1",_port,timeout.Token);using var stream=client.GetStream();
            using var payload=new MemoryStream();static void I(int v,MemoryStream s){Span<byte>b=stackalloc byte[4];BinaryPrimitives.WriteInt32BigEndian(b,v);s.Write(b);}
            // The frame holds a 4-byte header value, version 3, a zero byte, the hash length, the
            // ASCII hex hash, then the 24 request ints in big-endian order.
            I(0x524D3634,payload);I(3,payload);var h=Encoding.ASCII.GetBytes(_hash);payload.WriteByte(0);payload.WriteByte((byte)h.Length);payload.Write(h);foreach(int v in request)I(v,payload);
            // The reply is a 2-byte big-endian length followed by that many UTF-8 bytes.
            await stream.WriteAsync(payload.ToArray(),timeout.Token);var prefix=new byte[2];await stream.ReadExactlyAsync(prefix,timeout.Token);var reply=new byte[prefix[0]<<8|prefix[1]];await stream.ReadExactlyAsync(reply,timeout.Token);string text=Encoding.UTF8.GetString(reply);
            if(text=="open the matching rom first")throw new LiveBridgeUnavailableException(new IOException(text),"KernelN64 is open. Load the selected build ROM. Retrying automatically...");
            if(text=="enter the selected level and area first")throw new LiveBridgeUnavailableException(new IOException(text),"Enter the selected level and area in KernelN64. Retrying automatically...");
            // Only an accepted special request updates the stored transform, taken from the
            // new-transform slots 13–18.
            if(text=="ok"&&request[19]==2)_lastSpecialTransforms[obj]=request.Skip(13).Take(6).ToArray();
            // Other replies become the error text, with "rom" changed to "ROM" and the first
            // letter in upper case; an empty reply gets a generic message.
            if(text!="ok")throw new IOException(Regex.Replace(text,"\\brom\\b","ROM",RegexOptions.IgnoreCase) is {Length:>0}m?char.ToUpperInvariant(m[0])+m[1..]:"Live editing request failed");
        }
        catch(SocketException exception){throw new LiveBridgeUnavailableException(exception);}catch(IOException exception)when(exception.InnerException is SocketException){throw new LiveBridgeUnavailableException(exception);}catch(EndOfStreamException exception){throw new LiveBridgeUnavailableException(exception);}catch(OperationCanceledException exception)when(timeout.IsCancellationRequested){throw new LiveBridgeUnavailableException(exception);}
    }
    private static int ModelValue(string name,HashSet<string>? seen,ref string source)
    {
        // Decimal or hex literals return directly. Names follow #define aliases recursively, and
        // the seen set stops alias cycles.
        if(Regex.IsMatch(name,@"^(?:0x[0-9a-fA-F]+|\d+)$"))return Literal(name);seen??=new();if(!seen.Add(name))throw new IOException("Circular model ID alias");
        // Only a single word token after the name is accepted as the define's value.
        var match=Regex.Match(source,@"(?m)^\s*#define\s+"+Regex.Escape(name)+@"\s+(\w+)");if(!match.Success)throw new IOException("Cannot resolve model ID: "+name);return ModelValue(match.Groups[1].Value,seen,ref source);
    }
}
