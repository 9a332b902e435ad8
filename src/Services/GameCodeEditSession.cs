/*
 * Turns blocks of one C function into editable fields and builds new source text for field
 * updates, removals and insertions. The constructor reads the block tree and locates the function.
 * It also keeps a masked copy of the source with comments and literals blanked, so scans for
 * whitespace, braces and labels skip their contents. Edits on a selected block first pass Editable
 * and then splice text through Replace. Every edit returns a new whole-source string and leaves
 * Source unchanged.
 */
using System.IO;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;
namespace Sm64DecompLevelViewer.Services;
/// <summary>Structured text edits for imported, unprotected game-code statements.</summary>
public sealed class GameCodeEditSession
{
 /// <summary>
 /// Splits a whole statement into left side, operator and right side. The lazy left group stops at
 /// the first operator, and lookarounds stop the plain = from matching inside ==, !=, &lt;= or
 /// &gt;=. Example: "x += y;" gives left x, op += and right y.
 /// </summary>
 static readonly Regex Assignment=new("^(?<left>[\\s\\S]*?)\\s*(?<op>\\+=|-=|\\*=|/=|%=|&=|\\|=|\\^=|(?<![=!<>])=(?!=))\\s*(?<right>[\\s\\S]*?)\\s*;\\s*$");
 /// <summary>
 /// Matches one scalar local: optional qualifiers, a built-in or fixed-width scalar type, one
 /// identifier and an optional initializer. "s16 timer = 0;" matches with value 0, while "s16 *p;"
 /// does not.
 /// </summary>
 static readonly Regex Declaration=new("^(?<type>(?:(?:static|const|volatile|unsigned|signed)\\s+)*(?:int|float|double|char|short|long|s8|u8|s16|u16|s32|u32|s64|u64|f32|f64))\\s+(?<name>[A-Za-z_]\\w*)\\s*(?:=\\s*(?<value>[\\s\\S]*?))?\\s*;\\s*$");
 /// <summary>
 /// target gives the function body start for function-start insertion. masked is the blanked source
 /// used for offset scans.
 /// </summary>
 readonly SourceFunctionTarget target;string masked;
 /// <summary>
 /// Blocks is read once here. Find locates blocks by reference, so a block must come from this
 /// instance's tree.
 /// </summary>
 public string Source{get;}public string Function{get;}public IReadOnlyList<GameCodeBlock> Blocks{get;}
 /// <summary>
 /// Each quoted literal, escapes included, becomes spaces of the same length, so a quote, brace or
 /// semicolon inside it is not treated as code.
 /// </summary>
 internal static string Mask(string text)=>Regex.Replace(CSourceCalls.MaskComments(text),"\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'",match=>new string(' ',match.Length));
 /// <summary>
 /// Single throws when the function name is missing or occurs more than once.
 /// </summary>
 public GameCodeEditSession(string source,string function){Source=source;Function=function;Blocks=GameCodeBlocks.Read(source,function);target=SourceBlocks.Functions(source).Single(f=>f.Name==function);masked=Mask(source);}
 (IReadOnlyList<GameCodeBlock> Siblings,GameCodeBlock? Parent)Find(GameCodeBlock block) { (IReadOnlyList<GameCodeBlock> Siblings,GameCodeBlock? Parent)? Walk(IReadOnlyList<GameCodeBlock> list,GameCodeBlock? parent){if(list.Any(b=>(object)b==(object)block))return(list,parent);foreach(var child in list){var r=Walk(child.Children,child);if(r!=null)return r;}return null;} return Walk(Blocks,null)??throw new InvalidDataException("The selected block is stale. Refresh the game-code view."); }
 /// <summary>
 /// Returns the first non-whitespace offset, or End for a blank block. Edits start here so the
 /// leading indentation is kept.
 /// </summary>
 int Token(GameCodeBlock block){int p=block.Start;while(p<block.End&&char.IsWhiteSpace(masked[p]))p++;return p;}
 bool Managed(int start,int end){foreach(Match begin in Regex.Matches(Source,"/\\* LANNERIX_BLOCKS_BEGIN \\w+ \\*/")){int finish=Source.IndexOf("/* LANNERIX_BLOCKS_END ",begin.Index,StringComparison.Ordinal);if(finish<0)finish=Source.Length;else{int close=Source.IndexOf("*/",finish,StringComparison.Ordinal);finish=close<0?Source.Length:close+2;}if(start<finish&&end>begin.Index)return true;}return false;}
 /// <summary>
 /// Find throws for a block not in this tree. Source and case blocks, generated regions and any #
 /// outside comments and literals are refused. The label scan ignores default: and ::, but rejects
 /// a line like "loop:".
 /// </summary>
 void Editable(GameCodeBlock block){Find(block);if(block.Kind is"source"or"case"||Managed(Token(block),block.End)||block.Text(masked).Contains('#'))throw new InvalidDataException("This source, label, regional, or generated-hook block is protected. Use Source text, or My block program for generated hooks.");var t=masked;int p=Token(block);if(Regex.IsMatch(t.Substring(p,block.End-p),"(?m)^\\s*(?!default\\b)\\w+\\s*:(?!:)"))throw new InvalidDataException("Statements with labels require source-text editing.");}
 (int Value,int End)Header(GameCodeBlock block) { string kind=block.Kind=="do"?"while":block.Kind; var hits=CSourceCalls.Read(Source.Substring(block.Start,block.End-block.Start),n=>n==kind); var c=block.Kind=="do"?hits.LastOrDefault():hits.FirstOrDefault(); if(c==null)throw new InvalidDataException("Control header could not be resolved"); return(Source.IndexOf('(',block.Start+c.Start,c.End-c.Start)+1,block.Start+c.End-1);}
 /// <summary>
 /// For "a, b" this returns true, but false for "f(a, b)" or "{1, 2}", because only commas at
 /// bracket depth zero count.
 /// </summary>
 static bool TopLevelComma(string expression){string text=Mask(expression);int d=0;foreach(char c in text){if(c is '('or'['or'{')d++;if(c is ')'or']'or'}')d--;if(c==','&&d==0)return true;}return false;}
 /// <summary>
 /// Returns null rather than throwing for protected blocks. For control blocks the first field is
 /// the text inside the header parentheses; for do it is the trailing while condition.
 /// </summary>
 public GameCodeFields? Fields(GameCodeBlock block){try{Editable(block);}catch(InvalidDataException){return null;}int s=Token(block);string raw=Source[s..block.End];if(block.Kind is"if"or"while"or"for"or"switch"or"do"){var (valueStart,valueEnd)=Header(block);return new(Source[valueStart..valueEnd].Trim(),"","",false,false,block.Kind=="for"?"For header: initializer; condition; step. Keep declarations outside the loop header for IDO.":"Edit this condition or switch expression. The body stays unchanged.");}
 // Offered only when the statement has no comment and a trial Set block generates, so text
 // SourceBlocks would reject is never shown as editable.
 if(block.Kind=="assignment"){var m=Assignment.Match(raw);if(m.Success&&!raw.Contains("/*")&&!raw.Contains("//")){try{SourceBlocks.Generate(new[]{new SourceCodeBlock{Kind=SourceBlockKind.Set,First=m.Groups["left"].Value.Trim(),Second=m.Groups["right"].Value.Trim()}});}catch(InvalidDataException){return null;}return new(m.Groups["left"].Value.Trim(),m.Groups["right"].Value.Trim(),"",true,false,"Edit the destination and value. The existing assignment operator is retained.");}}
 // Only a statement that is exactly one call plus ";" qualifies. The second field is the raw text
 // between the first "(" and the call's closing parenthesis.
 if(block.Kind=="call"){var call=CSourceCalls.Read(raw,_=>true).FirstOrDefault();if(call!=null&&call.Start==0&&raw[call.End..].Trim()==";")return new(call.Name,raw[(raw.IndexOf('(')+1)..(call.End-1)],"",true,false,"Function name and comma-separated arguments. Existing code outside this call is preserved.");}
 // Requires a regex match, no comment and a single initializer without a top-level comma.
 if(block.Kind=="declaration"){var m=Declaration.Match(raw);if(m.Success&&!TopLevelComma(m.Groups["value"].Value)&&!raw.Contains("/*")&&!raw.Contains("//"))return new(m.Groups["name"].Value,m.Groups["value"].Value,m.Groups["type"].Value,true,true,"Single scalar local declaration. Array, pointer, compound, and macro declarations stay protected.");}
 // raw[6..] drops "return". For "return;" the field trims to empty.
 if(block.Kind=="flow"&&Regex.IsMatch(raw,"^return\\b"))return new(raw[6..].Trim().TrimEnd(';').Trim(),"","",false,false,"Return expression; leave empty for return without a value.");
 return null;}
 /// <summary>
 /// If the new text calls sins or coss and math_util.h is not included, the include is prepended
 /// with the file's line ending. This shifts all later offsets, so the result is only useful as new
 /// source.
 /// </summary>
 string Replace(int start,int length,string text){string result=Source[..start]+text+Source[(start+length)..];if(CSourceCalls.Read(text,n=>n is"sins"or"coss").Count>0&&!Regex.IsMatch(result,"#\\s*include\\s*[<\"]engine/math_util\\.h[>\"]"))result="#include \"engine/math_util.h\""+(Source.Contains("\r\n")?"\r\n":"\n")+result;return result;}
 /// <summary>
 /// Returns Source unchanged when all fields match. A for header is split at the two semicolons
 /// outside parentheses and brackets, and each part is validated. An initializer that starts with a
 /// type or qualifier, or looks like "T x =", is refused. Only the trimmed header text is replaced,
 /// so spacing inside the parentheses stays.
 /// </summary>
 public string Update(GameCodeBlock block,string first,string second,string dataType) { Editable(block);var f=Fields(block)??throw new InvalidDataException("This block does not have supported editable fields");if(f.First==first&&f.Second==second&&f.DataType==dataType)return Source;int s=Token(block);string raw=Source[s..block.End];if(block.Kind is"if"or"while"or"for"or"switch"or"do") { if(block.Kind=="for"){string scan=Mask(first);int d=0;List<int>cuts=new();for(int i=0;i<scan.Length;i++){if(scan[i]is'('or'[')d++;if(scan[i]is')'or']')d--;if(scan[i]==';'&&d==0)cuts.Add(i);}if(cuts.Count!=2)throw new InvalidDataException("A for header needs initializer; condition; step");var loopParts=new[]{first[..cuts[0]],first[(cuts[0]+1)..cuts[1]],first[(cuts[1]+1)..]};foreach(var p in loopParts)SourceBlocks.Expression(p,true);if(Regex.IsMatch(loopParts[0].Trim(),"^(?:int|float|double|char|short|long|s8|u8|s16|u16|s32|u32|s64|u64|f32|f64|unsigned|signed|const|volatile|static|struct|union|enum)\\b|^[A-Za-z_]\\w*\\s+\\**\\s*[A-Za-z_]\\w*\\s*=")) throw new InvalidDataException("Declare loop variables before statements for IDO compatibility");} else SourceBlocks.Expression(first,false); var (valueStart,valueEnd)=Header(block);var text=Source[valueStart..valueEnd];int lead=text.Length-text.TrimStart().Length,tail=text.Length-text.TrimEnd().Length;return Replace(valueStart+lead,text.Length-lead-tail,first.Trim());}
 // The right group is replaced before the left, so the left group's earlier index is still valid.
 // The operator and spacing between the groups stay as they were.
 if(block.Kind=="assignment"){SourceBlocks.Generate(new[]{new SourceCodeBlock{Kind=SourceBlockKind.Set,First=first,Second=second}});var m=Assignment.Match(raw);var replacement=raw;foreach(var item in new(string Name,string Value)[]{("right",second.Trim()),("left",first.Trim())}){var g=m.Groups[item.Name];replacement=replacement.Remove(g.Index,g.Length).Insert(g.Index,item.Value);}return Replace(s,block.End-s,replacement);}
 // Rebuilds the call as new name, then original text up to and including "(", then new arguments,
 // then the rest from the closing ")". Example: foo(a); with bar and "b, c" becomes bar(b, c);.
 if(block.Kind=="call"){SourceBlocks.Generate(new[]{new SourceCodeBlock{Kind=SourceBlockKind.Call,First=first,Second=second}});var c=CSourceCalls.Read(raw,_=>true).First();int open=raw.IndexOf('(');return Replace(s,block.End-s,first+raw[c.Name.Length..(open+1)]+second+raw[(c.End-1)..]);}
 // The type and name are checked as a bare declaration. A Declare block with int and 0 then
 // validates the name. An empty initializer writes "T name;".
 if(block.Kind=="declaration"){if(!Declaration.IsMatch(dataType+" "+first+";"))throw new InvalidDataException("Use a scalar C89 declaration type and variable name");SourceBlocks.Generate(new[]{new SourceCodeBlock{Kind=SourceBlockKind.Declare,First=first,Second="0",DataType="int"}});if(second.Trim().Length>0)SourceBlocks.Expression(second,false);if(TopLevelComma(second))throw new InvalidDataException("Use one initializer expression; multiple declarations require source-text editing");return Replace(s,block.End-s,dataType+" "+first+(second.Trim().Length>0?" = "+second.Trim():"")+";");}
 // Only return flow blocks reach here. An empty expression writes "return;".
 SourceBlocks.Expression(first,true);return Replace(s,block.End-s,"return"+(first.Trim().Length>0?" "+first.Trim():"")+";");}
 (int Start,int End,bool Braced)Body(GameCodeBlock block) { int p=Token(block);if(block.Kind is"if"or"while"or"for"or"switch")p=Header(block).End+1;else if(block.Kind=="else")p+=4;else if(block.Kind=="do")p+=2;else if(block.Kind!="scope")throw new InvalidDataException("Select a control or scope block for inside insertion");while(p<block.End&&char.IsWhiteSpace(masked[p]))p++;if(p<block.End&&masked[p]=='{'){int depth=1,q=p+1;for(;q<block.End;q++){if(masked[q]=='{')depth++;if(masked[q]=='}'&&--depth==0)break;}if(q>=block.End)throw new InvalidDataException("The body boundary is unresolved");return(p+1,q,true);}var child=block.Children.FirstOrDefault(c=>c.Kind!="else")??throw new InvalidDataException("The unbraced body is unresolved");return(child.Start,child.End,false);}
 /// <summary>
 /// Removing the only statement of an unbraced if, else, while, for or do body leaves "{}" so the
 /// control keeps a body. Otherwise the text from the first token to End is deleted.
 /// </summary>
 public string Remove(GameCodeBlock block) { Editable(block);var (_,parent)=Find(block);int s=Token(block);if(parent is{Kind:"if"or"else"or"while"or"for"or"do"}&&!Body(parent).Braced&&block.Kind!="else")return Replace(s,block.End-s,"{}"); return Replace(s,block.End-s,"");}
 /// <summary>
 /// A lone Else block is appended after the selected if's end, but only if that if has no else
 /// child. Line endings follow the file.
 /// </summary>
 public string Insert(GameCodeBlock? selected,IReadOnlyList<SourceCodeBlock> blocks,string placement) { if(blocks.Count==1&&blocks[0].Kind==SourceBlockKind.Else){if(selected==null||selected.Kind!="if"||selected.Children.Any(c=>c.Kind=="else"))throw new InvalidDataException("Select an if block without an else branch first");Editable(selected);string b=" else {\n"+SourceBlocks.Generate(blocks[0].Children)+"    }";return Replace(selected.End,0,Source.Contains("\r\n")?b.Replace("\n","\r\n"):b);}
 // Statements are wrapped in their own braces. A single Declare is written bare as "T name =
 // value;" so it belongs to the enclosing scope.
 string generated=SourceBlocks.Generate(blocks);if(blocks.Count==0)throw new InvalidDataException("Add a block first");string nl=Source.Contains("\r\n")?"\r\n":"\n";bool declaration=blocks.Count==1&&blocks[0].Kind==SourceBlockKind.Declare;string snippet=("\n    {\n"+generated+"    }\n").Replace("\n",nl);if(declaration)snippet=("\n    "+blocks[0].DataType+" "+blocks[0].First+" = "+blocks[0].Second+";\n").Replace("\n",nl);
 // Inserts after the leading run of declarations and blank blocks. A leading source block is
 // refused. This path runs without Editable, so selected may be null.
 if(placement=="function start"||selected==null){int p=target.BodyStart;foreach(var b in Blocks){if(b.Kind=="declaration"||string.IsNullOrWhiteSpace(b.Text(Source)))p=b.End;else if(b.Kind=="source")throw new InvalidDataException("Choose an explicit insertion point after local declarations; the function begins with unsupported source");else break;}return Replace(p,0,snippet);}Editable(selected);
 // In a braced body, statements go before the closing brace and declarations after the leading
 // declarations. An unbraced body is wrapped in braces, with the snippet before or after the
 // existing statement.
 if(placement=="inside selected"){var body=Body(selected);if(body.Braced){int at=body.End;if(declaration){at=body.Start;foreach(var child in selected.Children.Where(c=>c.Kind!="else")){if(child.Kind!="declaration"&&!string.IsNullOrWhiteSpace(child.Text(Source)))break;at=child.End;}}return Replace(at,0,snippet);}int end=body.End-body.Start;return Replace(body.Start,end," {"+(declaration?snippet:"")+Source[body.Start..body.End]+(!declaration?snippet:"")+"    }");}
 // An unbraced control body is wrapped in braces, so both statements stay under that control. A
 // declaration may only go before it.
 if(placement!="before selected"&&placement!="after selected")throw new InvalidDataException("Choose an insertion position");var info=Find(selected);if(selected.Kind=="else")throw new InvalidDataException("Insert inside an else block, or beside the whole if block");var parent=info.Parent;if(parent is{Kind:"if"or"else"or"while"or"for"or"do"}&&!Body(parent).Braced){if(declaration&&placement=="after selected")throw new InvalidDataException("Insert local declarations before statements");return Replace(selected.Start,selected.Length," {"+(placement=="before selected"?snippet:"")+selected.Text(Source)+(placement=="after selected"?snippet:"")+"    }");}
 // position is the sibling index the snippet will take.
 var siblings=info.Siblings;int index=siblings.Select((b,i)=>(object)b==(object)selected?i:-1).Single(i=>i>=0);int position=placement=="before selected"?index:index+1;
 // Keeps declarations before statements. With siblings [decl, call], a statement before call is
 // accepted, but before decl it is refused.
 if(declaration&&siblings.Take(position).Any(b=>b.Kind!="declaration"&&!string.IsNullOrWhiteSpace(b.Text(Source))))throw new InvalidDataException("Insert local declarations before statements; use function start or inside selected");if(!declaration&&siblings.Skip(position).Any(b=>b.Kind=="declaration"))throw new InvalidDataException("Insert executable blocks after all local declarations in this scope for IDO compatibility");return Replace(placement=="before selected"?selected.Start:selected.End,0,snippet);}
}
