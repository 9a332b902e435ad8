using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Chaos;

namespace Sm64DecompLevelViewer;

/// <summary>
/// Chooses chaos effects, runs them through ChaosEngine one queued entry at a time (prepare in a
/// staging copy, review, commit), keeps presets, previews one music mode, and runs display-list
/// exclusion. Each effect row edits one ChaosOptions field by its name.
/// </summary>
internal sealed class ChaosWindow : Window
{
    /// <summary>Fields set from the header rather than from an effect row.</summary>
    private static readonly string[] HeaderFields = [nameof(ChaosOptions.Seed), nameof(ChaosOptions.Intensity), nameof(ChaosOptions.SelectedLevel), nameof(ChaosOptions.IntensityOverrides), nameof(ChaosOptions.MusicSettings)];
    private readonly string root;
    private readonly ChaosQueueState queue = new();
    private readonly List<(PropertyInfo Field, Control Input)> fields = [];
    private readonly ChaosControls.MusicEditor music;
    private readonly TextBox seed, intensity, level;
    private readonly CheckBox accumulate = new() { Content = "Accumulate: each queued run builds on the files the last one changed", Margin = new(0, 6, 0, 0) };
    private readonly ListBox runs = new() { Height = 90, Margin = new(0, 6, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
    private readonly System.Windows.Media.MediaPlayer player = new();
    private Dictionary<string, double> intensities = new();

    public ChaosWindow(string projectRoot)
    {
        root = projectRoot;
        Title = "Chaos"; Width = 980; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new Grid { Margin = new(12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Content = grid;
        var header = new StackPanel { Margin = new(0, 0, 12, 0) };
        grid.Children.Add(header);
        var inputs = new WrapPanel();
        header.Children.Add(inputs);
        seed = ProjectToolsUi.Input(inputs, "Seed", Environment.TickCount.ToString(), 110);
        intensity = ProjectToolsUi.Input(inputs, "Intensity (0-500)", "50", 60);
        level = ProjectToolsUi.Input(inputs, "Level (blank = all levels)", "", 110);
        var actions = new WrapPanel();
        header.Children.Add(actions);
        ProjectToolsUi.Button(actions, "Per-tool intensity", () => intensities = ChaosControls.EditIntensities(this, intensities) ?? intensities);
        // The options are read outside the run's task, so the button shows a bad number.
        ProjectToolsUi.Button(actions, "Run", () => Run([ReadOptions()]));
        ProjectToolsUi.Button(actions, "Add to queue", () => runs.Items.Add(new QueuedRun(ReadOptions())));
        ProjectToolsUi.Button(actions, "Run queue", async () => await Run(runs.Items.OfType<QueuedRun>().Select(r => r.Options).ToList()));
        ProjectToolsUi.Button(actions, "Clear queue", runs.Items.Clear);
        ProjectToolsUi.Button(actions, "Save preset", SavePreset);
        ProjectToolsUi.Button(actions, "Load preset", LoadPreset);
        ProjectToolsUi.Button(actions, "Preview music mode", PreviewMusicMode);
        ProjectToolsUi.Button(actions, "Display-list exclusion", Exclusion);
        ProjectToolsUi.Button(actions, "Restore originals", RestoreOriginals);
        header.Children.Add(accumulate);
        header.Children.Add(runs);
        header.Children.Add(status);
        music = new ChaosControls.MusicEditor(header, new M64MutationSettings());
        var effects = new ItemsControl { ItemsSource = Rows() };
        var scroll = new ScrollViewer { Content = effects, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        ChaosControls.AddSearch(this, effects, item => (string)((FrameworkElement)item).Tag);
    }

    /// <summary>
    /// One row for each ChaosOptions field with a setter: a check box for a switch, a text box for
    /// numbers, mode lists (comma separated), file lists (separated by ';') and replacement rules
    /// ("target=replacement", separated by ';').
    /// </summary>
    private List<FrameworkElement> Rows()
    {
        var rows = new List<FrameworkElement>();
        foreach (var field in typeof(ChaosOptions).GetProperties().Where(p => p.CanWrite && !HeaderFields.Contains(p.Name)))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Tag = field.Name, Margin = new(2) };
            // A blank box leaves an optional field at its own default (GameLogicCycleFrames 300).
            Control input = field.PropertyType == typeof(bool) ? new CheckBox { Content = field.Name } : new TextBox { Width = 240, Text = field.PropertyType == typeof(int) && Required(field) ? "0" : "" };
            if (input is TextBox) row.Children.Add(new TextBlock { Text = field.Name, Width = 190, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(input);
            fields.Add((field, input));
            rows.Add(row);
        }
        return rows;
    }

    private ChaosOptions ReadOptions()
    {
        var values = new JsonObject
        {
            [nameof(ChaosOptions.Seed)] = ChaosSeed.Resolve(seed.Text.Trim()),
            [nameof(ChaosOptions.Intensity)] = double.Parse(intensity.Text, System.Globalization.CultureInfo.InvariantCulture),
            [nameof(ChaosOptions.SelectedLevel)] = level.Text.Trim().Length == 0 ? "All Levels" : level.Text.Trim(),
            [nameof(ChaosOptions.IntensityOverrides)] = JsonSerializer.SerializeToNode(intensities),
            [nameof(ChaosOptions.MusicSettings)] = JsonSerializer.SerializeToNode(music.Read()),
        };
        foreach (var (field, input) in fields)
        {
            string text = (input as TextBox)?.Text.Trim() ?? "";
            if (input is TextBox && text.Length == 0 && !Required(field)) continue;
            string[] items = text.Split(field.PropertyType == typeof(List<string>) || field.PropertyType == typeof(List<ChaosReplacement>) ? ';' : ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            values[field.Name] = input is CheckBox box ? box.IsChecked == true
                : field.PropertyType == typeof(int) ? int.Parse(text)
                : field.PropertyType == typeof(string) ? text
                : field.PropertyType == typeof(List<string>) ? JsonSerializer.SerializeToNode(items)
                : field.PropertyType == typeof(List<ChaosReplacement>) ? JsonSerializer.SerializeToNode(items.Select(rule => rule.Split('=', 2)).Select(pair => new ChaosReplacement(pair[0].Trim(), pair.Length > 1 ? pair[1].Trim() : "")).ToList())
                : JsonSerializer.SerializeToNode(items.Select(int.Parse).ToList());
        }
        return values.Deserialize<ChaosOptions>()!;
    }

    private static bool Required(PropertyInfo field) => field.GetCustomAttribute<System.Runtime.CompilerServices.RequiredMemberAttribute>() is not null;

    private void ShowOptions(ChaosOptions options)
    {
        var values = JsonSerializer.SerializeToNode(options)!.AsObject();
        seed.Text = options.Seed.ToString();
        intensity.Text = options.Intensity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        level.Text = options.SelectedLevel == "All Levels" ? "" : options.SelectedLevel;
        intensities = new(options.IntensityOverrides);
        music.Show(options.MusicSettings);
        foreach (var (field, input) in fields)
        {
            var value = values[field.Name];
            if (input is CheckBox box) box.IsChecked = value?.GetValue<bool>() == true;
            else ((TextBox)input).Text = value is JsonArray list
                ? string.Join(field.PropertyType == typeof(List<int>) || field.PropertyType.IsArray ? "," : ";", list.Select(item => item is JsonObject rule ? rule["TargetPath"] + "=" + rule["ReplacementPath"] : item!.ToString()))
                : value?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Runs each entry in turn: prepare in a staging copy, review, commit. Cancelling or declining
    /// an entry stops the queue; entries already committed stay.
    /// </summary>
    private async Task Run(List<ChaosOptions> entries)
    {
        // The toolbar's guard does not wait for Run's task, so a failure is shown here: thrown, it
        // would escape the toolbar's message box and end the program.
        if (queue.IsRunning) { MessageBox.Show(this, "A chaos run is already in progress.", "Chaos"); return; }
        var engine = new ChaosEngine(root, queue);
        queue.IsRunning = true;
        queue.IsAccumulating = accumulate.IsChecked == true;
        try
        {
            foreach (var options in entries)
            {
                using var cancellation = new CancellationTokenSource();
                var busy = ChaosControls.Busy(this, cancellation);
                ChaosPreparedRun prepared;
                try { prepared = await engine.PrepareAsync(options, new Progress<ChaosProgress>(p => status.Text = $"{p.Status} {p.Percent}%"), cancellation.Token); }
                catch (OperationCanceledException) { status.Text = "Cancelled; nothing was changed."; return; }
                finally { busy.Tag = "finished"; busy.Close(); }
                using (prepared)
                {
                    if (!ChaosControls.Preview(this, prepared.Plan)) { prepared.Plan.CancelPreview(); status.Text = "Declined; nothing was changed."; return; }
                    var result = await engine.CommitAsync(prepared, cancellation.Token);
                    status.Text = result.Message + (result.RecoveryPath is null ? "" : "\nRecovery: " + result.RecoveryPath);
                    if (result.Status != ChaosRunStatus.Completed) return;
                    if (MessageBox.Show(this, "Keep the run report?", "Chaos", MessageBoxButton.YesNo) == MessageBoxResult.Yes) SaveReport(prepared.Plan);
                }
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Chaos"); }
        finally { queue.IsRunning = false; }
    }

    private void SaveReport(ChaosRunPlan plan)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Chaos report (*.json)|*.json", FileName = "chaos-run.json" };
        if (dialog.ShowDialog(this) == true) plan.SaveReport(dialog.FileName);
    }

    private void SavePreset()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Chaos preset (*.json)|*.json" };
        if (dialog.ShowDialog(this) == true) ChaosPresetStore.Save(dialog.FileName, new ChaosPreset(ReadOptions()));
    }

    private void LoadPreset()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Chaos preset (*.json)|*.json" };
        if (dialog.ShowDialog(this) == true) ShowOptions(ChaosPresetStore.Load(dialog.FileName).Options);
    }

    /// <summary>
    /// Applies the first chosen music mode to one sequence in memory and plays the result.
    /// </summary>
    private void PreviewMusicMode()
    {
        var options = ReadOptions();
        if (options.M64Modes.Length == 0) throw new InvalidOperationException("Enter a music mode in M64Modes.");
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Sequences (*.m64)|*.m64", InitialDirectory = Path.Combine(root, "sound", "sequences") };
        if (dialog.ShowDialog(this) != true) return;
        string region = Sm64SoundBank.GetVersionForSequence(dialog.FileName);
        var preview = M64ModePreview.Create(File.ReadAllBytes(dialog.FileName), region, [options.M64Modes[0]], Math.Clamp(options.IntensityFor("M64"), 0, 100), options.Seed, options.MusicSettings, HarmonyBuilder.Apply);
        status.Text = $"{preview.ChangedBytes} bytes changed." + (preview.ModesWithoutTargets.Length > 0 ? " This sequence has nothing for that mode to change." : "");
        var service = new M64Service();
        var tracks = service.LoadPreview(dialog.FileName, preview.Data);
        int end = M64PreviewSchedule.GetTransportEndTick(tracks, service.SequenceEndTick, service.HasSequenceLoop);
        byte[] wav = new M64PreviewRenderer(root).RenderWav(tracks, service.TempoMap, SequenceBankInspection.Banks(root, dialog.FileName), region, 0, end);
        string file = Path.Combine(Path.GetTempPath(), "chaos-music-preview.wav");
        player.Close();
        File.WriteAllBytes(file, wav);
        player.Open(new Uri(file));
        player.Play();
    }

    /// <summary>
    /// Hides a tenth of the display-list calls per level step (0 restores them), or applies one of
    /// the numbered alternatives, previewed before commit.
    /// </summary>
    private void Exclusion()
    {
        var window = new Window { Owner = this };
        var docked = ProjectToolsUi.Setup(window, "Display-list exclusion");
        var top = new WrapPanel();
        DockPanel.SetDock(top, Dock.Top);
        docked.Children.Add(top);
        var amount = ProjectToolsUi.Input(top, "Level (0 restores, 1-9 tenths hidden)", "3", 40);
        var branches = new CheckBox { Content = "Include branch display lists", Margin = new(6) };
        top.Children.Add(branches);
        var alternatives = new ListBox { ItemsSource = AlternativeExclusionService.Descriptions.Select((text, i) => i == 0 ? "0: " + text : i + ": " + text).ToList(), SelectedIndex = 0 };
        ProjectToolsUi.Button(top, "Prepare", () =>
        {
            var (plan, result) = DisplayListExclusionService.Prepare(root, int.Parse(amount.Text), (uint)ChaosSeed.Resolve(seed.Text.Trim()), branches.IsChecked == true, default, alternatives.SelectedIndex);
            using (plan)
            {
                if (!ChaosControls.Preview(window, plan)) { plan.CancelPreview(); return; }
                var run = plan.Commit(default);
                status.Text = run.Message + $"\n{result.ChangedFiles} files, {result.ExcludedCalls} of {result.TotalCalls} calls excluded.";
            }
        });
        docked.Children.Add(alternatives);
        window.Show();
    }

    /// <summary>
    /// Puts back the files the committed runs changed, from the .bak files they left.
    /// </summary>
    private void RestoreOriginals()
    {
        var backups = queue.FilesModified.Select(path => path + ".bak").Where(File.Exists).ToList();
        var window = new BuildOutputWindow(root, backups, false) { Owner = this };
        window.ShowDialog();
        if (window.IsSuccessful) queue.FilesModified.Clear();
    }

    private sealed record QueuedRun(ChaosOptions Options)
    {
        public override string ToString() => $"Seed {Options.Seed}, intensity {Options.Intensity}";
    }
}
