using System.Windows;
using System.Windows.Controls;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Build;

namespace Sm64DecompLevelViewer;

/// <summary>
/// Build Options: the choices the repository's Makefile offers. Save normalizes them against the
/// repository, refuses an incompatible set and keeps the rest through SettingsService.
/// </summary>
public sealed class BuildOptionsWindow : Window
{
    public BuildOptionsWindow(string projectRoot, AppSettings settings, SettingsService settingsService)
    {
        var profile = RepositoryBuildProfile.Load(projectRoot);
        var docked = ProjectToolsUi.Setup(this, "Build Options: " + profile.Name);
        Width = 640; Height = 520;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6), Text = profile.Error ?? "" };
        DockPanel.SetDock(status, Dock.Bottom);
        docked.Children.Add(status);
        var panel = new StackPanel();
        docked.Children.Add(panel);
        ComboBox Choice(string label, IEnumerable<string> values, string current)
        {
            var row = new WrapPanel();
            row.Children.Add(new TextBlock { Text = label, Width = 150, Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center });
            var box = new ComboBox { ItemsSource = values.ToList(), SelectedItem = current, Width = 200, Margin = new Thickness(3) };
            row.Children.Add(box);
            panel.Children.Add(row);
            return box;
        }
        CheckBox Check(string label, bool value)
        {
            var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(6), Foreground = Foreground };
            panel.Children.Add(box);
            return box;
        }
        var targets = new List<string>();
        if (profile.SupportsN64) targets.Add("N64");
        if (profile.SupportsPc) targets.Add("PC");
        var target = Choice("Target", targets, settings.BuildTargetPlatform);
        var version = Choice("Version", profile.Versions, settings.BuildVersion);
        var compiler = Choice("Compiler", profile.Compilers, settings.BuildCompiler);
        var microcode = Choice("Microcode", profile.Microcodes, settings.BuildGrucode);
        var environment = Choice("Build environment", new[] { "WSL", "MSYS2" }, settings.BuildEnvironment);
        var nonMatching = Check("Non-matching build", settings.BuildNonMatching);
        var compare = Check("Compare the ROM hash", settings.BuildCompare);
        var corruptor = Check("Also build a corruptor ROM", settings.BuildCorruptorRom);
        var autoRun = Check("Run the result after building", settings.AutoRunEmulator);
        var row = new WrapPanel();
        panel.Children.Add(row);
        var jobs = ProjectToolsUi.Input(row, "Parallel jobs (0 = one per processor)", settings.BuildJobs.ToString(), 60);
        var emulator = ProjectToolsUi.Input(row, "Emulator", settings.EmulatorPath, 300);
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        ProjectToolsUi.Button(buttons, "Save", () =>
        {
            if (!int.TryParse(jobs.Text, out int jobCount) || jobCount < 0) throw new FormatException("Parallel jobs must be a whole number, 0 or more.");
            settings.BuildTargetPlatform = target.SelectedItem as string ?? settings.BuildTargetPlatform;
            settings.BuildVersion = version.SelectedItem as string ?? settings.BuildVersion;
            settings.BuildCompiler = compiler.SelectedItem as string ?? settings.BuildCompiler;
            settings.BuildGrucode = microcode.SelectedItem as string ?? settings.BuildGrucode;
            settings.BuildEnvironment = environment.SelectedItem as string ?? settings.BuildEnvironment;
            settings.BuildNonMatching = nonMatching.IsChecked == true;
            settings.BuildCompare = compare.IsChecked == true;
            settings.BuildCorruptorRom = corruptor.IsChecked == true;
            settings.AutoRunEmulator = autoRun.IsChecked == true;
            settings.BuildJobs = jobCount;
            settings.EmulatorPath = emulator.Text.Trim();
            var changes = profile.Normalize(settings);
            string? error = profile.Validate(settings);
            if (error is not null) { status.Text = error; return; }
            settingsService.SaveSettings(settings);
            status.Text = string.Join("\n", changes.Prepend("Saved."));
            target.SelectedItem = settings.BuildTargetPlatform; version.SelectedItem = settings.BuildVersion;
            compiler.SelectedItem = settings.BuildCompiler; microcode.SelectedItem = settings.BuildGrucode;
            nonMatching.IsChecked = settings.BuildNonMatching; compare.IsChecked = settings.BuildCompare;
        });
        ProjectToolsUi.Button(buttons, "Close", Close);
    }
}
