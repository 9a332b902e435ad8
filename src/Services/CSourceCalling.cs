/*
 * Finds C function-style calls and function bodies in source text while ignoring comments and
 * literals, and rewrites single call arguments. Comment masking keeps every offset, so the
 * CSourceCall records from Read hold positions that Text, Argument, ReplaceArguments and Body use
 * directly on the caller's original string.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

public sealed record CSourceArgument(int Start, int Length);
public sealed record CSourceCall(string Name, int Start, int End, List<CSourceArgument> Arguments) {
    public string Text(string source) => source[Start..End];
    public string Argument(string source, int index) => CSourceCalls.MaskComments(source.Substring(Arguments[index].Start, Arguments[index].Length)).Trim();
}
public static class CSourceCalls {
    /// <summary>
    /// Each comment character becomes a space, but carriage returns and line feeds stay, so the
    /// result has the same length and lines as the input.
    /// </summary>
    public static string MaskComments(string source) {
        var chars=source.ToCharArray(); var inString=false; char quote='\0';
        for(int i=0;i<source.Length;i++) {
            if(inString) { if(source[i]=='\\')i++; else if(source[i]==quote)inString=false; continue; }
            if(source[i]=='"'||source[i]=='\'') { inString=true;quote=source[i];continue; }
            if(i+1>=source.Length||source[i]!='/'||(source[i+1]!='/'&&source[i+1]!='*'))continue;
            bool line=source[i+1]=='/'; int start=i; i+=2;
            while(i<source.Length&&(line?source[i]!='\n':i+1>=source.Length||source[i]!='*'||source[i+1]!='/'))i++;
            int end=line?i:Math.Min(source.Length,i+2);
            for(int j=start;j<end;j++) if(chars[j]!='\r'&&chars[j]!='\n') chars[j]=' ';
            i=end-1;
        }
        return new string(chars);
    }
    /// <summary>Returns C calls without comments, including multi-line invocations.</summary>
    public static List<CSourceCall> Read(string source, Func<string,bool> include) {
        var masked=MaskComments(source);
        // Literals are blanked only for pattern matching, so a quoted "f(" is never taken for a
        // call; argument scanning below still reads masked, where literals remain.
        var scan=Regex.Replace(masked,"\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'",m=>new string(' ',m.Length));
        var calls=new List<CSourceCall>();
        foreach(Match m in Regex.Matches(scan,@"\b[A-Za-z_]\w*\s*\(")) {
            var name=Regex.Match(m.Value,@"\w+").Value; if(!include(name))continue;
            int line=masked.LastIndexOf('\n',m.Index)+1;
            // A match on a line starting with # is skipped, so a macro definition such as #define
            // AREA(x) is not reported as a call.
            if(masked.Substring(line,m.Index-line).TrimStart().StartsWith('#'))continue;
            int start=m.Index+m.Length-1+1,depth=1; bool text=false; char q='\0';
            var args=new List<CSourceArgument>();
            for(int i=start;i<masked.Length;i++) {
                char ch=masked[i]; if(text){if(ch=='\\')i++;else if(ch==q)text=false;continue;}
                if(ch=='"'||ch=='\''){text=true;q=ch;continue;}
                if(ch=='(')depth++; if(ch==')')depth--;
                // A top-level comma or the closing parenthesis ends an argument; "()" yields no
                // arguments, while "( )" yields one whitespace argument.
                if((ch==','&&depth==1)||depth==0) { if(depth!=0||i>start||args.Count>0) args.Add(new(start,i-start)); start=i+1; }
                if(depth==0) { calls.Add(new(name,m.Index,i+1,args)); break; }
            }
        }
        return calls;
    }
    public static string ReplaceArguments(string source, CSourceCall call, Dictionary<int,string> replacements) {
        var sb=new StringBuilder(call.Text(source));
        // Replacing from the highest argument index down keeps the offsets of lower arguments
        // valid as text lengths change.
        foreach(var pair in replacements.OrderByDescending(p=>p.Key)) {
            var arg=call.Arguments[pair.Key]; var m=Regex.Match(MaskComments(source.Substring(arg.Start,arg.Length)),@"\S[\s\S]*\S|\S");
            if(!m.Success)throw new InvalidDataException("Empty argument in "+call.Name);
            // For a call "F(a, b)" starting at 10, argument 1 starts at 14 as " b" and its trimmed
            // match is at 1, so rel is 5, the b in the call text, and the space before it is kept.
            int rel=arg.Start-call.Start+m.Index; sb.Remove(rel,m.Length).Insert(rel,pair.Value);
        }
        return sb.ToString();
    }
}
internal static class CSourceFunctions {
    /// <summary>Returns the start (inclusive) and end (exclusive) offsets of one named function's body, ignoring braces in comments and strings.</summary>
    public static (int Start, int End) Body(string active, string name) {
        var masked=CSourceCalls.MaskComments(active);
        var scan=Regex.Replace(masked,"\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'",m=>new string(' ',m.Length));
        foreach(var call in CSourceCalls.Read(active,n=>n==name)) {
            int open=call.End; while(open<scan.Length&&char.IsWhiteSpace(scan[open]))open++;
            // A name followed by anything but an opening brace, such as a prototype's semicolon,
            // is passed over.
            if(open>=scan.Length||scan[open]!='{')continue;
            int depth=1,i=open+1;
            // Braces are counted in the fully blanked text; i stops on the matching closing brace,
            // so the returned end excludes it.
            while(i<scan.Length&&depth>0){if(scan[i]=='{')depth++;if(scan[i]=='}')depth--;if(depth>0)i++;}
            if(depth!=0)throw new InvalidDataException("unbalanced function: "+name);
            return(open+1,i);
        }
        throw new InvalidDataException("source function not found: "+name);
    }
}
