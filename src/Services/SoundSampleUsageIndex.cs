/*
 * Classifies each sound sample as used, possibly used or unused for one game region by combining
 * sound bank JSON with a gameplay note trace. Build reads the bank files and resolves their
 * version conditionals for the region. It then records which instrument fields reference each
 * sample and maps every traced note to a sample through SampleForNote, filing the note's evidence
 * under certain or possible use. Describe turns a sample file path into the same bank-relative key
 * and reports the strongest classification it finds. Recorded errors or incomplete banks turn an
 * otherwise unused verdict into unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Sm64DecompLevelViewer.Services
{
    public sealed class SoundSampleUsageIndex
    {
        /// <summary>
        /// Absolute path of sound/samples; Describe makes sample paths relative to it.
        /// </summary>
        readonly string _samplesRoot;
        readonly string _region;
        /// <summary>
        /// Maps a "sample_bank/name" key to labels of the instrument fields that reference it.
        /// </summary>
        readonly Dictionary<string,List<string>> _references=new(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _errors=new();
        /// <summary>
        /// Holds each bank's JSON after conditional resolution, keyed by file name without
        /// extension; SampleForNote looks notes up here.
        /// </summary>
        readonly Dictionary<string,JsonElement> _banks=new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a sample key to evidence from notes the trace marks certain; _possible holds the
        /// same for uncertain notes.
        /// </summary>
        readonly Dictionary<string,List<string>> _used=new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string,List<string>> _possible=new(StringComparer.OrdinalIgnoreCase);
        SampleGameplayUsage _gameplay=new();
        SoundSampleUsageIndex(string root,string region)
        {
            _samplesRoot=Path.GetFullPath(Path.Combine(root,"sound","samples"));
            _region=region;
        }
        /// <summary>
        /// Reads every sound bank for the region, records which instruments reference which
        /// samples, traces gameplay notes and sorts the samples they select into used (certain)
        /// and possible. Failures become analysis gaps instead of exceptions.
        /// </summary>
        public static SoundSampleUsageIndex Build(string root,string region)
        {
            // The region becomes the define tested by conditionals, e.g. region "us" gives
            // VERSION_US.
            var index=new SoundSampleUsageIndex(root,region);var define="VERSION_"+region.ToUpperInvariant();
            try
            {
                // Bank files are processed in ordinal name order, so reference lists come out in a
                // stable order.
                foreach(var path in Directory.EnumerateFiles(Path.Combine(root,"sound","sound_banks"),"*.json").Order(StringComparer.Ordinal))
                {
                    var name=Path.GetFileNameWithoutExtension(path);
                    try
                    {
                        using var doc=JsonDocument.Parse(File.ReadAllText(path));
                        // The bank is stored before its instruments are read, so it stays
                        // available to SampleForNote even if reading an instrument throws.
                        var bank=Resolve(doc.RootElement,define);index._banks[name]=bank;
                        var sampleBank=bank.GetProperty("sample_bank").GetString();
                        foreach(var instrument in bank.GetProperty("instruments").EnumerateObject())
                        {
                            // Percussion is an array, and each drum is labelled by its position,
                            // e.g. "name.json / percussion[3]"; other instruments are labelled by
                            // their property name.
                            if(instrument.Name=="percussion"){int i=0;foreach(var drum in instrument.Value.EnumerateArray())index.AddInstrument(drum,sampleBank,name+".json / percussion["+i+++"]");}
                            else index.AddInstrument(instrument.Value,sampleBank,name+".json / "+instrument.Name);
                        }
                    }
                    catch(Exception ex) when(ex is IOException or JsonException or InvalidOperationException or KeyNotFoundException){index._errors.Add(name+".json: "+ex.Message);}
                }
                // The gameplay trace runs only after every bank is loaded, because note resolution
                // reads _banks.
                index._gameplay=SampleGameplayUsage.Scan(root,region);
                foreach(var note in index._gameplay.Notes)
                {
                    try
                    {
                        var sample=index.SampleForNote(note);if(sample==null)continue;
                        // A sample can land in both maps; Describe checks _used first, so certain
                        // use wins.
                        var target=note.Certain?index._used:index._possible;
                        if(!target.TryGetValue(sample,out var list))target[sample]=list=new();
                        list.Add(note.Evidence);
                    }
                    catch(Exception ex) when(ex is IOException or InvalidOperationException or KeyNotFoundException or IndexOutOfRangeException){index._errors.Add(note.Evidence+": "+ex.Message);}
                }
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){index._errors.Add(ex.Message);}
            return index;
        }
        public SoundSampleUsage Describe(string samplePath)
        {
            // The path is made relative to the samples root, the extension is dropped and
            // separators become '/', e.g. <samplesRoot>/bank_x/03.aiff becomes "bank_x/03".
            var key=Path.ChangeExtension(Path.GetRelativePath(_samplesRoot,Path.GetFullPath(samplePath)),null).Replace('\\','/');
            _references.TryGetValue(key,out var refs);
            var detail=refs==null?"no bank references":"bank references:\n"+string.Join("\n",refs.Distinct());
            var region="region: "+_region+"\n";
            // Verdicts are tried in order: traced certain use, then possible paths, then any
            // analysis gap; only when none applies is the sample called unused. The last argument
            // is a hex display colour.
            if(_used.TryGetValue(key,out var used)) return new SoundSampleUsage("used (game script trace)",
                region+"notes selecting this sample:\n"+string.Join("\n",used)+"\n\n"+detail+
                "\n\nsource analysis, not a recorded playthrough. the listed game source requests the sequence or sound, and traced notes select this sample.","#8ED49A");
            // Build errors and the trace's global problems are attached to every sample's verdict;
            // at most eight distinct issues are shown.
            var globalIssues=_errors.Concat(_gameplay.GlobalProblems).ToList();
            // Reference text starts with the bank file name (Build writes it so), and the part
            // before ".json" picks the bank whose incomplete trace applies to this sample.
            if(refs!=null) foreach(var bank in refs.Select(r=>r[..r.IndexOf(".json",StringComparison.Ordinal)]).Distinct())
                if(_gameplay.IncompleteBanks.TryGetValue(bank,out var missing)) globalIssues.AddRange(missing);
            if(_possible.TryGetValue(key,out var possible)) return new SoundSampleUsage("unconfirmed",
                region+"possible note paths:\n"+string.Join("\n",possible)+"\n\nthese paths have an unresolved gameplay trigger, runtime branch or dynamic script state. this sample is not classified as unused.\n\n"+detail+
                (globalIssues.Count>0?"\n\nanalysis gaps:\n"+string.Join("\n",globalIssues.Distinct().Take(8)):""),"#DCDCAA");
            if(globalIssues.Count>0) return new SoundSampleUsage("unconfirmed",
                region+"usage analysis incomplete:\n"+string.Join("\n",globalIssues.Distinct().Take(8))+"\n\n"+detail+"\n\nunused status cannot be established.","#DCDCAA");
            return new SoundSampleUsage("unused (no game note path)",
                region+(refs==null?"no sound bank references this sample.":
                "no traced sequence or sound effect note selects this sample, including possible sound effect dispatch entries. bank membership alone does not count as use.")+"\n\n"+detail+
                "\n\nthis conclusion applies to the selected region and the standard audio scripts in this project. it does not establish the historical reason the sample remains.","#CE9178");
        }
        /// <summary>
        /// Maps a traced note to a sample key, or returns null when the note selects nothing.
        /// Instrument 127 selects a drum by pitch, clamped to the last drum; any instrument at or
        /// above 128 yields null.
        /// </summary>
        string SampleForNote(GameplaySampleNote note)
        {
            if(note.Instrument>=128)return null;
            var bank=_banks[note.Bank];var instruments=bank.GetProperty("instruments");JsonElement selected;
            if(note.Instrument==127){var percussion=instruments.GetProperty("percussion");if(percussion.GetArrayLength()==0)return null;selected=percussion[Math.Min(note.Pitch,percussion.GetArrayLength()-1)];}
            else{var list=bank.GetProperty("instrument_list").EnumerateArray().Where(n=>n.ValueKind!=JsonValueKind.String||!instruments.TryGetProperty(n.GetString(),out var inst)||
                !inst.TryGetProperty("ifdef",out var guard)||guard.EnumerateArray().Any(c=>c.GetString()=="VERSION_"+_region.ToUpperInvariant())).ToArray();if(list.Length==0)return null;
            // The index is clamped to the end of the filtered list, then moves back past null
            // slots. Example: list [a, null, b] maps instrument 5 to b and instrument 1 to a; a
            // list of only nulls gives null.
            int found=Math.Min(note.Instrument,list.Length-1);while(found>=0&&list[found].ValueKind==JsonValueKind.Null)found--;if(found<0)return null;
            selected=instruments.GetProperty(list[found].GetString());}
            if(selected.ValueKind==JsonValueKind.Null)return null;
            // Missing range bounds default to 0 and 127, so such an instrument always uses
            // "sound".
            int low=selected.TryGetProperty("normal_range_lo",out var lo)?lo.GetInt32():0,high=selected.TryGetProperty("normal_range_hi",out var hi)?hi.GetInt32():127;
            // Example: with normal_range_lo 40, pitch 30 picks sound_lo; with normal_range_hi 80,
            // pitch 90 picks sound_hi; percussion always uses sound.
            string property=note.Instrument!=127&&note.Pitch<low?"sound_lo":note.Instrument!=127&&note.Pitch>high?"sound_hi":"sound";
            // A sound field is either a plain sample name or an object whose "sample" property
            // holds the name.
            var sample=selected.GetProperty(property);string name=sample.ValueKind==JsonValueKind.String?sample.GetString():sample.GetProperty("sample").GetString();
            if(string.IsNullOrEmpty(name))throw new InvalidDataException("note has unresolved sample assignment");
            return (bank.GetProperty("sample_bank").GetString()+"/"+name).Replace('\\','/');
        }
        /// <summary>
        /// Records a reference for each present, non-null sound field of one instrument, labelled
        /// with its source and field name. Null slots and instruments whose ifdef omits this region
        /// are skipped; an instrument without a sound field throws.
        /// </summary>
        void AddInstrument(JsonElement instrument,string sampleBank,string source)
        {
            if(instrument.ValueKind==JsonValueKind.Null)return;
            if(instrument.ValueKind==JsonValueKind.Object && instrument.TryGetProperty("ifdef",out var ifdef) &&
                !ifdef.EnumerateArray().Any(c=>c.GetString()=="VERSION_"+_region.ToUpperInvariant()))return;
            if(!instrument.TryGetProperty("sound",out var sound))throw new InvalidDataException("instrument has no sound assignment");
            foreach(var prop in new[]{"sound_lo","sound","sound_hi"})
            {
                if(!instrument.TryGetProperty(prop,out var value) || value.ValueKind==JsonValueKind.Null) continue;
                string name=value.ValueKind==JsonValueKind.String?value.GetString():value.GetProperty("sample").GetString();
                if(string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("empty sample reference");
                var key=(sampleBank+"/"+name).Replace('\\','/');
                if(!_references.TryGetValue(key,out var list)) _references[key]=list=new();
                list.Add(source+" / "+prop);
            }
        }
        /// <summary>
        /// Rewrites the element with every ifdef/then/else object replaced by its chosen branch.
        /// The result is cloned because the parsed document is disposed on return.
        /// </summary>
        static JsonElement Resolve(JsonElement value,string define)
        {
            using var output=new MemoryStream();using(var writer=new Utf8JsonWriter(output))Write(value,define,writer);
            using var doc=JsonDocument.Parse(output.ToArray());return doc.RootElement.Clone();
        }
        static void Write(JsonElement value,string define,Utf8JsonWriter writer)
        {
            // Only objects carrying all three of ifdef, then and else are treated as conditionals;
            // an object with only ifdef is copied as it is and filtered later. Example:
            // {"ifdef":["VERSION_US"],"then":1,"else":2} becomes 1 for VERSION_US and 2 otherwise,
            // and the chosen branch is itself resolved.
            if(value.ValueKind==JsonValueKind.Object && value.TryGetProperty("ifdef",out var ifdef) &&
                value.TryGetProperty("then",out _) && value.TryGetProperty("else",out _)){
                bool on=ifdef.EnumerateArray().Any(c=>c.GetString()==define);
                Write(value.GetProperty(on?"then":"else"),define,writer);return;}
            if(value.ValueKind==JsonValueKind.Object){writer.WriteStartObject();
                foreach(var child in value.EnumerateObject()){writer.WritePropertyName(child.Name);Write(child.Value,define,writer);}
                writer.WriteEndObject();}
            else if(value.ValueKind==JsonValueKind.Array){writer.WriteStartArray();
                foreach(var child in value.EnumerateArray())Write(child,define,writer);writer.WriteEndArray();}
            else value.WriteTo(writer);
        }
    }
}
