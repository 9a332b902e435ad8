/*
 * Loads one sequence through M64Service into a list of M64Track objects, shows the channels in a
 * list whose items carry their track as Tag, and binds the note grid straight to the selected
 * track's Notes list, so the note buttons change those M64Note objects in place and set
 * notesModified. Save hands the tracks and that flag back to the service, then reloads on success.
 * The sample panel is filled from the banks the sequence uses; a usage index built on a worker
 * thread after Loaded later adds usage labels and colours. Preview and sample playback both write
 * WAV bytes to temporary files for the one shared MediaPlayer, and those files are deleted when
 * the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lannerix.Services;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer;

/// <summary>
/// Edits one .m64 sequence: channels and notes, tempo and loop, save, diagnose, MIDI import and a
/// software preview; the side panel lists the sequence's bank instruments and their samples.
/// </summary>
public sealed class MusicEditorWindow : Window
{
    /// <summary>
    /// version is worked out once from the sequence path and then drives bank inspection, the usage
    /// scan and preview rendering.
    /// </summary>
    private readonly string root, path, version;
    private readonly M64Service service = new();
    /// <summary>
    /// Preview and Play sample share this player, so starting either one replaces whatever was
    /// playing.
    /// </summary>
    private readonly MediaPlayer player = new();
    /// <summary>
    /// Every WAV that Play writes is listed here and deleted on Closed; a file whose delete raises
    /// IOException stays in the temp folder.
    /// </summary>
    private readonly List<string> tempFiles = [];
    private readonly ListBox channels = new() { Width = 250 };
    private readonly DataGrid notes = new() { IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly DataGrid samples = new() { IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, MaxColumnWidth = 260 };
    // The usage colours are meant for a dark background.
    private readonly TextBlock sampleDetails = new() { TextWrapping = TextWrapping.Wrap, Padding = new Thickness(6), Background = new SolidColorBrush(Color.FromRgb(30,30,30)), Foreground = Brushes.Gainsboro };
    private readonly TextBox status = new() { IsReadOnly = true, Height = 150, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// These inputs are parsed only when a button runs, so text that is not a number throws
    /// FormatException and an out-of-range value throws OverflowException (byte fields accept
    /// 0–255).
    /// </summary>
    private readonly TextBox tempo, loop, from, pitch, start, duration, velocity, transpose, target;
    /// <summary>
    /// Replaced by Load and ImportMidi; the grid edits the notes held in these tracks directly.
    /// </summary>
    private List<M64Track> tracks = [];
    /// <summary>
    /// Null until the background scan finishes or if it fails; DescribeSample leaves out usage
    /// until then.
    /// </summary>
    private SoundSampleUsageIndex? usage;
    // Only note edits make Save rewrite the notes; tempo and loop changes are written either way.
    private bool notesModified;

    public MusicEditorWindow(string projectRoot, string m64Path)
    {
        root = projectRoot; path = m64Path; version = Sm64SoundBank.GetVersionForSequence(m64Path);
        Title = "Music editor · " + Path.GetFileName(m64Path);
        Width = 1200; Height = 760; MinWidth = 800; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel outer = new() { Margin = new Thickness(12) }; Content = outer;
        WrapPanel bar = new(); DockPanel.SetDock(bar, Dock.Top); outer.Children.Add(bar);
        ProjectToolsUi.Button(bar, "Save", Save);
        ProjectToolsUi.Button(bar, "Diagnose", () => status.Text = string.Join("\n", service.DiagnoseM64(path)));
        ProjectToolsUi.Button(bar, "Import MIDI...", ImportMidi);
        ProjectToolsUi.Button(bar, "Preview", Preview);
        ProjectToolsUi.Button(bar, "Stop", () => player.Stop());
        from = ProjectToolsUi.Input(bar, "From tick", "0", 70);
        tempo = ProjectToolsUi.Input(bar, "Tempo", "", 50);
        loop = ProjectToolsUi.Input(bar, "Loop start tick", "", 70);
        // Only the service's values change here; nothing reaches the file until Save.
        ProjectToolsUi.Button(bar, "Set tempo and loop", () => { service.Tempo = byte.Parse(tempo.Text); service.LoopStartTick = int.Parse(loop.Text); ShowTiming(); });
        WrapPanel edit = new(); DockPanel.SetDock(edit, Dock.Top); outer.Children.Add(edit);
        pitch = ProjectToolsUi.Input(edit, "Pitch", "", 45);
        start = ProjectToolsUi.Input(edit, "Start", "", 60);
        duration = ProjectToolsUi.Input(edit, "Duration", "", 50);
        velocity = ProjectToolsUi.Input(edit, "Velocity", "", 45);
        ProjectToolsUi.Button(edit, "Apply to note", ApplyNote);
        ProjectToolsUi.Button(edit, "Add note", AddNote);
        ProjectToolsUi.Button(edit, "Delete note", DeleteNote);
        transpose = ProjectToolsUi.Input(edit, "Semitones", "12", 40);
        ProjectToolsUi.Button(edit, "Transpose channel", Transpose);
        target = ProjectToolsUi.Input(edit, "To channel", "", 40);
        ProjectToolsUi.Button(edit, "Duplicate Channel", Duplicate);
        DockPanel.SetDock(status, Dock.Bottom); outer.Children.Add(status);
        DockPanel.SetDock(channels, Dock.Left); outer.Children.Add(channels);
        DockPanel side = new() { Width = 440 }; DockPanel.SetDock(side, Dock.Right); outer.Children.Add(side);
        WrapPanel sampleBar = new(); DockPanel.SetDock(sampleBar, Dock.Top); side.Children.Add(sampleBar);
        ProjectToolsUi.Button(sampleBar, "Play sample", PlaySample);
        ProjectToolsUi.Button(sampleBar, "Replace from WAV...", ReplaceSample);
        ScrollViewer detailsScroll = new() { Content = sampleDetails, MaxHeight = 280 }; DockPanel.SetDock(detailsScroll, Dock.Bottom); side.Children.Add(detailsScroll);
        side.Children.Add(samples);
        outer.Children.Add(notes);
        // Rebinds the grid to the chosen track's own Notes list; an item without a track Tag
        // empties the grid.
        channels.SelectionChanged += (_,_) => notes.ItemsSource = (channels.SelectedItem as ListBoxItem)?.Tag is M64Track track ? track.Notes : null;
        notes.SelectionChanged += (_,_) =>
        {
            if (notes.SelectedItem is not M64Note note) return;
            // Copies the note's four editable values into the inputs, so Apply and Add start from
            // them.
            pitch.Text = note.Pitch.ToString(); start.Text = note.StartTick.ToString(); duration.Text = note.DurationTicks.ToString(); velocity.Text = note.Velocity.ToString();
        };
        samples.SelectionChanged += (_,_) => ProjectToolsUi.Guard(DescribeSample);
        Closed += (_,_) => { player.Close(); foreach (string file in tempFiles) try { File.Delete(file); } catch (IOException) { } };
        // Load runs before the sample list is filled, so the channels appear even if bank
        // inspection fails.
        ProjectToolsUi.Guard(Load);
        Sm64SoundBank soundBank = new(root);
        // Lists every inspection entry of every bank the sequence uses, one bank after another.
        ProjectToolsUi.Guard(() => samples.ItemsSource = SequenceBankInspection.Banks(root, path).SelectMany(bank => soundBank.Inspect(bank, version)).ToList());
        // The usage scan reads the whole source tree, so it runs off the UI thread.
        Loaded += async (_,_) =>
        {
            // Once the index exists, DescribeSample runs again so the row already selected gains
            // its usage label and colour.
            try { usage = await Task.Run(() => SoundSampleUsageIndex.Build(root, version)); ProjectToolsUi.Guard(DescribeSample); }
            catch (Exception ex) { sampleDetails.Text = "Sample usage unavailable: " + ex.Message; }
        };
    }

    /// <summary>
    /// Throws rather than returning null, which stops any action that needs a channel.
    /// </summary>
    private M64Track SelectedTrack => (channels.SelectedItem as ListBoxItem)?.Tag as M64Track ?? throw new InvalidOperationException("Select a channel first.");

    private void Load()
    {
        // The tracks now match the file, so the modified flag is cleared.
        tracks = service.LoadM64(path); notesModified = false;
        ShowTracks();
        ShowTiming();
    }

    private void ShowTracks()
    {
        // The item list is rebuilt from scratch, so the old index is kept and clamped afterwards:
        // -1 becomes 0, and with three channels left an old index of 4 becomes 2; an empty list
        // gives -1, which clears the selection.
        int selected = channels.SelectedIndex;
        channels.Items.Clear();
        // Sorted by channel index, because Duplicate appends its copy to the end of tracks.
        foreach (M64Track track in tracks.OrderBy(t => t.ChannelIndex))
            channels.Items.Add(new ListBoxItem { Tag = track, Content = $"Channel {track.ChannelIndex} · {track.Notes.Count} notes · instrument {track.Instrument} · bank {track.Bank} · {service.GetChannelLayerCount(track.ChannelIndex)} layers" });
        channels.SelectedIndex = Math.Min(Math.Max(selected, 0), channels.Items.Count - 1);
        // Redraws the rows, since edited notes do not refresh the grid by themselves.
        notes.Items.Refresh();
    }

    private void ShowTiming()
    {
        tempo.Text = service.Tempo.ToString(); loop.Text = service.LoopStartTick.ToString();
        // Replaces the status text; Save puts its report above this.
        status.Text = $"Tempo {service.Tempo} · {(service.HasSequenceLoop ? "loops from tick " + service.LoopStartTick : "no sequence loop")} · ends at tick {service.SequenceEndTick}" +
            (service.LoadWarnings.Count > 0 ? "\nLoad warnings:\n" + string.Join("\n", service.LoadWarnings) : "");
    }

    private void ApplyNote()
    {
        if (notes.SelectedItem is not M64Note note) throw new InvalidOperationException("Select a note first.");
        SetNote(note);
        notesModified = true; ShowTracks();
    }

    private void SetNote(M64Note note)
    {
        // Pitch and velocity parse as bytes and the ticks as ints.
        note.Pitch = byte.Parse(pitch.Text); note.StartTick = int.Parse(start.Text); note.DurationTicks = int.Parse(duration.Text); note.Velocity = byte.Parse(velocity.Text);
    }

    private void AddNote()
    {
        M64Track track = SelectedTrack;
        // The new note takes its instrument, gate and form from the selected note, else the channel's last one.
        M64Note note = (notes.SelectedItem as M64Note ?? track.Notes.LastOrDefault())?.Clone() ?? new M64Note { Instrument = track.Instrument, ChannelVolume = track.Volume, ChannelPan = 64 };
        SetNote(note);
        // Appended at the end of the list, not at its start tick.
        track.Notes.Add(note); notesModified = true; ShowTracks();
        // Selected again after the refresh so further edits apply to the new note.
        notes.SelectedItem = note;
    }

    private void DeleteNote()
    {
        if (notes.SelectedItem is not M64Note note) throw new InvalidOperationException("Select a note first.");
        SelectedTrack.Notes.Remove(note); notesModified = true; ShowTracks();
    }

    private void Transpose()
    {
        M64Track track = SelectedTrack; int semitones = int.Parse(transpose.Text);
        // Every note is checked before any pitch changes, so a rejected transpose leaves the
        // channel untouched; for example pitch 120 with +12 gives 132 and is refused.
        if (track.Notes.Any(n => n.Pitch + semitones is < 0 or > 127)) throw new InvalidOperationException("Transposing would move a note outside pitches 0–127.");
        foreach (M64Note note in track.Notes) note.Pitch = (byte)(note.Pitch + semitones);
        notesModified = true; ShowTracks();
    }

    private void Duplicate()
    {
        byte channel = byte.Parse(target.Text);
        // Channel numbers run from 0 to 15, and a channel can hold only one track.
        if (channel > 15 || tracks.Any(t => t.ChannelIndex == channel)) throw new InvalidOperationException("Choose an unused channel from 0 to 15.");
        M64Track copy = M64SequenceSaver.Snapshot(SelectedTrack); copy.ChannelIndex = channel;
        // The service records which channel the copy came from before the lists are redrawn.
        tracks.Add(copy); service.SetChannelOrigin(channel, SelectedTrack.ChannelIndex); notesModified = true; ShowTracks();
    }

    private void Save()
    {
        // The flag tells the service whether to write these tracks or only tempo and loop changes.
        M64SaveResult result = service.SaveM64(path, tracks, notesModified);
        string report = result.Success ? $"Saved {result.FileSize} bytes (was {result.OriginalSize})." : "Not saved: " + result.Error;
        if (result.ChannelMoves.Count > 0) report += "\nChannel moves:\n" + string.Join("\n", result.ChannelMoves);
        if (result.Warnings.Count > 0) report += "\nWarnings:\n" + string.Join("\n", result.Warnings);
        // A successful save is read back, so the lists show moved channels as the file now holds them.
        if (result.Success) Load();
        // Load has already put the timing line into status, so the report appears above it.
        status.Text = report + "\n" + status.Text;
    }

    private void ImportMidi()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "MIDI (*.mid;*.midi)|*.mid;*.midi" };
        if (dialog.ShowDialog(this) != true) return;
        // The imported tracks replace the loaded ones and count as modified, so Save writes them.
        tracks = service.ImportMidi(dialog.FileName); notesModified = true;
        ShowTracks(); ShowTiming();
    }

    private void Preview()
    {
        int end = M64PreviewSchedule.GetTransportEndTick(tracks, service.SequenceEndTick, service.HasSequenceLoop);
        // Renders from the From tick up to the transport end, using the tempo map and the banks of
        // this sequence.
        byte[] wav = new M64PreviewRenderer(root).RenderWav(tracks, service.TempoMap, SequenceBankInspection.Banks(root, path), version, int.Parse(from.Text), end);
        Play(wav);
    }

    /// <summary>
    /// Only a row with a non-empty sample path whose file exists is accepted; otherwise the action
    /// stops here.
    /// </summary>
    private SoundBankInspectionEntry SelectedSample => samples.SelectedItem is SoundBankInspectionEntry { SamplePath.Length: > 0 } entry && File.Exists(entry.SamplePath)
        ? entry : throw new InvalidOperationException("Select a row whose sample file exists.");

    private void PlaySample()
    {
        byte[] wav = AiffWavTranscoder.ConvertAiffToWav(AiffWavTranscoder.SafeReadAllBytes(SelectedSample.SamplePath));
        // An empty result means the AIFF could not be converted.
        if (wav.Length == 0) throw new InvalidDataException("The sample could not be converted for playback.");
        Play(wav);
    }

    private void ReplaceSample()
    {
        string sample = SelectedSample.SamplePath;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "WAV (*.wav)|*.wav" };
        if (dialog.ShowDialog(this) != true) return;
        // The current bytes are read before the WAV is merged into them, and both are handed to
        // the commit.
        byte[] original = File.ReadAllBytes(sample);
        ProjectFileDocument.Commit(sample, original, PcmSampleFile.ReplaceFromWav(original, File.ReadAllBytes(dialog.FileName)));
        // Refreshes the details so they describe the new sample data.
        DescribeSample();
        status.Text = "Replaced " + sample + " (the first original is kept as .bak); rebuild the ROM to hear it in game.";
    }

    private void DescribeSample()
    {
        if (samples.SelectedItem is not SoundBankInspectionEntry entry) return;
        // The category is the name of the folder that holds the sample.
        string category = Path.GetFileName(Path.GetDirectoryName(entry.SamplePath) ?? "");
        string text = SoundDetailsHelper.FormatDisplayName(category, entry.SamplePath) + " " + SoundDetailsHelper.GetDescription(category, entry.SamplePath) +
            (entry.Warning.Length > 0 ? "\n" + entry.Warning : "");
        if (File.Exists(entry.SamplePath)) text += "\n" + SoundSampleInfo.Describe(AiffWavTranscoder.SafeReadAllBytes(entry.SamplePath));
        // Resets the colour so the previous row's usage colour does not carry over to a row
        // without usage.
        sampleDetails.Foreground = Brushes.Gainsboro;
        if (usage != null && File.Exists(entry.SamplePath))
        {
            SoundSampleUsage found = usage.Describe(entry.SamplePath);
            text = found.Label + "\n" + text + "\n\n" + found.Details;
            // The usage supplies its colour as a string, which is converted to a brush.
            sampleDetails.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(found.Color));
        }
        sampleDetails.Text = text;
    }

    private void Play(byte[] wav)
    {
        // A new GUID name for every play keeps a new file from overwriting one the player may
        // still hold open.
        string file = Path.Combine(Path.GetTempPath(), "music-preview-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(file, wav); tempFiles.Add(file);
        player.Open(new Uri(file)); player.Play();
    }
}
