using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer;

public sealed class LevelMusicWindow : Window
{
    /// <summary>
    /// The root, directory and area are used only to construct the service, and root is also passed
    /// on to the sequence editor.
    /// </summary>
    public LevelMusicWindow(string root, string directory, int area)
    {
        Title = "Level and intro music";
        Width = 620; Height = 440; MinHeight = 440; MinWidth = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // This one service instance is shared by every handler below: it loads the binding list,
        // supplies the sequence choices, resolves expressions and saves.
        var service = new LevelMusicService(root, directory, area);
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = panel;
        panel.Children.Add(new TextBlock { Text = "Level and intro music", FontSize = 20, Margin = new Thickness(0,0,0,14) });
        panel.Children.Add(new TextBlock { Text = "Music event" });
        var bindings = new ComboBox { ItemsSource = service.LoadBindings(), Margin = new Thickness(0,5,0,12) };
        panel.Children.Add(bindings);
        var current = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
        panel.Children.Add(current);
        panel.Children.Add(new TextBlock { Text = "Sequence" });
        var sequences = new ComboBox { ItemsSource = service.Sequences, Margin = new Thickness(0,5,0,12) };
        panel.Children.Add(sequences);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(buttons);
        var save = new Button { Content = "Save / add music", Padding = new Thickness(12,6,12,6) };
        buttons.Children.Add(save);
        var editSequence = new Button { Content = "Edit sequence notes...", Padding = new Thickness(12,6,12,6), Margin = new Thickness(10,0,0,0) };
        buttons.Children.Add(editSequence);
        panel.Children.Add(new TextBlock { Text = "Background music applies to this area. intro cues use shared game functions. editing sequence notes affects every event using that sequence.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,0) });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,0) };
        panel.Children.Add(status);
        bindings.SelectionChanged += (_, _) => {
            if (bindings.SelectedItem is not LevelMusicBinding binding) return;
            // A null Expression means the event has no music command yet, which Save will add.
            current.Text = "Current: " + (binding.Expression ?? "No area music command; Save adds one");
            // When Resolve gives null, the first sequence is preselected instead, and nothing is
            // selected if the list is empty.
            sequences.SelectedItem = service.Resolve(binding.Expression) ?? service.Sequences.FirstOrDefault();
        };
        save.Click += (_, _) => {
            // Both a music event and a sequence must be selected, or the click does nothing.
            if (bindings.SelectedItem is not LevelMusicBinding binding || sequences.SelectedItem is not MusicSequenceChoice sequence) return;
            try {
                service.Save(binding, sequence);
                // The label is kept because reloading replaces the binding objects, so the old
                // reference cannot be reselected.
                var previousLabel = binding.Label;
                bindings.ItemsSource = service.LoadBindings();
                // Selecting by label raises SelectionChanged, which refreshes the current text and
                // the chosen sequence. If no reloaded item has that label, First throws and the
                // catch below shows the message.
                bindings.SelectedItem = bindings.Items.OfType<LevelMusicBinding>().First(item => item.Label == previousLabel);
                status.Text = "Music assignment saved; rebuild the ROM to hear the change";
            } catch (Exception exception) { status.Text = "Music was not saved: " + exception.Message; }
        };
        editSequence.Click += (_, _) => {
            // Editing needs an extracted file on disk, so a missing selection, a null path or an
            // absent file only updates the status.
            if (sequences.SelectedItem is not MusicSequenceChoice sequence || sequence.FilePath is null || !System.IO.File.Exists(sequence.FilePath)) {
                status.Text = "This sequence has no extracted M64 file to edit";
                return;
            }
            // The editor is shown modelessly and owned by this window, so both stay usable.
            var editor = new MusicEditorWindow(root, sequence.FilePath) { Owner = this };
            editor.Show();
        };
        // Setting the index raises SelectionChanged, which fills the current text and sequence
        // before the window first appears.
        bindings.SelectedIndex = 0;
    }
}
