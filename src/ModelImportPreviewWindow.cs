/*
 * Shows an imported EditableGeometry in a WPF 3D preview so it can be positioned, rotated, scaled
 * and re-textured before it is added to a level. Every field edit calls Refresh, which transforms
 * the untouched source again, checks limits, can snap it onto collision ground, renders it and
 * test-builds the mesh output. Only when all of that succeeds is Result set and the confirm button
 * enabled. The window runs either modally through DialogResult or modeless through
 * ShowForPlacementAsync, where it can hide while a point is picked in the level and get it back
 * through PlaceOnTerrain.
 */
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Sm64DecompLevelViewer;

public sealed class ModelImportPreviewWindow : Window
{
    /// <summary>
    /// Untransformed geometry: each Refresh builds a new transformed copy from the field values, so
    /// transforms never add up, while material edits change the ImportedMaterial objects in its
    /// Materials list in place.
    /// </summary>
    private readonly EditableGeometry source;
    private readonly Viewport3D viewport = new();
    private readonly Model3DGroup scene = new();
    /// <summary>
    /// Level terrain is kept in its own group so shift-click hit tests can accept only terrain hits
    /// and ignore the model being placed.
    /// </summary>
    private readonly Model3DGroup terrainScene = new();
    private readonly CollisionMesh? ground;
    /// <summary>
    /// Triangle set passed on to GroundOffset together with the collision mesh.
    /// </summary>
    private readonly ISet<int>? excludedGround;
    private readonly CheckBox snapToGround = new()
    {
        Content = "Keep model on ground", Foreground = Brushes.White, Margin = new(0, 8, 0, 4)
    };
    /// <summary>
    /// While true, Refresh returns at once, so position text written in code does not start a new
    /// refresh half-way (for example after only X has changed).
    /// </summary>
    private bool updatingPlacement;
    public event Action? PickInLevelRequested;
    /// <summary>
    /// Modeless entry point: the task completes when the window closes, with true only if
    /// Finish(true) ran first. RunContinuationsAsynchronously keeps the awaiting code from running
    /// inside the Closed event.
    /// </summary>
    public Task<bool> ShowForPlacementAsync(Window owner)
    {
        modeless = true;
        Owner = owner;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Closed += (_, _) => completion.TrySetResult(accepted);
        Show();
        return completion.Task;
    }
    private void Finish(bool success)
    {
        // In modeless mode the outcome is stored for the Closed handler; in modal mode setting
        // DialogResult ends ShowDialog.
        if (modeless) { accepted = success; Close(); }
        else DialogResult = success;
    }
    public void ResumePlacement()
    {
        // After closing, requests to reshow are ignored; the window may only be hidden because
        // BeginPickInLevel ran.
        if (closed) return;
        if (!IsVisible) Show();
        Activate();
    }
    public void BeginPickInLevel()
    {
        // Picking in the level needs the owner window to stay usable, so it is allowed only in
        // modeless mode; the window hides, hands focus to the owner and raises
        // PickInLevelRequested.
        if (!modeless) return;
        Hide(); Owner?.Activate();
        PickInLevelRequested?.Invoke();
    }
    public void PlaceOnTerrain(Vector3 hit)
    {
        if (closed) return;
        try
        {
            // The model is transformed at the origin to get its bounds relative to its own
            // position. With no vertices, Aggregate throws and the message ends up in the status
            // line.
            var transformed = ModelImportService.Transform(source, Vector3.Zero, Read(scale), Read(rotation));
            Vector3 min = transformed.Vertices.Aggregate(Vector3.ComponentMin), max = transformed.Vertices.Aggregate(Vector3.ComponentMax);
            updatingPlacement = true;
            // Centres the model on the hit in X and Z and puts its lowest point one unit above it.
            // Example: hit (100, 50, 200) with bounds min (-10, 0, -20), max (10, 30, 20) gives
            // position X 100, Z 200, Y 51.
            position[0].Text = (hit.X - (min.X + max.X) / 2).ToString("G", CultureInfo.InvariantCulture);
            position[2].Text = (hit.Z - (min.Z + max.Z) / 2).ToString("G", CultureInfo.InvariantCulture);
            position[1].Text = (hit.Y - min.Y + 1).ToString("G", CultureInfo.InvariantCulture);
            updatingPlacement = false;
            // Checking the box can itself raise Checked and refresh, and the explicit Refresh
            // covers the case where it was already checked; with ground present the snap then
            // corrects Y.
            snapToGround.IsChecked = ground != null; Refresh(); Frame();
            if (modeless) ResumePlacement();
        }
        catch (Exception ex) { updatingPlacement = false; status.Text = ex.Message; }
    }
    /// <summary>
    /// Orbit camera state: angles in radians, distance in level units from target.
    /// </summary>
    private double yaw = .6, pitch = .3, distance = 500;
    /// <summary>
    /// ready keeps Refresh idle until the constructor has built every control; editingMaterial
    /// stops UpdateMaterial from reacting while SelectMaterial fills the editors.
    /// </summary>
    private bool ready = false, editingMaterial, modeless, accepted, closed;
    private Point previous;
    private Point3D target;
    private readonly PerspectiveCamera camera = new() { FieldOfView = 45, NearPlaneDistance = .01 };
    private readonly TextBox[] position = new TextBox[3], rotation = new TextBox[3], scale = new TextBox[3];
    private readonly ComboBox materials = new() { MinWidth = 230, DisplayMemberPath = "Name" };
    private readonly TextBox tint = new();
    private readonly ComboBox wrapS = new(), wrapT = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(8) };
    private readonly TextBlock textureInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
    private readonly Button confirm = new()
        { Content = "Import into level", Padding = new(18, 8, 18, 8), IsDefault = true };
    private readonly Image thumbnail = new() { Height = 100, Stretch = Stretch.Uniform, Margin = new(0, 8, 0, 8) };
    /// <summary>
    /// Last color or wrap error; while set, Refresh refuses to produce a Result.
    /// </summary>
    private string? materialError;
    /// <summary>
    /// Null whenever the current input does not give an importable mesh.
    /// </summary>
    public EditableGeometry? Result { get; private set; }
    public string ConfirmationText { set => confirm.Content = value; }
    public ModelImportPreviewWindow(EditableGeometry geometry, string filename, Vector3 initialPosition,
        float initialScale, EditableGeometry? terrain = null, CollisionMesh? collision = null, ISet<int>? excluded = null,
        bool autoGround = true)
    {
        // Setting closed from the Closed event lets PlaceOnTerrain and ResumePlacement ignore
        // calls that arrive after the window is gone.
        source = geometry; Closed += (_, _) => closed = true;
        ground = collision; excludedGround = excluded;
        Title = "Preview 3D model — " + Path.GetFileName(filename);
        Width = 1120; Height = 760; MinWidth = 850; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(35, 37, 43));
        Foreground = Brushes.White;
        // The window foreground is white, so these styles give text boxes, combo boxes and buttons
        // black text.
        foreach (var type in new[] { typeof(TextBox), typeof(ComboBox), typeof(Button) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(ForegroundProperty, Brushes.Black));
            Resources.Add(type, style);
        }
        var root = new DockPanel { Margin = new(12) }; Content = root;
        var buttons = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        var cancel = new Button { Content = "Cancel", Margin = new(8), Padding = new(18, 8, 18, 8) };
        cancel.Click += (_, _) => Finish(false);
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Finish(false); } };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        // Refreshing first makes Result match the current fields before it is accepted.
        confirm.Click += (_, _) => { Refresh(); if (Result != null && confirm.IsEnabled) Finish(true); };
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        var side = new StackPanel { Margin = new(12, 0, 0, 0) };
        var sideScroll = new ScrollViewer { Content = side, Width = 290, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(sideScroll, Dock.Right); root.Children.Add(sideScroll);
        Label(side, "Transform");
        Fields(side, "Position (level units)", position, new[] { initialPosition.X, initialPosition.Y, initialPosition.Z });
        Fields(side, "Rotation (degrees)", rotation, new float[3]);
        Fields(side, "Scale X / Y / Z", scale, new[] { initialScale, initialScale, initialScale });
        // Snapping is only offered with a collision mesh, and starts checked only when autoGround
        // is also true.
        snapToGround.IsChecked = collision != null && autoGround; snapToGround.IsEnabled = collision != null;
        side.Children.Add(snapToGround); snapToGround.Checked += (_, _) => Refresh(); snapToGround.Unchecked += (_, _) => Refresh();
        var dropToGround = new Button { Content = "Drop model to ground", Padding = new(6), IsEnabled = collision != null };
        side.Children.Add(dropToGround); dropToGround.Click += (_, _) => { snapToGround.IsChecked = true; Refresh(); Frame(); };
        var frame = new Button { Content = "Frame model", Margin = new(0, 8, 0, 8), Padding = new(6) };
        side.Children.Add(frame); frame.Click += (_, _) => Frame();
        var frameLevel = new Button { Content = "Frame whole level", Padding = new(6), IsEnabled = terrain != null };
        side.Children.Add(frameLevel); frameLevel.Click += (_, _) => FrameBounds(true);
        var pickInLevel = new Button { Content = "Pick position in level editor…", Margin = new(0, 6, 0, 0), Padding = new(6) };
        side.Children.Add(pickInLevel); pickInLevel.Click += (_, _) => BeginPickInLevel();
        var terrainToggle = new CheckBox { Content = "Show level terrain", IsChecked = terrain != null, IsEnabled = terrain != null, Foreground = Brushes.White, Margin = new(0, 8, 0, 0) };
        side.Children.Add(terrainToggle);
        // Unchecking clears the terrain group, so Frame whole level then uses the model bounds
        // alone.
        terrainToggle.Checked += (_, _) => { if (terrain != null) Render(terrain, terrainScene); };
        terrainToggle.Unchecked += (_, _) => terrainScene.Children.Clear();
        Label(side, "Materials and textures");
        side.Children.Add(materials); materials.ItemsSource = source.Materials;
        materials.SelectionChanged += (_, _) => SelectMaterial();
        side.Children.Add(thumbnail); side.Children.Add(textureInfo);
        var replace = new Button { Content = "Choose texture…", Padding = new(6) };
        side.Children.Add(replace);
        replace.Click += (_, _) => { if (materials.SelectedItem is not ImportedMaterial material) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Textures|*.png;*.jpg;*.jpeg;*.bmp;*.tga;*.gif;*.psd;*.hdr" }; if (dialog.ShowDialog(this) != true) return;
            try { ModelImportService.ReplaceTexture(material, dialog.FileName); SelectMaterial(); Refresh(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Texture", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        var remove = new Button { Content = "Remove texture", Margin = new(0, 6, 0, 6), Padding = new(6) };
        side.Children.Add(remove);
        remove.Click += (_, _) => { if (materials.SelectedItem is ImportedMaterial material) { material.Pixels = null; material.Width = material.Height = 0; SelectMaterial(); Refresh(); } };
        Label(side, "Material color (#RRGGBB or #AARRGGBB)"); side.Children.Add(tint);
        Label(side, "Texture wrap S / T");
        wrapS.ItemsSource = Enum.GetValues<TextureAddressMode>(); wrapT.ItemsSource = Enum.GetValues<TextureAddressMode>();
        side.Children.Add(wrapS); side.Children.Add(wrapT);
        tint.TextChanged += (_, _) => UpdateMaterial(); wrapS.SelectionChanged += (_, _) => UpdateMaterial(); wrapT.SelectionChanged += (_, _) => UpdateMaterial();
        side.Children.Add(new TextBlock { Text = "Textures are converted to N64 RGBA16 (32×32, 64×32 or 32×64). Preview shows the converted texture.\n\nDrag to orbit · Wheel to zoom\nTransform order: scale, rotate X/Y/Z, position.\nNothing is saved until Import into level.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 0), Foreground = Brushes.LightGray });
        var right = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(24, 26, 34)) };
        var info = new TextBlock { Text = $"{source.Triangles.Count:N0} triangles · {source.Materials.Count} materials    |    Drag to orbit · Wheel to zoom",
            Margin = new Thickness(10), Foreground = Brushes.LightGray }; DockPanel.SetDock(info, Dock.Top);
        right.Children.Add(info);
        right.Children.Add(viewport); root.Children.Add(right);
        viewport.Camera = camera;
        viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });
        viewport.Children.Add(new ModelVisual3D { Content = terrainScene });
        viewport.Children.Add(new ModelVisual3D { Content = scene });
        // Shift-click places the model on terrain under the cursor; a plain click starts an orbit
        // drag by capturing the mouse.
        right.MouseLeftButtonDown += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                RayMeshGeometry3DHitTestResult? closest = null;
                // Every hit is visited and the nearest terrain hit kept, so geometry in front of
                // it, including the model, is skipped.
                VisualTreeHelper.HitTest(viewport, null, result =>
                {
                    if (result is RayMeshGeometry3DHitTestResult hit && terrainScene.Children.Contains(hit.ModelHit))
                        if (closest == null || hit.DistanceToRayOrigin < closest.DistanceToRayOrigin) closest = hit;
                    return HitTestResultBehavior.Continue;
                }, new PointHitTestParameters(e.GetPosition(viewport)));
                if (closest != null) PlaceOnTerrain(new((float)closest.PointHit.X, (float)closest.PointHit.Y, (float)closest.PointHit.Z));
                return;
            }
            previous = e.GetPosition(right); right.CaptureMouse();
        };
        right.MouseLeftButtonUp += (_, _) => right.ReleaseMouseCapture();
        right.MouseMove += (_, e) => { if (!right.IsMouseCaptured) return;
            // One pixel turns the view by 0.01 radian; pitch stays within ±1.5 so it never reaches
            // ±π/2, where the look direction would run parallel to the fixed up vector.
            Point p = e.GetPosition(right); yaw -= (p.X - previous.X) * .01; pitch = Math.Clamp(pitch + (p.Y - previous.Y) * .01, -1.5, 1.5);
            previous = p; UpdateCamera(); };
        // One wheel notch of 120 scales the distance by e^-0.15, about 0.86 when zooming in and
        // 1.16 out, limited to 0.01 … 1e9.
        right.MouseWheel += (_, e) => { distance = Math.Clamp(distance * Math.Exp(-e.Delta / 120.0 * .15), .01, 1e9); UpdateCamera(); };
        ready = true;
        // Selecting the first material runs SelectMaterial, which fills the color, wrap and
        // thumbnail editors.
        materials.SelectedIndex = source.Materials.Count > 0 ? 0 : -1;
        if (terrain != null) Render(terrain, terrainScene);
        info.Text += " · Shift-click terrain here or in the level editor to place model"; Refresh(); Frame();
    }
    private static void Label(Panel parent, string text)
    {
        parent.Children.Add(new TextBlock { Text = text, Margin = new(0, 10, 0, 5), FontWeight = FontWeights.SemiBold });
    }
    private void Fields(Panel parent, string label, TextBox[] fields, float[] values)
    {
        Label(parent, label); var grid = new UniformGrid { Columns = 3 }; parent.Children.Add(grid);
        for (int i = 0; i < 3; i++)
        {
            // Values are written with the invariant culture so Read can parse them back with the
            // same culture.
            var box = new TextBox { Text = values[i].ToString("G", CultureInfo.InvariantCulture), Margin = new(0, 0, 4, 0), Padding = new(4) };
            fields[i] = box; grid.Children.Add(box);
            box.TextChanged += (_, _) => Refresh();
        }
    }
    /// <summary>
    /// Throws FormatException for any text that is not a number; callers catch it and report it in
    /// the status line.
    /// </summary>
    private static Vector3 Read(TextBox[] fields) => new(float.Parse(fields[0].Text, CultureInfo.InvariantCulture),
        float.Parse(fields[1].Text, CultureInfo.InvariantCulture), float.Parse(fields[2].Text, CultureInfo.InvariantCulture));
    private void SelectMaterial()
    {
        if (materials.SelectedItem is not ImportedMaterial material) return;
        editingMaterial = true; materialError = null;
        // Color holds R, G, B, A in X, Y, Z, W and is written as #AARRGGBB; the byte cast
        // truncates, so (1, 0.5, 0, 1) becomes #FFFF7F00.
        tint.Text = $"#{(byte)(material.Color.W * 255):X2}{(byte)(material.Color.X * 255):X2}{(byte)(material.Color.Y * 255):X2}{(byte)(material.Color.Z * 255):X2}";
        wrapS.SelectedItem = material.WrapS; wrapT.SelectedItem = material.WrapT;
        // The thumbnail is tinted by the material color only, with no vertex shading.
        thumbnail.Source = material.Pixels == null ? null : Bitmap(material, Vector4.One);
        textureInfo.Text = material.Pixels == null ? "Solid color — no texture" : $"{material.Width} × {material.Height} RGBA16 texture";
        editingMaterial = false;
    }
    private void UpdateMaterial()
    {
        if (editingMaterial || materials.SelectedItem is not ImportedMaterial material) return;
        try
        {
            string text = tint.Text;
            // The length check allows only the #RRGGBB and #AARRGGBB forms before ColorConverter
            // parses the text.
            if (text.Length is not (7 or 9) || !text.StartsWith('#')) throw new FormatException("Enter a color as #RRGGBB or #AARRGGBB.");
            var color = (Color)ColorConverter.ConvertFromString(text);
            material.Color = new(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            if (wrapS.SelectedItem is TextureAddressMode u) material.WrapS = u;
            if (wrapT.SelectedItem is TextureAddressMode v) material.WrapT = v;
            materialError = null;
            Refresh();
        }
        catch (Exception ex) { materialError = ex.Message; confirm.IsEnabled = false; status.Text = ex.Message; Result = null; }
    }
    private void Refresh()
    {
        if (!ready || updatingPlacement) return;
        // Cleared up front, so any exception below leaves no Result and a disabled confirm button.
        Result = null; confirm.IsEnabled = false;
        try
        {
            if (materialError != null) throw new ArgumentException(materialError);
            var imported = ModelImportService.Transform(source, Read(position), Read(scale), Read(rotation));
            if (imported.Triangles.Count > 20000)
                throw new ArgumentException("The model exceeds the 20,000 triangle import limit. Simplify it before importing.");
            // Non-finite vertices can come from huge scale or position values that still parse.
            if (imported.Vertices.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)))
                throw new FormatException("Transform values must be finite numbers.");
            if (snapToGround.IsChecked == true && ground != null)
            {
                float offset;
                try { offset = ModelPlacementService.GroundOffset(imported, ground, excludedGround); }
                catch { Render(imported); throw; }
                Vector3 adjusted = Read(position); adjusted.Y += offset;
                // The snapped height is written back to the Y field under updatingPlacement, so
                // the field shows the real placement without starting another refresh; the mesh is
                // then rebuilt from that position.
                updatingPlacement = true; position[1].Text = adjusted.Y.ToString("G", CultureInfo.InvariantCulture); updatingPlacement = false;
                imported = ModelImportService.Transform(source, adjusted, Read(scale), Read(rotation));
            }
            Render(imported);
            // The source is built for a temporary path, never written, only to prove the writer
            // accepts this model. An exception here is shown as status and keeps confirm disabled.
            LevelMeshCreation.Validate(imported); ImportedMeshWriter.Build(Path.Combine(Path.GetTempPath(), "preview.inc.c"), Path.GetTempPath(), imported, "preview");
            Result = imported; confirm.IsEnabled = true;
            var min = imported.Vertices.Aggregate(Vector3.ComponentMin);
            var max = imported.Vertices.Aggregate(Vector3.ComponentMax) - min;
            // max holds the extent here, so a model spanning Y from 10 to 40 reports 30 for Y.
            status.Text = $"Ready to import · Size {max.X:0.##} × {max.Y:0.##} × {max.Z:0.##} level units";
        }
        catch (Exception ex) { status.Text = ex is FormatException ? "Enter valid transform values and a material color." : ex.Message; }
    }
    /// <summary>
    /// Draws the mesh into destination, the model group by default. Triangles are grouped by
    /// material index (-1 without per-triangle materials) and by the average color of their three
    /// vertices, and each group becomes one GeometryModel3D with its own brush.
    /// </summary>
    private void Render(EditableGeometry mesh, Model3DGroup? destination = null)
    {
        (destination ??= scene).Children.Clear();
        foreach (var group in Enumerable.Range(0, mesh.Triangles.Count)
            .GroupBy(i =>
            {
                var (a,b,c) = mesh.Triangles[i];
                // Vertex colors are used only when there is exactly one per vertex; otherwise
                // shading stays white.
                Vector4 shade = mesh.VertexColors.Count == mesh.Vertices.Count ? (mesh.VertexColors[a] + mesh.VertexColors[b] + mesh.VertexColors[c]) / 3 : Vector4.One;
                return (mesh.TriangleMaterials.Count > 0 ? mesh.TriangleMaterials[i] : -1, shade);
            }))
        {
            var material = group.Key.Item1 >= 0 ? mesh.Materials[group.Key.Item1] : new ImportedMaterial();
            int[] indices = group.SelectMany(i => new[] { mesh.Triangles[i].Item1, mesh.Triangles[i].Item2, mesh.Triangles[i].Item3 }).ToArray();
            double minU = 0, minV = 0, width = 1, height = 1;
            // Without texture coordinates every UV is zero, as below, and the span stays 0..1.
            if (material.Pixels != null && mesh.TextureCoordinates.Count > 0)
            {
                minU = indices.Min(i => mesh.TextureCoordinates[i].X); double maxU = indices.Max(i => mesh.TextureCoordinates[i].X);
                minV = indices.Min(i => mesh.TextureCoordinates[i].Y); double maxV = indices.Max(i => mesh.TextureCoordinates[i].Y);
                if (!double.IsFinite(minU + minV + maxU + maxV)) throw new ArgumentException("Texture coordinates must be finite.");
                // A span of at least 1e-6 keeps the UV normalisation below from dividing by zero.
                if (maxU - minU < 1e-6) maxU = minU + 1e-6; if (maxV - minV < 1e-6) maxV = minV + 1e-6;
                width = maxU - minU; height = maxV - minV;
            }
            var geometry = new MeshGeometry3D();
            foreach (int index in group)
            {
                var face = mesh.Triangles[index];
                foreach (int i in new[] { face.Item1, face.Item2, face.Item3 })
                {
                    // Vertices are duplicated per triangle corner, so each corner carries its own
                    // position and UV and the indices simply count up.
                    var v = mesh.Vertices[i]; geometry.Positions.Add(new(v.X, v.Y, v.Z)); geometry.TriangleIndices.Add(geometry.Positions.Count - 1);
                    var uv = mesh.TextureCoordinates.Count > 0 ? mesh.TextureCoordinates[i] : Vector2.Zero;
                    // UVs are mapped to 0..1 over the span used by this group, matching the baked
                    // texture built below.
                    geometry.TextureCoordinates.Add(new((uv.X - minU) / width, (uv.Y - minV) / height));
                }
            }
            Brush brush;
            if (material.Pixels != null)
            {
                // The texture is baked once across the whole UV span, sized by span times texture
                // size and capped at 1024. Example: a span of 0..2 on a 32-wide texture gives 64
                // texels; texel 40 samples u = 40.5 / 64 × 2 ≈ 1.27, which repeats to 0.27 and
                // source column 8.
                int baked_width = (int)Math.Clamp(Math.Ceiling(width * material.Width), 1, 1024);
                int baked_height = (int)Math.Clamp(Math.Ceiling(height * material.Height), 1, 1024);
                var wrapped = new ImportedMaterial { Width = baked_width, Height = baked_height, Color = material.Color,
                    Pixels = new byte[baked_width * baked_height * 4] };
                for (int y = 0; y < baked_height; y++) for (int x = 0; x < baked_width; x++)
                    {
                        int sx = Wrap(minU + (x + .5) / baked_width * width, material.Width, material.WrapS);
                        int sy = Wrap(minV + (y + .5) / baked_height * height, material.Height, material.WrapT);
                        // Each baked texel copies the four bytes of the source texel chosen by
                        // Wrap for that axis.
                        Array.Copy(material.Pixels, (sy * material.Width + sx) * 4, wrapped.Pixels, (y * baked_width + x) * 4, 4);
                    }
                brush = new ImageBrush(Bitmap(wrapped, group.Key.shade));
            }
            else
            {
                Vector4 c = material.Color * group.Key.shade;
                brush = new SolidColorBrush(Color.FromArgb(Byte(c.W), Byte(c.X), Byte(c.Y), Byte(c.Z)));
            }
            var diffuse = new DiffuseMaterial(brush);
            // The same material on the back face keeps triangles visible from both sides, whatever
            // their winding.
            destination.Children.Add(new GeometryModel3D(geometry, diffuse) { BackMaterial = diffuse });
        }
    }
    /// <summary>
    /// Truncates, then clamps: 1.2 gives 306 and becomes 255, -0.1 gives -25 and becomes 0.
    /// </summary>
    private static byte Byte(float value) => (byte)Math.Clamp((int)(value * 255), 0, 255);
    private static BitmapSource Bitmap(ImportedMaterial material, Vector4 vertexColor)
    {
        // The pixels are cloned so tinting never changes the material's stored texture.
        var pixels = (byte[])material.Pixels!.Clone();
        var tint = material.Color * vertexColor;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = Byte(pixels[i] / 255f * tint.X);
            pixels[i + 1] = Byte(pixels[i + 1] / 255f * tint.Y);
            pixels[i + 2] = Byte(pixels[i + 2] / 255f * tint.Z);
            pixels[i + 3] = Byte(pixels[i + 3] / 255f * tint.W);
        }
        // The pixels are stored as R,G,B,A; WPF's Bgra32 expects B,G,R,A.
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        BitmapSource image = BitmapSource.Create(material.Width, material.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, material.Width * 4);
        // Freezing makes the bitmap read-only.
        image.Freeze(); return image;
    }
    private void Frame() => FrameBounds(false);
    private void FrameBounds(bool wholeLevel)
    {
        var rect = scene.Bounds;
        if (wholeLevel) rect.Union(terrainScene.Bounds);
        // With nothing rendered the bounds are empty and the camera is left where it is.
        if (rect.IsEmpty) return;
        target = new(rect.X + rect.SizeX / 2, rect.Y + rect.SizeY / 2, rect.Z + rect.SizeZ / 2);
        // The camera is placed 1.6 times the bounding box diagonal from its centre, with 0.1 as
        // the lower limit; a 30 × 40 × 0 box gives a diagonal of 50 and a distance of 80.
        distance = Math.Max(.1, Math.Sqrt(rect.SizeX * rect.SizeX + rect.SizeY * rect.SizeY + rect.SizeZ * rect.SizeZ) * 1.6);
        UpdateCamera();
    }
    private void UpdateCamera()
    {
        // Spherical coordinates around target: yaw 0 and pitch 0 put the camera at target + (0, 0,
        // distance), looking back at target.
        camera.Position = target + new Vector3D(Math.Sin(yaw) * Math.Cos(pitch) * distance, Math.Sin(pitch) * distance, Math.Cos(yaw) * Math.Cos(pitch) * distance);
        // The far plane grows with distance so a zoomed-out level is not cut off.
        camera.LookDirection = target - camera.Position; camera.UpDirection = new(0, 1, 0); camera.FarPlaneDistance = Math.Max(1000, distance * 100);
    }
    /// <summary>
    /// Turns a texture coordinate into a texel index. Clamp limits it to 0..1, Mirror folds it into
    /// a 0..1..0 pattern (1.25 becomes 0.75, -0.25 becomes 0.25), and any other mode keeps the
    /// fractional part.
    /// </summary>
    internal static int Wrap(double uv, int size, TextureAddressMode mode)
    {
        if (mode == TextureAddressMode.Clamp) uv = Math.Clamp(uv, 0, 1);
        else if (mode == TextureAddressMode.Mirror) { uv %= 2; if (uv < 0) uv += 2; if (uv > 1) uv = 2 - uv; }
        else uv -= Math.Floor(uv);
        // uv of exactly 1 would give size, so the index is clamped to size - 1.
        return Math.Clamp((int)(uv * size), 0, size - 1);
    }
}
