/*
 * Builds a list of background-music choices from the game's sequence enum, pairing each with a
 * sequence file. It then finds the music commands tied to one level area, plus three intro
 * cutscene cues for castle_grounds, and rewrites the sequence argument of a chosen command.
 * LoadBindings must run before Save on a path, because Read stores that file's bytes in versions.
 * Save passes those bytes to the transaction as the prior content and then replaces them with the
 * bytes it wrote.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>Reads and safely rewrites level-script background-music commands.</summary>
public sealed class LevelMusicService
{
    private readonly string root, level;
    private readonly int area;
    public IReadOnlyList<MusicSequenceChoice> Sequences { get; }
    /// <summary>
    /// Holds the baseline bytes for each path, with case-insensitive keys. Read only adds a path
    /// the first time it sees it, so a later reload keeps the older baseline; Save overwrites the
    /// entry.
    /// </summary>
    private readonly Dictionary<string, byte[]> versions = new(StringComparer.OrdinalIgnoreCase);

    public LevelMusicService(string projectRoot, string levelDirectory, int areaIndex)
    {
        root = projectRoot; level = levelDirectory; area = areaIndex;
        // When no SeqId enum is found the captured body is empty, so the loop sees one blank entry
        // and Sequences ends up empty.
        var enumText = Regex.Match(CSourceCalls.MaskComments(ActorSourceReader.Read(Path.Combine(root, "include", "seq_ids.h"))), @"enum\s+SeqId\s*\{([^}]+)\}").Groups[1].Value;
        var files = Directory.Exists(Path.Combine(root, "sound", "sequences")) ? Directory.GetFiles(Path.Combine(root, "sound", "sequences"), "*.m64", SearchOption.AllDirectories) : [];
        // Follows C enum numbering: an explicit value resets the counter and each later entry adds
        // one, so "SEQ_A = 0x10, SEQ_B" gives 0x10 and 0x11.
        int implicitId = 0;
        var found = new List<MusicSequenceChoice>();
        foreach (var raw in enumText.Split(','))
        {
            var match = Regex.Match(raw.Trim(), @"^(SEQ_\w+)(?:\s*=\s*(0x[\da-fA-F]+|\d+))?$");
            // SEQ_COUNT is skipped without advancing the counter.
            if (!match.Success || match.Groups[1].Value == "SEQ_COUNT") continue;
            if (match.Groups[2].Success) implicitId = match.Groups[2].Value.StartsWith("0x")? Convert.ToInt32(match.Groups[2].Value,16):int.Parse(match.Groups[2].Value);
            // Id 0x11 becomes the prefix "11_". Matching .m64 files in a folder named "us" are
            // preferred, then the rest in path order, and the file is null when none match.
            var prefix = implicitId.ToString("X2")+"_";
            var file = files.Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => Path.GetFileName(Path.GetDirectoryName(f))=="us").ThenBy(f=>f).FirstOrDefault();
            found.Add(new(match.Groups[1].Value, implicitId++, file!));
        }
        Sequences = found;
    }

    private string Read(string path)
    {
        var data = File.ReadAllBytes(path); versions.TryAdd(path, data);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Each AREA whose first argument, hex or decimal, equals index starts the range just after
    /// that call, while any other AREA clears it. The next END_AREA closes the range at its own
    /// start.
    /// </summary>
    private static (int Start,int End) AreaBody(string active, int index)
    {
        int start=-1;
        foreach (var call in CSourceCalls.Read(active, n=>n is "AREA"or"END_AREA"))
        {
            if (call.Name == "AREA")
            {
                var n=call.Argument(active,0); start=(n.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?Convert.ToInt32(n,16):int.Parse(n))==index ? call.End : -1;
            }
            else if (start>=0) return (start,call.Start);
        }
        throw new InvalidDataException("selected area was not found in the level script");
    }

    public IReadOnlyList<LevelMusicBinding> LoadBindings()
    {
        var bindings = new List<LevelMusicBinding>();
        var script = Path.Combine(level, "script.c");
        // Offsets are preserved, so call positions found in active also index into the raw text.
        var text = Read(script); var active = ActorSourceReader.Read(script, preserveOffsets:true, sourceText:text);
        var range = AreaBody(active, area);
        var calls = CSourceCalls.Read(active, n=>n=="SET_BACKGROUND_MUSIC").Where(c=>c.Start>=range.Start && c.End<=range.End).ToArray();
        if (calls.Length>1) throw new InvalidDataException("this area contains multiple music commands; edit its script to disambiguate");
        // An area with no music command still gets a binding, with a null expression.
        bindings.Add(new("area background music", script, null, area, calls.SingleOrDefault()?.Argument(active,1)));

        // Missing files, functions that cannot be found, and bodies without exactly one
        // SEQUENCE_ARGS call are all skipped quietly.
        if (Path.GetFileName(level) == "castle_grounds")
        {
            foreach (var (name, relative, function) in new[]{("peach intro message", "camera.c", "cutscene_intro_peach_play_message_music"), ("lakitu intro flight", "camera.c", "cutscene_intro_peach_play_lakitu_flying_music"), ("lakitu dialog music", "behaviors/camera_lakitu.inc.c", "camera_lakitu_intro_act_show_dialog")})
            {
                var path = Path.Combine(root, "src", "game", relative);
                if (!File.Exists(path)) continue;
                text = Read(path); active = ActorSourceReader.Read(path, preserveOffsets:true, sourceText:text);
                try
                {
                    var body = CSourceFunctions.Body(active, function);
                    var eventCalls = CSourceCalls.Read(active, n=>n=="SEQUENCE_ARGS").Where(c=>c.Start>=body.Start && c.End<=body.End).ToArray();
                    if (eventCalls.Length==1) bindings.Add(new(name, path, function, area, eventCalls[0].Argument(active,1)));
                }
                catch (InvalidDataException) { }
            }
        }
        return bindings;
    }

    /// <summary>
    /// Word boundaries stop SEQ_A from matching inside SEQ_AB. If several symbols appear, the
    /// earliest one in enum order wins.
    /// </summary>
    public MusicSequenceChoice? Resolve(string? expression) => expression is not null ? Sequences.FirstOrDefault(s=>Regex.IsMatch(expression, @"\b"+Regex.Escape(s.Symbol)+@"\b")) : null;

    public void Save(LevelMusicBinding binding, MusicSequenceChoice sequence)
    {
        if (!Sequences.Contains(sequence)) throw new InvalidDataException("select a sequence defined by this game build");
        var text = File.ReadAllText(binding.Path); var active = ActorSourceReader.Read(binding.Path, preserveOffsets:true, sourceText:text);
        CSourceCall? call;
        if (binding.Function is null)
        {
            var range=AreaBody(active,binding.Area);
            var calls=CSourceCalls.Read(active,n=>n=="SET_BACKGROUND_MUSIC").Where(c=>c.Start>=range.Start&&c.End<=range.End).ToArray();
            if (calls.Length>1) throw new InvalidDataException("multiple area music commands cannot be changed safely");
            call=calls.SingleOrDefault();
            // The command is inserted just before END_AREA, using the file's existing newline
            // style and re-indenting END_AREA. Because call stays null, the replacement step below
            // is skipped.
            if (call is null) { var newline=text.Contains("\r\n")?"\r\n":"\n"; text=text.Insert(range.End,"    SET_BACKGROUND_MUSIC(0x0000, "+sequence.Symbol+"),"+newline+"    "); }
        }
        else
        {
            var body=CSourceFunctions.Body(active,binding.Function);
            var calls=CSourceCalls.Read(active,n=>n=="SEQUENCE_ARGS").Where(c=>c.Start>=body.Start&&c.End<=body.End).ToArray();
            if (calls.Length!=1) throw new InvalidDataException("this cutscene cue changed; reload before editing");
            call=calls[0];
        }
        if (call is not null)
        {
            // Only the first real sequence symbol is swapped, so wrappers such as "SEQ_LEVEL_GRASS
            // | SEQ_VARIATION" keep their flags. An argument with no such symbol is replaced
            // whole.
            var sequenceArg=call.Argument(active,1); var old=Regex.Match(sequenceArg,@"\bSEQ_(?!VARIATION\b|BASE_ID\b)\w+\b");
            var replacement=old.Success? sequenceArg[..old.Index]+sequence.Symbol+sequenceArg[(old.Index+old.Length)..] : sequence.Symbol;
            var updated=CSourceCalls.ReplaceArguments(text,call,new()
            {
                [1]=replacement
            });
            text=text[..call.Start]+updated+text[call.End..];
        }
        var newData=Encoding.UTF8.GetBytes(text);
        // The transaction compares the file against the baseline bytes. Afterwards the written
        // bytes become the new baseline, so a second Save compares against this one.
        SourceFileTransaction.Commit(new(){[binding.Path]=newData},new(){[binding.Path]=versions[binding.Path]});
        versions[binding.Path]=newData;
    }
}
