/*
 * Lets a user edit one C function of a project's source, either as blocks parsed from that
 * function's existing code (blockView index 0) or as a separate SourceBlockProject that is
 * generated into C (index 1). Both modes change only in-memory state: game-code edits rewrite
 * source.Text, and program edits change the program's block tree. Prepare builds a SourceEditPlan
 * that is checked against the bytes read when the file was opened. Commit writes that plan only
 * while Stamp still equals the value recorded at preview time. The flags loading, inspecting,
 * gameSelecting and gameSwitching mute event handlers while the code itself sets controls, so
 * those changes are not taken as user edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer;

/// <summary>
/// All controls are fields so the event handlers wired in the constructor and the helper methods
/// share them. Many handlers report a problem by throwing InvalidOperationException,
/// InvalidDataException or IOException rather than returning a status.
/// </summary>
public sealed class SourceEditorWindow : Window
{
    /// <summary>
    /// Resolved project root that every relative source path is resolved against.
    /// </summary>
    readonly string root;
    /// <summary>
    /// Changing the module selection starts an asynchronous ScanFiles for that group.
    /// </summary>
    readonly ComboBox module = new() { Width = 125, ItemsSource = SourceEditorCatalog.Modules, Margin = new(3) };
    /// <summary>
    /// Its items are always the subset of available chosen by FilterFiles; a user selection opens
    /// that file through OpenSelected.
    /// </summary>
    readonly ComboBox files = new() { Width = 330, Margin = new(3), IsTextSearchEnabled = true };
    /// <summary>
    /// Lists the functions found in the open document; a change of selection runs FunctionChanged,
    /// which loads that function's blocks.
    /// </summary>
    readonly ComboBox functions = new() { Width = 260, Margin = new(3), DisplayMemberPath = nameof(SourceFunctionTarget.Name) };
    readonly TextBox fileSearch;
    readonly TreeView workspace = new() { Background = new SolidColorBrush(Color.FromRgb(28, 30, 35)), BorderThickness = new(0), AllowDrop = true };
    /// <summary>
    /// source is the editable working copy of the file text, and game-code edits are written into
    /// it; preview shows the plan diff and generated shows C or the selected block's text, and both
    /// are read-only.
    /// </summary>
    readonly TextBox first = new(), second = new(), dataType = new(), source = CodeBox(false), preview = CodeBox(true), generated = CodeBox(true);
    readonly TextBlock fieldHelp = new() { TextWrapping = TextWrapping.Wrap, Margin = new(5), Foreground = Brushes.Gainsboro };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(5) };
    readonly TabControl views = new();
    readonly Button commit;
    readonly Button updateBlock;
    /// <summary>
    /// Debounce for manual typing in Source text: each keystroke restarts the 350 ms interval, so
    /// the game-code tree is rebuilt once typing pauses instead of on every character.
    /// </summary>
    readonly DispatcherTimer gameRefresh = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Index 0 edits the function's existing code and index 1 edits the separate block program;
    /// most commands branch on SelectedIndex == 0.
    /// </summary>
    readonly ComboBox blockView = new() { Width = 180, Margin = new(3), ItemsSource = new[] { "Game code blocks", "My block program" }, SelectedIndex = 0 };
    /// <summary>
    /// The chosen string is passed as-is to GameCodeEditSession.Insert; DropGameBlock replaces it
    /// with "inside selected" when the drop target is a control block.
    /// </summary>
    readonly ComboBox gamePlacement = new()
    {
        Width = 140,
        Margin = new(3),
        ItemsSource = new[] { "after selected", "before selected", "inside selected", "function start" },
        SelectedIndex = 0
    };
    /// <summary>
    /// Each entry is a complete earlier copy of source.Text, not a diff. Both stacks are cleared on
    /// manual typing, on opening a file, on loading a design and after Commit, because the copies
    /// would no longer line up with the document.
    /// </summary>
    readonly Stack<string> gameUndo = new(), gameRedo = new();
    /// <summary>
    /// Parse of source.Text made by the last RenderGameCode; GameSession() refuses to use it once
    /// the text has changed.
    /// </summary>
    GameCodeEditSession? gameSession;
    /// <summary>
    /// gameInspector is the game block whose fields are shown, and gameDraft is true while those
    /// fields hold typed text that UpdateGameInspector has not yet applied.
    /// </summary>
    GameCodeBlock? gameInspector;
    /// <summary>
    /// gameSelecting stops InspectGameBlock from reacting to a selection it restores itself;
    /// gameSwitching does the same for the blockView handler when it reverts to index 0.
    /// </summary>
    bool gameDraft, gameSelecting, gameSwitching;
    /// <summary>
    /// Full file list from the latest finished scan; FilterFiles narrows it for display.
    /// </summary>
    IReadOnlyList<string> available = Array.Empty<string>();
    SourceBlockProject program = new();
    /// <summary>
    /// Open file: its Path, its Text and a byte Snapshot taken at open time, which Prepare compares
    /// with the disk to detect outside edits.
    /// </summary>
    ProjectFileDocument? document;
    SourceEditPlan? pending;
    /// <summary>
    /// Copy of Stamp() taken when pending was built; Commit saves only while the current Stamp
    /// still equals it.
    /// </summary>
    string? previewStamp;
    /// <summary>
    /// loading mutes selection and text handlers during programmatic updates; designDirty marks
    /// unsaved program blocks; inspecting mutes the field handlers while Inspect fills them;
    /// pendingRaw records whether the pending plan came from Source text.
    /// </summary>
    bool loading, designDirty, inspecting, pendingRaw;
    /// <summary>
    /// Incremented on each scan so that only the newest scan's result is applied.
    /// </summary>
    int scanGeneration;
    /// <summary>
    /// Pointer position at mouse-down, shared by the palette buttons and the workspace, for the
    /// 6-pixel drag threshold.
    /// </summary>
    Point dragStart;

    /// <summary>
    /// Resolves to null in the game-code view, because items there carry a GameCodeBlock tag rather
    /// than a SourceCodeBlock.
    /// </summary>
    SourceCodeBlock? selected => (workspace.SelectedItem as TreeViewItem)?.Tag as SourceCodeBlock;

    /// <summary>
    /// Shared factory for the three code panes: a Consolas font, no wrapping, and Tab and Enter
    /// accepted as text.
    /// </summary>
    static TextBox CodeBox(bool readOnly) =>
        new()
        {
            IsReadOnly = readOnly,
            AcceptsReturn = true,
            AcceptsTab = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(24, 24, 27)),
            Foreground = Brushes.Gainsboro,
            TextWrapping = TextWrapping.NoWrap
        };

    public SourceEditorWindow(string projectRoot, string initialModule = "mario")
    {
        // If the given path already has a src folder it is used as-is, as a full path; otherwise
        // ProjectObjectIndex.Root derives the root.
        root = Directory.Exists(Path.Combine(projectRoot, "src"))
            ? Path.GetFullPath(projectRoot)
            : ProjectObjectIndex.Root(projectRoot);

        var panel = ProjectToolsUi.Setup(this, "Source editor · visual C blocks");
        Width = 1400;
        Height = 900;
        MinWidth = 1050;
        MinHeight = 650;

        var toolbar = new WrapPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        panel.Children.Add(toolbar);
        toolbar.Children.Add(new TextBlock { Text = "Module", VerticalAlignment = VerticalAlignment.Center });
        toolbar.Children.Add(module);
        fileSearch = ProjectToolsUi.Input(toolbar, "Filter files", "", 125);
        toolbar.Children.Add(files);
        toolbar.Children.Add(functions);
        toolbar.Children.Add(blockView);
        // Passing true makes OpenSelected read the file again even when it is already open.
        ProjectToolsUi.Button(toolbar, "Reload source", () => OpenSelected(true));

        var commands = new WrapPanel();
        DockPanel.SetDock(commands, Dock.Top);
        panel.Children.Add(commands);
        ProjectToolsUi.Button(commands, "Load blocks", LoadDesign);
        ProjectToolsUi.Button(commands, "Save blocks", SaveDesign);
        ProjectToolsUi.Button(commands, "Preview block changes", () => Prepare(false));
        ProjectToolsUi.Button(commands, "Preview source changes", () => Prepare(true));
        // Stays disabled until Prepare produces a plan with at least one write; Invalidate
        // disables it again.
        commit = ProjectToolsUi.Button(commands, "Save previewed changes", Commit);
        commit.IsEnabled = false;

        var guidance = new TextBlock
        {
            Text = "Game code blocks edits the existing function. Select a block, change fields and click Update block; use the palette to insert at the chosen position, or Delete to remove it. Preview block changes before saving. Protected C remains available through Source text.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(5)
        };
        DockPanel.SetDock(guidance, Dock.Top);
        panel.Children.Add(guidance);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);

        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        panel.Children.Add(main);

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
        main.Children.Add(columns);

        var shelf = new StackPanel();
        var palette = new ScrollViewer { Content = shelf, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        columns.Children.Add(palette);
        shelf.Children.Add(new TextBlock { Text = "BLOCK PALETTE", Margin = new(6), FontWeight = FontWeights.Bold });
        // One palette button per SourceBlockKind. A click adds a new block; pressing and moving
        // more than 6 pixels starts a copy drag that carries the kind itself, which Drop and
        // DropGameBlock read.
        foreach (var kind in Enum.GetValues<SourceBlockKind>())
        {
            var button = ProjectToolsUi.Button(shelf, BlockText(kind), () => Add(SourceCodeBlock.Create(kind)));
            button.Background = BlockBrush(kind);
            button.Foreground = Brushes.White;
            button.PreviewMouseLeftButtonDown += (_, e) => dragStart = e.GetPosition(button);
            button.PreviewMouseMove += (_, e) =>
            {
                // Example: mouse down at (10,10) and a move to (14,15) give a length of about 6.4,
                // which exceeds 6 and starts the drag.
                if (e.LeftButton == MouseButtonState.Pressed && (e.GetPosition(button) - dragStart).Length > 6)
                    DragDrop.DoDragDrop(button, kind, DragDropEffects.Copy);
            };
        }
        shelf.Children.Add(new TextBlock { Text = "MODULE STARTERS", Margin = new(6), FontWeight = FontWeights.Bold });
        // Each starter goes through Mario, which wraps an assignment of the given field in a null
        // check on the Mario state pointer.
        ProjectToolsUi.Button(shelf, "Mario: health", () => Mario("health", "0x880"));
        ProjectToolsUi.Button(shelf, "Mario: vertical speed", () => Mario("vel[1]", "20.0f"));
        ProjectToolsUi.Button(shelf, "Mario: invincibility", () => Mario("invincTimer", "30"));
        ProjectToolsUi.Button(shelf, "Goddard: debug message", () =>
        {
            // Requires a target path under src/goddard/ and document text that already mentions
            // gd_printf, so the generated call names a function the file knows.
            if (!program.TargetFile.StartsWith("src/goddard/", StringComparison.Ordinal))
                throw new InvalidOperationException("Select a Goddard source file first");
            if (document is null || !document.Text.Contains("gd_printf"))
                throw new InvalidOperationException("Select a Goddard file that already declares or uses gd_printf");
            Add(new() { Kind = SourceBlockKind.Call, First = "gd_printf", Second = "\"lannerix block\\n\"" });
        });

        var editorPanel = new DockPanel { Margin = new(7, 0, 7, 0) };
        Grid.SetColumn(editorPanel, 1);
        columns.Children.Add(editorPanel);
        var editingControls = new WrapPanel();
        DockPanel.SetDock(editingControls, Dock.Top);
        editorPanel.Children.Add(editingControls);
        ProjectToolsUi.Button(editingControls, "Up", () => Move(-1));
        ProjectToolsUi.Button(editingControls, "Down", () => Move(1));
        ProjectToolsUi.Button(editingControls, "Nest", Nest);
        ProjectToolsUi.Button(editingControls, "Outdent", Outdent);
        ProjectToolsUi.Button(editingControls, "Duplicate", Duplicate);
        ProjectToolsUi.Button(editingControls, "Delete", Delete);
        // Clearing the selection makes the next Add append at the top level of the program, or
        // pass a null target to Insert in game view.
        ProjectToolsUi.Button(editingControls, "Root", () => { if (workspace.SelectedItem is TreeViewItem item) item.IsSelected = false; });
        // These buttons only restructure program blocks, so they start disabled (game view is the
        // default) and the blockView handler enables them only for index 1.
        var hookControls = editingControls.Children.OfType<Button>()
            .Where(b => b.Content as string is "Up" or "Down" or "Nest" or "Outdent" or "Duplicate").ToList();
        foreach (var button in hookControls)
            button.IsEnabled = false;
        editingControls.Children.Add(gamePlacement);
        ProjectToolsUi.Button(editingControls, "Undo game edit", () => GameUndo(false));
        ProjectToolsUi.Button(editingControls, "Redo", () => GameUndo(true));
        editorPanel.Children.Add(workspace);

        var inspector = new StackPanel();
        Grid.SetColumn(inspector, 2);
        columns.Children.Add(inspector);
        inspector.Children.Add(new TextBlock { Text = "SELECTED BLOCK", Margin = new(6), FontWeight = FontWeights.Bold });
        var firstRow = new WrapPanel();
        inspector.Children.Add(firstRow);
        // Replaces the field's initial TextBox with the input that ProjectToolsUi creates in the
        // row.
        first = ProjectToolsUi.Input(firstRow, "Target / condition / count", "", 280);
        var secondRow = new WrapPanel();
        inspector.Children.Add(secondRow);
        second = ProjectToolsUi.Input(secondRow, "Value / call arguments", "", 280);
        var typeRow = new WrapPanel();
        inspector.Children.Add(typeRow);
        dataType = ProjectToolsUi.Input(typeRow, "Local variable type", "int", 180);
        // Enabled only after the view is switched or a game block with editable fields is
        // inspected.
        updateBlock = ProjectToolsUi.Button(inspector, "Update block", UpdateBlock);
        updateBlock.IsEnabled = false;
        inspector.Children.Add(fieldHelp);
        // Typing takes one of three paths: ignored while Inspect fills the fields; in game view
        // only marks a draft for UpdateGameInspector to apply later; in program view written at
        // once into the selected block.
        foreach (var field in new[] { first, second, dataType })
            field.TextChanged += (_, _) =>
            {
                if (inspecting)
                    return;
                if (blockView.SelectedIndex == 0 && gameInspector is not null)
                {
                    gameDraft = true;
                    Invalidate();
                    status.Text = "Block fields changed. Click Update block, or Preview block changes to apply them.";
                    return;
                }
                var current = selected;
                if (current is null)
                    return;
                current.First = first.Text;
                current.Second = second.Text;
                current.DataType = dataType.Text.Trim();
                // Updates the label in the existing tree header instead of calling Render, which
                // would rebuild the tree and move focus out of the field being typed in.
                if (workspace.SelectedItem is TreeViewItem { Header: Border { Child: TextBlock text } })
                    text.Text = current.Label;
                designDirty = true;
                Invalidate();
                RefreshGenerated();
            };

        var grip = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.DimGray };
        Grid.SetRow(grip, 1);
        main.Children.Add(grip);
        views.Items.Add(new TabItem { Header = "Block C / selected source", Content = generated });
        views.Items.Add(new TabItem { Header = "Source text", Content = source });
        views.Items.Add(new TabItem { Header = "Change preview", Content = preview });
        Grid.SetRow(views, 2);
        main.Children.Add(views);

        // The loading guard stops the initial selection made in Loaded from scanning twice,
        // because Loaded calls ScanFiles itself.
        module.SelectionChanged +=async (_, _) =>
        {
            if (loading)
                return;
            await ScanFiles();
        };
        fileSearch.TextChanged += (_, _) => FilterFiles();
        files.SelectionChanged += (_, _) => { if (!loading) ProjectToolsUi.Guard(() => OpenSelected()); };
        functions.SelectionChanged += (_, _) => { if (!loading) ProjectToolsUi.Guard(FunctionChanged); };
        // A manual edit makes the undo copies and the inspected block's offsets stale, so they are
        // discarded. ApplyGameEdit and GameUndo set loading so their own text changes skip this
        // handler and keep their stacks.
        source.TextChanged += (_, _) =>
        {
            if (loading)
                return;
            gameUndo.Clear();
            gameRedo.Clear();
            gameInspector = null;
            gameDraft = false;
            Invalidate();
            gameRefresh.Stop();
            if (blockView.SelectedIndex == 0)
                gameRefresh.Start();
        };
        // Stops itself so that it fires once per typing pause; the tree is rebuilt only if the
        // game view is still active.
        gameRefresh.Tick += (_, _) =>
        {
            gameRefresh.Stop();
            if (blockView.SelectedIndex == 0)
                Render();
        };
        // Applies any pending game-field draft before switching. If that throws, the view is put
        // back to index 0 with gameSwitching set, so the SelectionChanged event raised by the
        // revert returns at once.
        blockView.SelectionChanged += (_, _) =>
        {
            if (gameSwitching)
                return;
            try
            {
                if (gameDraft)
                    UpdateGameInspector();
            }
            catch (Exception e)
            {
                status.Text = e.Message;
                gameSwitching = true;
                blockView.SelectedIndex = 0;
                gameSwitching = false;
                return;
            }
            workspace.AllowDrop = true;
            foreach (var hook in hookControls)
                hook.IsEnabled = blockView.SelectedIndex == 1;
            updateBlock.IsEnabled = true;
            Render();
        };
        workspace.SelectedItemChanged += (_, _) => Inspect();
        workspace.PreviewMouseLeftButtonDown += (_, e) => dragStart = e.GetPosition(workspace);
        // selected is null in game view, so only program blocks can be dragged; the drag carries
        // the block instance as a move.
        workspace.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || selected is null)
                return;
            var position = e.GetPosition(workspace);
            if ((position - dragStart).Length > 6) DragDrop.DoDragDrop(workspace, selected, DragDropEffects.Move);
        };
        workspace.Drop += Drop;
        // Palette kinds are accepted as copies and existing program blocks as moves; any other
        // data is refused.
        workspace.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(typeof(SourceBlockKind)) ? DragDropEffects.Copy
                : e.Data.GetDataPresent(typeof(SourceCodeBlock)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        Loaded += async (_, _) =>
        {
            loading = true;
            // Falls back to "mario" when the requested module is not in the catalog.
            module.SelectedItem = SourceEditorCatalog.Modules.Contains(initialModule) ? initialModule : "mario";
            loading = false;
            await ScanFiles();
        };
        Closing += (_, e) => e.Cancel = !CanLeave();
        Closed += (_, _) => gameRefresh.Stop();
        workspace.AllowDrop = true;
    }

    /// <summary>
    /// Work counts as unsaved when a game draft is pending, program blocks are dirty, or an open
    /// document's Source text differs from its loaded text; only then is the user asked, and Yes
    /// allows leaving.
    /// </summary>
    bool CanLeave() =>
        !(gameDraft || (document is not null || designDirty) && (designDirty || source.Text != document?.Text)) ||
        MessageBox.Show("Discard unsaved changes? Preview and save source edits, or use Save blocks for My block program.",
            "Unsaved source editor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Every change that could alter the output drops the preview and disables saving, so a stale
    /// plan can never be committed.
    /// </summary>
    void Invalidate()
    {
        pending = null;
        previewStamp = null;
        commit.IsEnabled = false;
    }

    /// <summary>
    /// Combines the program JSON and the source text, so any change to either after the preview
    /// makes Commit refuse.
    /// </summary>
    string Stamp() => program.ToJson() + "\n" + source.Text;

    async Task ScanFiles()
    {
        // Example: scans 1 and 2 start in quick succession; when scan 1 completes after scan 2
        // began, 1 != 2 and its result is dropped. The IsLoaded check also drops results that
        // arrive after the window closes.
        var generation = ++scanGeneration;
        var group = module.SelectedItem as string ?? "all source";
        try
        {
            var values = await Task.Run(() => SourceEditorCatalog.Files(root, group));
            if (generation != scanGeneration || !IsLoaded)
                return;
            available = values;
            FilterFiles();
            status.Text = $"{values.Count} source files in {group}";
        }
        catch (Exception e)
        {
            status.Text = e.Message;
        }
    }

    /// <summary>
    /// Case-insensitive substring filter. The previous selection is restored under loading so that
    /// rebuilding the list does not reopen the file.
    /// </summary>
    void FilterFiles()
    {
        if (fileSearch is null)
            return;
        var current = files.SelectedItem as string;
        loading = true;
        files.ItemsSource = available.Where(p => p.Contains(fileSearch.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
        files.SelectedItem = current;
        loading = false;
    }

    /// <summary>
    /// Returns without action when nothing is selected, or when the same file is already open and
    /// no reload was requested.
    /// </summary>
    void OpenSelected(bool reload = false)
    {
        if (files.SelectedItem is not string path || !reload && document is not null && path == program.TargetFile)
            return;
        // If the user keeps unsaved work, the file list goes back to the open file without
        // reopening it.
        if (!CanLeave())
        {
            loading = true;
            files.SelectedItem = program.TargetFile;
            loading = false;
            return;
        }
        document = ProjectFileDocument.Open(SourceEditorCatalog.Resolve(root, path));
        // A new program starts with an empty function name, so the FunctionChanged call below
        // always sees a change when the file has a function.
        program = new() { TargetFile = path };
        designDirty = false;
        gameUndo.Clear();
        gameRedo.Clear();
        gameInspector = null;
        gameDraft = false;
        // Source and the function list are filled under loading so their handlers do not fire;
        // FunctionChanged is then called once by hand.
        loading = true;
        try
        {
            source.Text = document.Text;
            functions.ItemsSource = SourceBlocks.Functions(document.Text);
            functions.SelectedIndex = functions.Items.Count > 0 ? 0 : -1;
        }
        finally
        {
            loading = false;
        }
        FunctionChanged();
        status.Text = $"Loaded {path}. Select a function for visual blocks, or use Source text for manual edits.";
    }

    /// <summary>
    /// Any pending game-field draft is applied first; if applying it throws, the previous function
    /// is reselected and the error is rethrown.
    /// </summary>
    void FunctionChanged()
    {
        if (document is null)
            return;
        if (gameDraft)
        {
            try { UpdateGameInspector(); }
            catch
            {
                loading = true;
                functions.SelectedItem = functions.Items.OfType<SourceFunctionTarget>().FirstOrDefault(f => f.Name == program.Function);
                loading = false;
                throw;
            }
        }
        var next = (functions.SelectedItem as SourceFunctionTarget)?.Name ?? "";
        if (next == program.Function)
            return;
        // Only unsaved program blocks prompt; answering No reselects the previous function under
        // loading.
        if (designDirty && MessageBox.Show("Discard block changes for the previous function?", "Unsaved blocks", MessageBoxButton.YesNo) == MessageBoxResult.No)
        {
            loading = true;
            functions.SelectedItem = functions.Items.OfType<SourceFunctionTarget>().FirstOrDefault(f => f.Name == program.Function);
            loading = false;
            return;
        }
        program.Function = next;
        // Cleared before reading, so a ReadManaged that throws or returns null leaves an empty
        // program; Render still runs in the finally.
        program.Blocks = new();
        designDirty = false;
        Invalidate();
        try
        {
            if (next.Length > 0)
                program.Blocks = SourceBlocks.ReadManaged(document.Text, next) ?? new();
        }
        finally
        {
            Render();
        }
    }

    (List<SourceCodeBlock> parent, SourceCodeBlock? self)? Locate(
        SourceCodeBlock target, List<SourceCodeBlock>? list = null, SourceCodeBlock? parent = null)
    {
        list ??= program.Blocks;
        if (list.Contains(target))
            return (list, parent);
        foreach (var child in list)
        {
            var match = Locate(target, child.Children, child);
            if (match is not null)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Shared end step of every program edit: mark it dirty, drop the preview and redraw with the
    /// given block selected.
    /// </summary>
    void Changed(SourceCodeBlock? select = null)
    {
        designDirty = true;
        Invalidate();
        Render(select);
    }

    /// <summary>
    /// In game view this delegates to RenderGameCode and ignores select. In program view it
    /// rebuilds the tree and selects select by reference, which raises SelectedItemChanged and so
    /// runs Inspect.
    /// </summary>
    void Render(SourceCodeBlock? select = null)
    {
        void AddItems(ItemCollection items, List<SourceCodeBlock> blocks)
        {
            foreach (var block in blocks)
            {
                var box = new Border
                {
                    Background = BlockBrush(block.Kind),
                    CornerRadius = new(7, 7, 7, 2),
                    Padding = new(10, 7, 10, 7),
                    Margin = new(2),
                    Child = new TextBlock { Text = block.Label, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 530 }
                };
                var item = new TreeViewItem
                {
                    Header = box,
                    Tag = block,
                    IsExpanded = true,
                    Foreground = Brushes.White
                };
                items.Add(item);
                AddItems(item.Items, block.Children);
                if (ReferenceEquals(block, select))
                    item.IsSelected = true;
            }
        }
        if (blockView.SelectedIndex == 0)
        {
            RenderGameCode();
            return;
        }
        workspace.Items.Clear();
        AddItems(workspace.Items, program.Blocks);
        RefreshGenerated();
    }

    /// <summary>
    /// Generate throws when block fields are invalid; a placeholder and the error message are shown
    /// instead.
    /// </summary>
    void RefreshGenerated()
    {
        try
        {
            generated.Text = SourceBlocks.Generate(program.Blocks);
            status.Text = "Blocks use a separate scope before the original body. Original function locals are not visible to them.";
        }
        catch (Exception e) { generated.Text = "/* Fix block fields to generate C. */"; status.Text = e.Message; }
    }

    /// <summary>
    /// Program placement: inside the selected block if it is a container, otherwise right after it
    /// among its siblings; with no selection, or one Locate cannot find, the block goes at the top
    /// level.
    /// </summary>
    void Add(SourceCodeBlock block)
    {
        if (document is null || program.Function.Length == 0)
            throw new InvalidOperationException("Select a source file and a unique function first");
        if (blockView.SelectedIndex == 0)
        {
            AddGameBlock(block);
            return;
        }
        if (selected is { } current && Locate(current) is var (parent, self))
        {
            if (current.IsContainer) current.Children.Add(block);
            else parent.Insert(parent.IndexOf(current) + 1, block);
        }
        else
        {
            program.Blocks.Add(block);
        }
        Changed(block);
    }

    /// <summary>
    /// Shows the selected item's fields and help; game view goes to InspectGameBlock.
    /// </summary>
    void Inspect()
    {
        if (blockView.SelectedIndex == 0)
        {
            InspectGameBlock();
            return;
        }
        if (workspace.SelectedItem is TreeViewItem { Tag: GameCodeBlock game })
        {
            first.IsEnabled = second.IsEnabled = dataType.IsEnabled = false;
            // An End beyond the current text means the offsets are stale, so the tree is rebuilt
            // rather than slicing out of range.
            if (game.End > source.Text.Length)
            {
                RenderGameCode();
                return;
            }
            generated.Text = game.Text(source.Text);
            views.SelectedIndex = 0;
            source.Select(game.Start, game.Length);
            var lineNumber = source.Text[..game.Start].Count(c => c == '\n') + 1;
            fieldHelp.Text = $"Existing game code · {game.Kind}\n{program.TargetFile}:{lineNumber}\n\nThis block view is read-only. Source text edits refresh it automatically. Unsupported C remains visible as source blocks.";
            status.Text = $"Selected existing {game.Kind} block at line {lineNumber}. No source changes are made by browsing.";
            return;
        }
        if (selected is not { } block)
        {
            first.IsEnabled = second.IsEnabled = dataType.IsEnabled = false;
            fieldHelp.Text = "Select a block to edit its fields.";
            return;
        }
        // Set so that filling the fields does not write back into the block or mark the design
        // dirty.
        inspecting = true;
        first.Text = block.First;
        second.Text = block.Second;
        dataType.Text = block.DataType;
        inspecting = false;
        // Only kinds that need a value, such as assignments, calls and declarations, take the
        // second field; only Declare takes a type, and Else takes no fields.
        second.IsEnabled = block.Kind is SourceBlockKind.Set or SourceBlockKind.Add or SourceBlockKind.Multiply or SourceBlockKind.Call or SourceBlockKind.Declare;
        first.IsEnabled = block.Kind != SourceBlockKind.Else;
        dataType.IsEnabled = block.Kind == SourceBlockKind.Declare;
        fieldHelp.Text = block.Kind switch
        {
            SourceBlockKind.Call => "Target is a C function name; value contains comma-separated arguments. The selected source must declare the function.",
            SourceBlockKind.Declare => "Use int, float, short, unsigned int, s16, s32, u16, u32, or f32. Declarations are emitted before statements in each scope; initialization stays at this block position.",
            SourceBlockKind.Repeat or SourceBlockKind.While => "Loops execute within one function call, not over multiple game frames. Repeat evaluates its count once. Use a terminating condition for while.",
            SourceBlockKind.Else => "Place else as the final child of an if block. Drop statements inside it.",
            _ => "Use C expressions, for example m->health, gMarioState->vel[1], or value > 0. Names and types depend on the selected source."
        };
    }

    /// <summary>
    /// In program view the fields were already copied live; copying them again and calling Changed
    /// redraws the tree and regenerates C.
    /// </summary>
    void UpdateBlock()
    {
        if (blockView.SelectedIndex == 0)
        {
            UpdateGameInspector();
            return;
        }
        if (selected is not { } block)
            return;
        block.First = first.Text;
        block.Second = second.Text;
        block.DataType = dataType.Text.Trim();
        Changed(block);
    }

    /// <summary>
    /// Moves within the same parent list only; a move past either end, such as delta -1 at index 0,
    /// is ignored.
    /// </summary>
    void Move(int delta)
    {
        if (selected is { } block && Locate(block) is var (parent, self))
        {
            var index = parent.IndexOf(block);
            var target = index + delta;
            if (target < 0 || target >= parent.Count)
                return;
            parent.RemoveAt(index);
            parent.Insert(target, block);
            Changed(block);
        }
    }

    /// <summary>
    /// Removes the block together with its children and leaves nothing selected.
    /// </summary>
    void Delete()
    {
        if (blockView.SelectedIndex == 0)
        {
            DeleteGameBlock();
            return;
        }
        if (selected is { } block && Locate(block) is var (parent, self))
        {
            parent.Remove(block);
            Changed();
        }
    }

    /// <summary>
    /// The JSON round trip builds a deep copy, so the duplicate's children are new objects, not
    /// shared with the original.
    /// </summary>
    void Duplicate()
    {
        if (selected is not { } block || Locate(block) is not var (parent, self))
            return;
        var copy = System.Text.Json.JsonSerializer.Deserialize<SourceCodeBlock>(
            System.Text.Json.JsonSerializer.Serialize(block))!;
        parent.Insert(parent.IndexOf(block) + 1, copy);
        Changed(copy);
    }

    /// <summary>
    /// Makes the block the last child of the sibling just before it, which must be a container; the
    /// first block, or one after a non-container, throws.
    /// </summary>
    void Nest()
    {
        if (selected is not { } block || Locate(block) is not var (parent, self))
            return;
        var index = parent.IndexOf(block);
        if (index == 0 || !parent[index - 1].IsContainer)
            throw new InvalidOperationException("Move this block after a control block to nest it");
        var container = parent[index - 1];
        parent.Remove(block);
        container.Children.Add(block);
        Changed(block);
    }

    /// <summary>
    /// self is the container that owns the block; the block moves to sit right after that container
    /// in the grandparent list. Top-level blocks, where self is null, are left as they are.
    /// </summary>
    void Outdent()
    {
        if (selected is not { } block || Locate(block) is not var (parent, self))
            return;
        if (self is not null && Locate(self) is var (grandParent, _))
        {
            parent.Remove(block);
            grandParent.Insert(grandParent.IndexOf(self) + 1, block);
            Changed(block);
        }
    }

    void Drop(object sender, DragEventArgs e)
    {
        if (blockView.SelectedIndex == 0)
        {
            DropGameBlock(e);
            return;
        }
        ProjectToolsUi.Guard(() =>
        {
            TreeViewItem? targetItem = null;
            // Walks up the visual tree from the element under the pointer to the nearest
            // TreeViewItem, stopping at the workspace.
            for (var current = e.OriginalSource as DependencyObject; current is not null && !ReferenceEquals(current, workspace); current = VisualTreeHelper.GetParent(current))
                if (current is TreeViewItem item)
                {
                    targetItem = item;
                    break;
                }
            var target = (targetItem as FrameworkElement)?.Tag as SourceCodeBlock;
            var existing = e.Data.GetData(typeof(SourceCodeBlock)) as SourceCodeBlock;
            (List<SourceCodeBlock> parent, SourceCodeBlock? self) location;
            if (existing is not null)
            {
                // Dropping a block on itself or a descendant would attach the subtree to its own
                // inside, so it is refused.
                if (target is not null && Contains(existing, target))
                    throw new InvalidOperationException("A block cannot be dropped inside itself or a descendant");
                location = Locate(existing) ?? throw new InvalidOperationException("The dragged block no longer exists");
                // The dragged block is detached first so that it can be inserted again below
                // without appearing twice.
                location.parent.Remove(existing);
            }
            else if (e.Data.GetData(typeof(SourceBlockKind)) is SourceBlockKind kind)
                existing = SourceCodeBlock.Create(kind);
            if (existing is null) return;
            if (document is null || program.Function.Length == 0)
                throw new InvalidOperationException("Select a source file and function first");
            // Same placement as Add: top level with no target, inside a container target,
            // otherwise right after the target.
            if (target is null)
                program.Blocks.Add(existing);
            else if (target.IsContainer)
                target.Children.Add(existing);
            else if (Locate(target) is { } found)
                found.parent.Insert(found.parent.IndexOf(target) + 1, existing);
            Changed(existing);
        });
        e.Handled = true;
    }

    /// <summary>
    /// Reference-based check of whether child is parent or any of its descendants.
    /// </summary>
    static bool Contains(SourceCodeBlock parent, SourceCodeBlock child) =>
        ReferenceEquals(parent, child) || parent.Children.Any(b => Contains(b, child));

    void Mario(string field, string value)
    {
        if (document is null || !program.TargetFile.StartsWith("src/game/mario", StringComparison.Ordinal))
            throw new InvalidOperationException("Select a Mario source file first");
        // Uses m when the selected function's signature matches a MarioState *m parameter,
        // otherwise gMarioState if the file mentions it, otherwise throws.
        var marioState = System.Text.RegularExpressions.Regex.IsMatch((functions.SelectedItem as SourceFunctionTarget)?.Signature ?? "", @"\bMarioState\s*\*\s*m\b")
            ? "m" : document.Text.Contains("gMarioState") ? "gMarioState" : throw new InvalidOperationException("Select a Mario function with a MarioState *m parameter or a declared gMarioState global");
        // Example: Mario("health", "0x880") with an m parameter adds an If "m != NULL" holding a
        // Set of m->health to 0x880.
        Add(new()
        {
            Kind = SourceBlockKind.If,
            First = marioState + " != NULL",
            Children = [new() { Kind = SourceBlockKind.Set, First = $"{marioState}->{field}", Second = value }]
        });
    }

    void Prepare(bool raw)
    {
        // Game-code edits already live in Source text, so in game view the preview is always taken
        // from that text after any draft is applied.
        if (!raw && blockView.SelectedIndex == 0)
        {
            if (gameDraft)
                UpdateGameInspector();
            raw = true;
        }
        Invalidate();
        if (document is null)
            throw new InvalidOperationException("Select a source file first");
        // Compares the disk bytes with the snapshot taken at open time, so edits made outside this
        // window stop the preview.
        if (!File.ReadAllBytes(document.Path).SequenceEqual(document.Snapshot))
            throw new IOException("Source changed externally. Reload before previewing changes.");
        // A block preview rebuilds the file from document.Text, so it would silently drop manual
        // Source text edits; it is refused instead.
        if (!raw && source.Text != document.Text)
            throw new InvalidOperationException("Save or discard manual source changes before applying blocks");
        if (!raw && selected is { } edited)
        {
            edited.First = first.Text;
            edited.Second = second.Text;
            edited.DataType = dataType.Text.Trim();
        }
        var text = raw ? source.Text : SourceBlocks.Apply(document.Text, program.Function, program.Blocks);
        var plan = new SourceEditPlan();
        plan.Read(document.Path);
        // Checks again that the version read into the plan matches the snapshot, catching a change
        // made between the earlier check and this read.
        if (plan.ExpectedVersions[document.Path] is not { } expected || !expected.SequenceEqual(document.Snapshot))
            throw new IOException("Source changed while preparing the preview. Reload before saving.");
        plan.Write(document.Path, text);
        preview.Text = plan.Writes.Count == 0
            ? "No source changes."
            : plan.Preview(root);
        pending = plan;
        pendingRaw = raw;
        previewStamp = Stamp();
        // The stamp and the raw flag are kept with the plan so Commit can confirm nothing changed
        // and know which dirty flag to clear.
        commit.IsEnabled = plan.Writes.Count > 0;
        views.SelectedIndex = 2;
        status.Text = "Review the preview, then save. Source saves keep first backups and reject external edits. Build the game to validate C syntax, symbols and runtime behavior.";
    }

    /// <summary>
    /// Refuses unless a preview exists and nothing in the program or source text changed after it.
    /// </summary>
    void Commit()
    {
        if (pending is null || previewStamp != Stamp())
            throw new InvalidOperationException("Preview the current changes before saving");
        pending.Commit();
        // Reopening refreshes the snapshot, so the next preview compares against the contents just
        // written.
        document = ProjectFileDocument.Open(document!.Path);
        gameUndo.Clear();
        gameRedo.Clear();
        gameDraft = false;
        gameInspector = null;
        loading = true;
        try
        {
            source.Text = document.Text;
            functions.ItemsSource = SourceBlocks.Functions(document.Text);
            functions.SelectedItem = functions.Items.OfType<SourceFunctionTarget>().FirstOrDefault(f => f.Name == program.Function);
        }
        finally
        {
            loading = false;
        }
        // A Source text save does not apply the program blocks, so they stay dirty; only a block
        // preview clears designDirty.
        if (!pendingRaw)
            designDirty = false;
        Invalidate();
        status.Text = "Source saved with conflict checks and first backup. Build the game to validate the changes.";
        if (blockView.SelectedIndex == 0)
            RenderGameCode();
    }

    /// <summary>
    /// Exports only My block program; game-code edits are saved through preview and commit.
    /// </summary>
    void SaveDesign()
    {
        if (blockView.SelectedIndex == 0)
            throw new InvalidOperationException("Use Preview block changes and Save previewed changes to save game code. Save blocks exports My block program.");
        if (selected is { } block)
        {
            block.First = first.Text;
            block.Second = second.Text;
            block.DataType = dataType.Text.Trim();
            Invalidate();
        }
        // Generate is called only to check the fields; it throws before the dialog opens when a
        // block is invalid, and its output is unused.
        SourceBlocks.Generate(program.Blocks);
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Lannerix blocks (*.randblocks.json)|*.randblocks.json", FileName = "source.randblocks.json" };
        if (dialog.ShowDialog(this) != true)
            return;
        File.WriteAllText(dialog.FileName, program.ToJson());
        designDirty = false;
        status.Text = "Block project saved: " + dialog.FileName;
    }

    /// <summary>
    /// The unsaved-work prompt comes only after a file has been chosen, so cancelling the dialog
    /// never asks.
    /// </summary>
    void LoadDesign()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Lannerix blocks (*.randblocks.json)|*.randblocks.json|JSON (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true || !CanLeave())
            return;
        var loaded = SourceBlockProject.Parse(File.ReadAllText(dialog.FileName));
        var loadedDocument = ProjectFileDocument.Open(SourceEditorCatalog.Resolve(root, loaded.TargetFile));
        // Exactly one function with the saved name must exist: a count of 0 means missing and 2 or
        // more means ambiguous.
        if (SourceBlocks.Functions(loadedDocument.Text).Count(f => f.Name == loaded.Function) != 1)
            throw new InvalidDataException("The saved target function is missing or ambiguous in this project");
        document = loadedDocument;
        program = loaded;
        designDirty = false;
        gameUndo.Clear();
        gameRedo.Clear();
        gameInspector = null;
        gameDraft = false;
        loading = true;
        try
        {
            // The file list is narrowed to the design's target file, under loading, so selecting
            // it does not run OpenSelected.
            files.ItemsSource = new[] { loaded.TargetFile };
            files.SelectedItem = loaded.TargetFile;
            source.Text = loadedDocument.Text;
            functions.ItemsSource = SourceBlocks.Functions(loadedDocument.Text);
            functions.SelectedItem = functions.Items.OfType<SourceFunctionTarget>().First(f => f.Name == loaded.Function);
        }
        finally
        {
            loading = false;
        }
        blockView.SelectedIndex = 1;
        Invalidate();
        Render();
        status.Text = "Loaded block design. Preview before applying it to this project.";
    }

    /// <summary>
    /// Parses source.Text into a new session on each call, so block offsets always refer to the
    /// current text.
    /// </summary>
    void RenderGameCode()
    {
        workspace.Items.Clear();
        first.IsEnabled = second.IsEnabled = dataType.IsEnabled = false;
        if (document is null || program.Function.Length == 0)
        {
            generated.Text = "Select a source file and function to see its existing code as blocks.";
            return;
        }
        try
        {
            gameSession = new(source.Text, program.Function);
            var blocks = gameSession.Blocks;
            var total = 0;
            void AddItems(ItemCollection items, IReadOnlyList<GameCodeBlock> children)
            {
                foreach (var game in children)
                {
                    // Blocks whose text is blank are skipped together with their children and are
                    // not counted in total.
                    if (string.IsNullOrWhiteSpace(game.Text(source.Text)))
                        continue;
                    total++;
                    var color = game.Kind switch
                    {
                        "if" or "do" or "else" or "case" or "while" or "for" or "switch" => Color.FromRgb(161, 104, 22),
                        "call" => Color.FromRgb(110, 65, 160),
                        "assignment" => Color.FromRgb(37, 105, 175),
                        "declaration" => Color.FromRgb(35, 126, 90),
                        "flow" => Color.FromRgb(150, 60, 80),
                        _ => Color.FromRgb(75, 80, 95)
                    };
                    // Labels longer than 180 characters are cut to 180 and end with an ellipsis.
                    var label = game.Label.Length > 180 ? game.Label[..180] + "…" : game.Label;
                    var box = new Border
                    {
                        Background = new SolidColorBrush(color),
                        CornerRadius = new(8, 8, 8, 2),
                        Padding = new(10, 7, 10, 7),
                        Margin = new(2),
                        Child = new TextBlock { Text = label, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 530 },
                        ToolTip = "Select to inspect the original C source"
                    };
                    var item = new TreeViewItem
                    {
                        Header = box,
                        Tag = game,
                        IsExpanded = true,
                        Foreground = Brushes.White
                    };
                    items.Add(item);
                    AddItems(item.Items, game.Children);
                }
            }
            AddItems(workspace.Items, blocks);
            generated.Text = $"Select any game-code block to inspect its exact source.\n\n{program.Function} · {total} blocks";
            fieldHelp.Text = "Select a supported block to change its fields. Use the palette and insertion position to add blocks, or Delete to remove one. Unsupported source and regional blocks remain protected.";
            status.Text = $"{program.Function}: {total} game-code blocks. Edits are staged in Source text; preview before saving.";
        }
        catch (Exception e)
        {
            generated.Text = "Game-code block view unavailable: " + e.Message + "\nThe Source text view remains available.";
            status.Text = e.Message;
        }
    }

    /// <summary>
    /// Returns the session only while its Source equals the current text; otherwise its offsets
    /// could point at the wrong code.
    /// </summary>
    GameCodeEditSession GameSession()
    {
        if (gameSession is null || gameSession.Source != source.Text)
            throw new InvalidDataException("Source changed since these blocks were displayed. Refresh the game-code view before editing.");
        return gameSession;
    }

    /// <summary>
    /// Flattens the tree depth-first, each item before its children.
    /// </summary>
    IEnumerable<TreeViewItem> GameItems(ItemCollection items) =>
        items.OfType<TreeViewItem>().SelectMany(item => new[] { item }.Concat(GameItems(item.Items)));

    /// <summary>
    /// Stages a full new text as one undoable game edit and tries to keep the edited block
    /// selected.
    /// </summary>
    void ApplyGameEdit(string updated, GameCodeBlock? selection = null)
    {
        var previous = source.Text;
        if (previous == updated)
        {
            gameDraft = false;
            return;
        }
        // Common prefix and common suffix mark the changed region. The suffix loop stops at
        // previous.Length - prefix so the two regions never overlap.
        var prefix = 0;
        while (prefix < previous.Length && prefix < updated.Length && previous[prefix] == updated[prefix])
            prefix++;
        var suffix = 0;
        while (suffix < previous.Length - prefix && suffix < updated.Length - prefix &&
               previous[^(suffix + 1)] == updated[^(suffix + 1)])
            suffix++;
        // Example: previous length 100, updated 110, prefix 40, suffix 50. A Start of 60 lies in
        // the unchanged tail and becomes 70; 45 lies in the changed region and becomes 40; 30
        // stays 30. With no selection, -1 stays -1.
        var selectionStart = selection?.Start ?? -1;
        if (selectionStart >= previous.Length - suffix)
            selectionStart += updated.Length - previous.Length;
        else if (selectionStart > prefix)
            selectionStart = prefix;
        gameUndo.Push(previous);
        gameRedo.Clear();
        gameDraft = false;
        gameInspector = null;
        gameRefresh.Stop();
        // Set under loading so the manual-edit handler does not clear the stacks just pushed.
        loading = true;
        try { source.Text = updated; }
        finally { loading = false; }
        Invalidate();
        RenderGameCode();
        if (selection is not null)
        {
            // Reselects the block in the rebuilt tree whose Start equals the mapped offset and
            // whose kind is unchanged.
            var item = GameItems(workspace.Items).FirstOrDefault(item =>
                item.Tag is GameCodeBlock block && block.Start == selectionStart && block.Kind == selection.Kind);
            if (item is not null)
            {
                item.IsSelected = true;
                item.BringIntoView();
            }
        }
        status.Text = "Game-code changes staged. Preview block changes, review the diff, then save. Undo is available before saving.";
    }

    void InspectGameBlock()
    {
        if (gameSelecting)
            return;
        var block = (workspace.SelectedItem as TreeViewItem)?.Tag as GameCodeBlock;
        // Moving to another block while a draft is pending applies the draft first; ApplyGameEdit
        // then selects the newly clicked block. If the draft fails, the previously inspected item
        // is reselected with gameSelecting set.
        if (gameDraft && gameInspector is not null && !ReferenceEquals(block, gameInspector))
        {
            try { UpdateGameInspector(block); }
            catch (Exception e)
            {
                status.Text = e.Message;
                gameSelecting = true;
                var inspected = GameItems(workspace.Items).FirstOrDefault(item => ReferenceEquals(item.Tag, gameInspector));
                if (inspected is not null)
                    inspected.IsSelected = true;
                gameSelecting = false;
            }
            return;
        }
        gameInspector = block;
        gameDraft = false;
        if (block is null)
        {
            first.IsEnabled = second.IsEnabled = dataType.IsEnabled = updateBlock.IsEnabled = false;
            return;
        }
        try
        {
            // A null result marks a protected or structural block: its fields stay empty and
            // disabled.
            var fields = GameSession().Fields(block);
            inspecting = true;
            try
            {
                first.Text = fields?.First ?? "";
                second.Text = fields?.Second ?? "";
                dataType.Text = fields?.DataType ?? "";
            }
            finally { inspecting = false; }
            first.IsEnabled = fields is not null;
            second.IsEnabled = fields?.HasSecond == true;
            dataType.IsEnabled = fields?.HasType == true;
            updateBlock.IsEnabled = fields is not null;
            generated.Text = block.Text(source.Text);
            views.SelectedIndex = 0;
            source.Select(block.Start, block.Length);
            var lineNumber = source.Text[..block.Start].Count(c => c == '\n') + 1;
            fieldHelp.Text = $"{program.TargetFile}:{lineNumber}\n{block.Kind}\n\n" +
                             (fields?.Help ?? "This block has no supported fields. Source, regional sections, case labels, and generated hooks are protected; use Source text or My block program as appropriate.");
            status.Text = fields is null
                ? "Selected protected or structural game-code block."
                : "Edit fields and click Update block. Changes stay in the editor until previewed and saved.";
        }
        catch (Exception e)
        {
            first.IsEnabled = second.IsEnabled = dataType.IsEnabled = updateBlock.IsEnabled = false;
            gameInspector = null;
            gameDraft = false;
            status.Text = e.Message;
        }
    }

    /// <summary>
    /// Update returns the whole new source text; the selection to keep defaults to the block being
    /// edited.
    /// </summary>
    void UpdateGameInspector(GameCodeBlock? nextSelection = null)
    {
        if (gameInspector is null)
            return;
        var updated = GameSession().Update(gameInspector, first.Text, second.Text, dataType.Text);
        var selection = nextSelection ?? gameInspector;
        gameDraft = false;
        ApplyGameEdit(updated, selection);
    }

    void AddGameBlock(SourceCodeBlock block)
    {
        if (gameDraft)
            UpdateGameInspector();
        // Read after any draft is applied, because applying a draft rebuilds the tree; this local
        // hides the selected property.
        var selected = (workspace.SelectedItem as TreeViewItem)?.Tag as GameCodeBlock;
        var updated = GameSession().Insert(selected, [block], gamePlacement.SelectedItem as string ?? "after selected");
        ApplyGameEdit(updated);
    }

    void DeleteGameBlock()
    {
        if (gameDraft)
            UpdateGameInspector();
        if ((workspace.SelectedItem as TreeViewItem)?.Tag is not GameCodeBlock block)
            return;
        ApplyGameEdit(GameSession().Remove(block));
    }

    /// <summary>
    /// Both directions use the same steps: push the current text on the opposite stack, then
    /// restore the popped copy. Example: undo holds [A] and the text is B; undo moves B to redo and
    /// shows A.
    /// </summary>
    void GameUndo(bool redo)
    {
        if (blockView.SelectedIndex != 0)
            return;
        if (gameDraft) UpdateGameInspector();
        var from = redo ? gameRedo : gameUndo;
        var to = redo ? gameUndo : gameRedo;
        if (from.Count == 0)
            return;
        to.Push(source.Text);
        var value = from.Pop();
        gameInspector = null;
        gameDraft = false;
        gameRefresh.Stop();
        loading = true;
        try { source.Text = value; }
        finally { loading = false; }
        Invalidate();
        RenderGameCode();
        status.Text = "Game-code edit " + (redo ? "restored" : "undone") + ". Preview before saving.";
    }

    void DropGameBlock(DragEventArgs e)
    {
        ProjectToolsUi.Guard(() =>
        {
            // Only palette kinds are accepted here; dragging existing game blocks is not handled.
            if (e.Data.GetData(typeof(SourceBlockKind)) is not SourceBlockKind kind)
                return;
            if (gameDraft)
                UpdateGameInspector();
            GameCodeBlock? target = null;
            for (var current = e.OriginalSource as DependencyObject; current is not null && !ReferenceEquals(current, workspace); current = VisualTreeHelper.GetParent(current))
                if (current is TreeViewItem treeItem && treeItem.Tag is GameCodeBlock match)
                {
                    target = match;
                    break;
                }
            // Dropping onto a control block always inserts inside it, whatever the placement box
            // says.
            var position = target?.Kind is "if" or "else" or "while" or "for" or "do" or "scope"
                ? "inside selected"
                : gamePlacement.SelectedItem as string ?? "after selected";
            ApplyGameEdit(GameSession().Insert(target, [SourceCodeBlock.Create(kind)], position));
        });
        e.Handled = true;
    }

    /// <summary>
    /// Friendlier palette captions for some kinds; the remaining kinds show their enum name.
    /// </summary>
    static string BlockText(SourceBlockKind kind) => kind switch
    {
        SourceBlockKind.Set => "Set variable / field",
        SourceBlockKind.Add => "Change by",
        SourceBlockKind.Multiply => "Multiply by",
        SourceBlockKind.Call => "Call function",
        SourceBlockKind.Declare => "Local variable",
        _ => kind.ToString()
    };

    /// <summary>
    /// Uses the same colours as the matching game-code kinds in RenderGameCode, so program blocks
    /// and existing code look alike.
    /// </summary>
    static Brush BlockBrush(SourceBlockKind kind) => new SolidColorBrush(kind switch
    {
        SourceBlockKind.If or SourceBlockKind.Else or SourceBlockKind.Repeat or SourceBlockKind.While => Color.FromRgb(161, 104, 22),
        SourceBlockKind.Call => Color.FromRgb(110, 65, 160),
        SourceBlockKind.Declare => Color.FromRgb(35, 126, 90),
        _ => Color.FromRgb(37, 105, 175)
    });
}
