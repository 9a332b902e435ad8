/*
 * Loads sound bank JSON files from the project's sound/sound_banks folder and rewrites every
 * ifdef/then/else object for one version define. The result is cached per file and version until
 * the file's write time changes. Resolve turns a bank, instrument slot and pitch into a sample
 * path, tuning, pan, release rate and envelope. Inspect lists every slot and pitch range as
 * readable fields with warnings. A sequence path's folder name chooses the version, and
 * SequenceBankInspection maps a sequence to its bank ids.
 */
using System.IO;
using System.Text.Json;

namespace Sm64DecompLevelViewer.Services;

public sealed class Sm64SoundBank
{
    private string _projectRoot;
    /// <summary>
    /// Keyed by bank path plus version define; an entry is reused only while the file's last write
    /// time still equals the stored timestamp.
    /// </summary>
    private readonly Dictionary<string, (DateTime Timestamp, JsonElement Element)> _banks;
    public Sm64SoundBank(string projectRoot)
    {
        _projectRoot = projectRoot;
        _banks = new Dictionary<string, (DateTime, JsonElement)>();
    }

    /// <summary>
    /// Returns null when the bank file is absent; otherwise it searches the resolved, cached bank.
    /// </summary>
    public Sm64Instrument? Resolve(string bankId, byte instrumentId, byte pitch, string version = "us")
    {
        var path = Path.Combine(_projectRoot, "sound", "sound_banks", bankId + ".json");
        return File.Exists(path) ? ResolveFromRoot(ReadResolvedBank(bankId, version), instrumentId, pitch) : null;
    }

    private JsonElement ReadResolvedBank(string bankId, string version)
    {
        var path = Path.Combine(_projectRoot, "sound", "sound_banks", bankId + ".json");
        // Accepts short and prefixed forms alike: "us" becomes "VERSION_US" and "version_jp"
        // becomes "VERSION_JP", matching the case-sensitive comparison in WriteResolved.
        var define = version.StartsWith("VERSION_", StringComparison.OrdinalIgnoreCase) ? version.ToUpperInvariant() : "VERSION_" + version.ToUpperInvariant();
        var key = path + "|" + define;
        var stamp = File.GetLastWriteTimeUtc(path);
        if (_banks.TryGetValue(key, out var cached) && cached.Timestamp == stamp) return cached.Element;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        using var stream = new MemoryStream();
        // The writer has its own block so that disposing it flushes its output before the stream's
        // bytes are read.
        using (var writer = new Utf8JsonWriter(stream)) WriteResolved(document.RootElement, define, writer);
        using var resolved = JsonDocument.Parse(stream.ToArray());
        // Clone detaches the root from the resolved document, which is disposed when this method
        // returns, so the cached element stays usable.
        cached = (stamp, resolved.RootElement.Clone());
        _banks[key] = cached;
        return cached.Element;
    }
    /// <summary>
    /// Instrument 127 selects the percussion array, taken from instruments or else the root, and
    /// indexes it by pitch clamped to the last drum: pitch 70 with 40 drums picks drum 39. Other
    /// ids go through instrument_list to a named instrument. Pitches below normal_range_lo use
    /// sound_lo, pitches above normal_range_hi use sound_hi, and percussion always uses sound. A
    /// sound is either a sample name or an object with sample and tuning. The sample is looked up
    /// in the sample_bank folder, then in instruments. Pan is read only for percussion and clamped
    /// to 0..127.
    /// </summary>
    private Sm64Instrument? ResolveFromRoot(JsonElement root, byte instrumentId, byte pitch) { if (!root.TryGetProperty("instruments", out var instrumentsObject)) return null; var percussion = instrumentId == 127; JsonElement? instrument = null; if (percussion) { if (!instrumentsObject.TryGetProperty("percussion", out var drums) && !root.TryGetProperty("percussion", out drums)) return null; if (drums.ValueKind != JsonValueKind.Array || drums.GetArrayLength() == 0) return null; instrument = drums[Math.Min(pitch, drums.GetArrayLength() - 1)]; } else { if (!root.TryGetProperty("instrument_list", out var instrumentList) || instrumentId >= instrumentList.GetArrayLength()) return null; if (instrumentList[instrumentId].ValueKind != JsonValueKind.String || !instrumentsObject.TryGetProperty(instrumentList[instrumentId].GetString()!, out var selected)) return null; instrument = selected; } if (instrument is not { ValueKind: JsonValueKind.Object } selectedInstrument) return null; var low = selectedInstrument.TryGetProperty("normal_range_lo", out var lowElement) ? lowElement.GetInt32() : 0; var high = selectedInstrument.TryGetProperty("normal_range_hi", out var highElement) ? highElement.GetInt32() : 127; var key = !percussion && pitch < low ? "sound_lo" : !percussion && pitch > high ? "sound_hi" : "sound"; if (!selectedInstrument.TryGetProperty(key, out var sound) || sound.ValueKind == JsonValueKind.Null) return null; var tuning = 0.0; var sampleId = sound.ValueKind == JsonValueKind.String ? sound.GetString() : sound.TryGetProperty("sample", out var idElement) ? idElement.GetString() : null; if (sound.ValueKind == JsonValueKind.Object && sound.TryGetProperty("tuning", out var tuningElement)) tuning = tuningElement.GetDouble(); if (string.IsNullOrEmpty(sampleId)) return null; var sampleBank = "instruments"; if (root.TryGetProperty("sample_bank", out var namedBank) && namedBank.ValueKind == JsonValueKind.String) sampleBank = namedBank.GetString()!; var samplePath = Path.Combine(_projectRoot, "sound", "samples", sampleBank, sampleId + ".aiff"); if (!File.Exists(samplePath)) samplePath = Path.Combine(_projectRoot, "sound", "samples", "instruments", sampleId + ".aiff"); if (!File.Exists(samplePath)) return null; var points = new List<Sm64EnvelopePoint>(); if (selectedInstrument.TryGetProperty("envelope", out var eName) && root.TryGetProperty("envelopes", out var envelopes) && envelopes.TryGetProperty(eName.GetString()!, out var envelope)) {
            // Array items become points from their first two numbers; the strings hang and restart
            // become -1 and -3 with a second value of 0, and any other string becomes 0.
            foreach (var item in envelope.EnumerateArray()) { if (item.ValueKind == JsonValueKind.Array) points.Add(new(item[0].GetInt32(), item[1].GetInt32())); else if (item.ValueKind == JsonValueKind.String) points.Add(new(item.GetString() switch { "hang" => -1, "restart" => -3, _ => 0 }, 0)); }
        } return new(samplePath, tuning, percussion, percussion && selectedInstrument.TryGetProperty("pan", out var pan) ? (byte)Math.Clamp(pan.GetInt32(), 0, 127) : null, selectedInstrument.TryGetProperty("release_rate", out var release) ? (byte)release.GetInt32() : (byte)32, points.ToArray());
    }

    /// <summary>
    /// Reads the bank without an existence check and reports problems as entries with a Warning
    /// rather than returning null.
    /// </summary>
    public IReadOnlyList<SoundBankInspectionEntry> Inspect(string bankId, string version = "us")
    {
        var root = ReadResolvedBank(bankId, version);
        var result = new List<SoundBankInspectionEntry>();
        var path = Path.Combine(_projectRoot, "sound", "sound_banks", bankId + ".json");
        if (!root.TryGetProperty("instruments", out var instruments))return [new(-1,"unresolved","","","","","","",path,"Missing instruments object")];
        // A non-string slot is named "empty slot", so its lookup fails and leaves a default
        // element that Add reports as unresolved.
        if (root.TryGetProperty("instrument_list", out var order)) for (var i=0;i<order.GetArrayLength();i++){ var name = order[i].ValueKind==JsonValueKind.String?order[i].GetString():"empty slot"; instruments.TryGetProperty(name, out var instrument); Add(i,name,instrument); }
        if ((instruments.TryGetProperty("percussion", out var drums) || root.TryGetProperty("percussion", out drums)) && drums.ValueKind==JsonValueKind.Array) for (var i=0;i<drums.GetArrayLength();i++) Add(i,"percussion["+i+"]",drums[i],true);
        return result;
        void Add(int id,string name,JsonElement instrument,bool percussion=false) {
            if(instrument.ValueKind!=JsonValueKind.Object){result.Add(new(id,name,"","","","","","",path,"Unresolved or empty instrument slot"));return;}
            int.TryParse(Field(instrument,"normal_range_lo","0"),out var low);var high=int.TryParse(Field(instrument,"normal_range_hi","127"),out var parsedHigh)?parsedHigh:127;
            var envelope=Field(instrument,"envelope");if(root.TryGetProperty("envelopes",out var envelopes)&&envelopes.TryGetProperty(envelope,out var envelopeData))envelope+=" "+envelopeData.GetRawText();
            // A melodic instrument gives three rows: with lo 40 and hi 90 they are 0 to 39, 40 to
            // 90 and 91 to 127, and absent or null sounds are skipped. A sample missing from the
            // named bank falls back to instruments with a warning. An empty sample name overrides
            // any other warning.
            foreach(var range in percussion?new[]{("sound","drum semitone "+id)}:new[]{("sound_lo","0 to "+(low-1)),("sound","" +low+" to "+high),("sound_hi",(high+1)+" to 127")}){if(!instrument.TryGetProperty(range.Item1,out var sound)||sound.ValueKind==JsonValueKind.Null)continue;var sample=sound.ValueKind==JsonValueKind.String?sound.GetString()!:Field(sound,"sample");var bank=Field(root,"sample_bank","instruments");var full=Path.Combine(_projectRoot,"sound","samples",bank,sample+".aiff");var warning="";if(!File.Exists(full)){var fallback=Path.Combine(_projectRoot,"sound","samples","instruments",sample+".aiff");if(File.Exists(fallback)){full=fallback;warning="Using instruments sample-bank fallback";}else warning="Missing sample: "+full;}if(sample.Length==0)warning="Unresolved sample assignment";result.Add(new(id,name,range.Item2,full,Field(sound,"tuning","0 (bank default)"),Field(instrument,"pan",percussion?"unspecified":"sequence pan"),envelope,Field(instrument,"release_rate","32"),path+" / instruments / "+name+" / "+range.Item1,warning));}
        }
    }
    /// <summary>
    /// The parent folder name picks the version, so sequences/jp/x.m64 gives "jp"; any other folder
    /// name gives "us".
    /// </summary>
    public static string GetVersionForSequence(string sequencePath)=>Path.GetFileName(Path.GetDirectoryName(sequencePath)??"").ToLowerInvariant() is var version && version is "us" or "jp" or "eu" or "sh" or "cn" ? version : "us";
    private static void WriteResolved(JsonElement value,string define,Utf8JsonWriter writer){
        // An object holding ifdef, then and else is replaced by then when any ifdef entry equals
        // define exactly, and by else otherwise. The chosen branch is itself resolved, and other
        // keys in that object are dropped.
        if(value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("ifdef",out var condition)&&value.TryGetProperty("then",out var thenValue)&&value.TryGetProperty("else",out var elseValue)){WriteResolved(condition.EnumerateArray().Any(item=>item.GetString()==define)?thenValue:elseValue,define,writer);return;}
        if(value.ValueKind==JsonValueKind.Object){writer.WriteStartObject();foreach(var property in value.EnumerateObject()){writer.WritePropertyName(property.Name);WriteResolved(property.Value,define,writer);}writer.WriteEndObject();}
        else if(value.ValueKind==JsonValueKind.Array){writer.WriteStartArray();foreach(var item in value.EnumerateArray())WriteResolved(item,define,writer);writer.WriteEndArray();}
        else value.WriteTo(writer);
    }
    /// <summary>
    /// String properties come back as their text and other kinds as raw JSON; non-objects and
    /// missing keys give the fallback.
    /// </summary>
    internal static string Field(JsonElement value,string key,string fallback="")=>value.ValueKind==JsonValueKind.Object&&value.TryGetProperty(key,out var element)?element.ToString():fallback;
}

public sealed record SoundBankInspectionEntry(int Index,string Instrument,string Range,string SamplePath,string Tuning,string Pan,string Envelope,string ReleaseRate,string Source,string Warning){public string Sample=>Path.GetFileName(SamplePath);}
public static class SequenceBankInspection
{
    /// <summary>
    /// Looks up the sequence by its file name without extension and accepts either an array of bank
    /// ids or an object with a banks array. A missing key, a non-array value or a non-string id
    /// throws InvalidDataException.
    /// </summary>
    public static IReadOnlyList<string> Banks(string root,string sequence){
        using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"sound","sequences.json")));
        var key=Path.GetFileNameWithoutExtension(sequence);
        if(!document.RootElement.TryGetProperty(key,out var value))throw new InvalidDataException("Sequence has no exact mapping in sound/sequences.json: "+key);
        if(value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("banks",out var banks))value=banks;
        if(value.ValueKind!=JsonValueKind.Array)throw new InvalidDataException("Unresolved sequence bank mapping");
        return value.EnumerateArray().Select(item=>item.GetString()??throw new InvalidDataException("Unresolved bank id")).ToArray();
    }
}
