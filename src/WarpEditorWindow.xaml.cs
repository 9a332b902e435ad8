/*
 * Edits the warp nodes of a level's script.c in a DataGrid bound to Warps, which is filled from a
 * WarpScriptDocument. Unsaved edits are found by comparing Signature() with _saved, the snapshot
 * taken at the last Reload. Any action that reads Warps first calls FlushGrid to commit pending
 * cell and row edits. Save writes through the document, reloads, then calls the host's callback.
 * The project root is taken as two folders above the level folder.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Sm64DecompLevelViewer.Services;
using WD = Sm64DecompLevelViewer.Services.WarpScriptDocument;

namespace Sm64DecompLevelViewer
{
    /// <summary>
    /// Table editor for the warp nodes of a level script while preserving
    /// unrelated script text, other source areas and the original-file backup.
    /// </summary>
    public partial class WarpEditorWindow : Window
    {
        private readonly string _scriptPath;
        private readonly Action _reload;
        /// <summary>
        /// This is null until the first Reload succeeds, and the filter and save paths check for
        /// that.
        /// </summary>
        private WD? _document;
        /// <summary>
        /// Stays "" until loaded, which equals the signature of an empty list.
        /// </summary>
        private string _saved = "";

        public ObservableCollection<WD.Node> Warps { get; } = new();

        public WarpEditorWindow(string levelPath, Action reloadCallback, string? initialArea = null)
        {
            InitializeComponent();
            _scriptPath = Path.Combine(levelPath, "script.c");
            _reload = reloadCallback;
            MacroTypeColumn.ItemsSource = new[] { "WARP_NODE", "PAINTING_WARP_NODE" };
            DestLevelColumn.ItemsSource = Array.Empty<string>();
            FlagsColumn.ItemsSource = new[] { "WARP_NO_CHECKPOINT", "WARP_CHECKPOINT" };
            WarpGrid.ItemsSource = Warps;
            // Picks the first digit run from initialArea, so "Area 2" gives "2", and selects it
            // only if the combo lists it. Any load failure shows a message and closes the window.
            Loaded += (_, _) => { try { Reload(); string area = System.Text.RegularExpressions.Regex.Match(initialArea ?? "", @"\d+").Value; if (SourceAreaCombo.Items.Contains(area)) SourceAreaCombo.SelectedItem = area; } catch (Exception ex) { MessageBox.Show(ex.Message, "Warp load failed"); Close(); } };
            // The dialog only appears when the signature differs. Closing is cancelled on Cancel
            // or on a Yes whose save fails. An invalid pending edit also cancels closing.
            Closing += (_, e) => { try { FlushGrid(); if (Signature() == _saved) return; var choice = MessageBox.Show("Save warp changes before closing?", "Unsaved warps", MessageBoxButton.YesNoCancel); e.Cancel = choice == MessageBoxResult.Cancel || (choice == MessageBoxResult.Yes && !Save()); } catch (Exception ex) { e.Cancel = true; StatusBarText.Text = ex.Message; } };
        }

        /// <summary>
        /// The comparison ignores case but does no path normalization, so a trailing separator
        /// makes the result false.
        /// </summary>
        internal bool EditingLevel(string path)
            => string.Equals(Path.GetDirectoryName(_scriptPath), path, StringComparison.OrdinalIgnoreCase);

        private void WarpMap_Click(object sender, RoutedEventArgs e)
        {
            var levels = Directory.GetParent(Path.GetDirectoryName(_scriptPath)!)!.FullName;
            // Passes the project root, the same folder Reload uses.
            new WarpMapWindow(Directory.GetParent(levels)!.FullName) { Owner = this }.Show();
        }
        private void FlushGrid()
        {
            // If the cell commit fails, the row commit is never tried. Throwing here keeps callers
            // from reading half-edited values.
            if (!WarpGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !WarpGrid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new InvalidDataException("Finish or cancel the invalid grid edit before continuing");
        }
        /// <summary>
        /// Order and Offset count, so moving a node counts as an edit.
        /// </summary>
        private string Signature() => string.Join("\n", Warps.Select(w => $"{w.Offset}|{w.SourceArea}|{w.MacroType}|{w.Id}|{w.DestLevel}|{w.DestArea}|{w.DestNode}|{w.Flags}"));

        private void Reload()
        {
            // Captured before ItemsSource is replaced so the same area can be reselected
            // afterwards.
            string? selectedArea = SourceAreaCombo.SelectedItem as string;
            _document = new WD(_scriptPath);
            Warps.Clear();
            foreach (WD.Node node in _document.Nodes) Warps.Add(node);
            string rootPath = Directory.GetParent(Directory.GetParent(Path.GetDirectoryName(_scriptPath)!)!.FullName)!.FullName;
            // Destination choices are the known level keys plus every destination already in use,
            // so unknown values still appear in the list.
            DestLevelColumn.ItemsSource = WarpConnectionChecks.Levels(rootPath).Keys
                .Concat(Warps.Select(node => node.DestLevel))
                .Distinct().OrderBy(value => value).ToArray();
            SourceAreaCombo.ItemsSource = _document.Areas;
            // Falls back to the first area, or null when there are none.
            SourceAreaCombo.SelectedItem = selectedArea != null && _document.Areas.Contains(selectedArea)
                ? selectedArea : _document.Areas.FirstOrDefault();
            _saved = Signature();
            StatusBarText.Text = $"{Warps.Count} nodes across {_document.Areas.Length} source areas; matching warp objects must be placed separately";
        }

        private void AreaFilter_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can run during InitializeComponent, before the checkbox or document
            // exist.
            if (_document == null || ShowAllAreas == null) return;
            // The filter reads the checkbox and combo each time it runs. Assigning it refreshes
            // the view.
            try { FlushGrid(); CollectionViewSource.GetDefaultView(Warps).Filter = item => ShowAllAreas.IsChecked == true || item is WD.Node node && node.SourceArea == SourceAreaCombo.SelectedItem as string; }
            catch (Exception ex) { StatusBarText.Text = ex.Message; }
        }
        private void DuplicateWarp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FlushGrid();
                if (WarpGrid.SelectedItem is not WD.Node source) return;
                // Copies every field except Id, which NextId picks within the same source area.
                // Offset is not copied.
                var copy = new WD.Node { SourceArea = source.SourceArea, Id = WD.NextId(Warps, source.SourceArea), MacroType = source.MacroType,
                    DestLevel = source.DestLevel, DestArea = source.DestArea, DestNode = source.DestNode, Flags = source.Flags };
                Warps.Add(copy);
                WarpGrid.SelectedItem = copy;
                WarpGrid.ScrollIntoView(copy);
            }
            catch (Exception ex) { StatusBarText.Text = ex.Message; }
        }
        private void ValidateWarps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FlushGrid();
                string levelDirectory = Path.GetDirectoryName(_scriptPath)!;
                string[] problems = WarpConnectionChecks.Inspect(levelDirectory, Warps.ToList());
                MessageBox.Show(problems.Length == 0 ? "All destination nodes were found in the current source"
                    : string.Join("\n", problems), "Warp connection report");
            }
            catch (Exception ex) { StatusBarText.Text = ex.Message; }
        }

        private void AddWarp_Click(object sender, RoutedEventArgs e)
        {
            // New nodes need a source area so NextId can number them.
            if (SourceAreaCombo.SelectedItem is not string area) { StatusBarText.Text = "Select a source area first"; return; }
            string id;
            try { id = WD.NextId(Warps, area); } catch (Exception ex) { StatusBarText.Text = ex.Message; return; }
            string levelDirectory = Path.GetDirectoryName(_scriptPath)!;
            // Finds the level key whose value matches this level's folder name, so a new warp
            // points back into this level by default. The key is null when nothing matches.
            string destination = WarpConnectionChecks.Levels(Directory.GetParent(Directory.GetParent(levelDirectory)!.FullName)!.FullName)
                .FirstOrDefault(pair => pair.Value == Path.GetFileName(levelDirectory)).Key;
            // DestNode defaults to the area's first existing node, or else to the new node itself.
            // DestLevel falls back to the first warp's level, then "LEVEL_CASTLE".
            var node = new WD.Node { Id = id, DestNode = Warps.FirstOrDefault(existing => existing.SourceArea == area)?.Id ?? id,
                SourceArea = area, DestLevel = destination ?? Warps.FirstOrDefault()?.DestLevel ?? "LEVEL_CASTLE",
                DestArea = area };
            Warps.Add(node);
            WarpGrid.SelectedItem = node;
            WarpGrid.ScrollIntoView(node);
        }
        private void DeleteWarp_Click(object sender, RoutedEventArgs e)
        {
            // Only the list changes; the file is untouched until Save.
            if (WarpGrid.SelectedItem is WD.Node node) Warps.Remove(node);
        }
        private bool Save()
        {
            try
            {
                FlushGrid();
                if (_document == null) throw new InvalidOperationException("Load a level script before saving");
                // Reloading shows the nodes as written and resets _saved, so closing won't prompt.
                _document.Save(Warps.ToList()); Reload();
                StatusBarText.Text = "Saved; source areas, unrelated macros and original backup preserved";
                // A refresh failure still counts as saved and returns true.
                try { _reload?.Invoke(); }
                catch (Exception ex) { StatusBarText.Text = "Saved; level refresh failed: " + ex.Message; }
                return true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Warps were not saved", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
        }
        private void SaveButton_Click(object sender, RoutedEventArgs e) => Save();

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FlushGrid();
                if (Signature() != _saved && MessageBox.Show("Discard unsaved warp edits and reload?", "Reload warps", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                Reload();
            }
            catch (Exception ex) { StatusBarText.Text = ex.Message; }
        }
        /// <summary>
        /// Close runs the Closing handler, so unsaved edits still prompt.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
