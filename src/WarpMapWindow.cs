/*
 * Draws a project's declared warp connections as a graph that can be zoomed and panned. Reload
 * runs WarpGraph.Load on a worker thread and stores the result in data. Draw then rebuilds every
 * canvas element from that data, filtered by the level text. Edge paths, arrowheads, labels and
 * the side list all set the same list selection, and edgePaths lets the selection handler restyle
 * the matching curve. Edit opens or activates a warp editor for the selected edge's source level,
 * and that editor's callback reloads the map. ProjectToolsUi supplies the shared dark layout,
 * buttons that show exceptions in a message box, labelled inputs and a read-only grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer;

public sealed class WarpMapWindow : Window
{
    private readonly string root;
    private readonly Canvas canvas = new() { Background = new SolidColorBrush(Color.FromRgb(35,38,43)) };
    private readonly ScrollViewer scroll = new() { HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    private readonly ListBox connections = new() { DisplayMemberPath = "Label" };
    private readonly TextBlock details = new() { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(6) };
    private readonly TextBox filter;
    /// <summary>
    /// Starts empty, so a Draw triggered by typing in the filter before the first load finishes
    /// draws nothing.
    /// </summary>
    private WarpGraphData data = new([], [], []);
    /// <summary>
    /// Kept between 0.25 and 3 by Zoom.
    /// </summary>
    private double scale = 1;
    /// <summary>
    /// Press point in scroll coordinates while a middle-button pan is active, otherwise null; dragX
    /// and dragY hold the scroll offsets at that moment.
    /// </summary>
    private Point? drag;
    private double dragX, dragY;
    /// <summary>
    /// Rebuilt by every Draw so the selection handler can thicken the path of the chosen
    /// connection.
    /// </summary>
    private readonly Dictionary<WarpGraphConnection, Path> edgePaths = [];

    public WarpMapWindow(string projectRoot)
    {
        root = ProjectObjectIndex.Root(projectRoot);
        DockPanel outer = ProjectToolsUi.Setup(this, "Visual warp map");
        WrapPanel bar = new(); DockPanel.SetDock(bar, Dock.Top); outer.Children.Add(bar);
        ProjectToolsUi.Button(bar, "Refresh", () => Reload());
        ProjectToolsUi.Button(bar, "Zoom +", () => Zoom(1.2));
        ProjectToolsUi.Button(bar, "Zoom -", () => Zoom(1/1.2));
        filter = ProjectToolsUi.Input(bar, "Level filter", "", 140); filter.TextChanged += (_,_) => Draw();
        ProjectToolsUi.Button(bar, "Edit selected source", Edit);
        DockPanel side = new() { Width = 350 }; DockPanel.SetDock(side, Dock.Right); outer.Children.Add(side);
        DockPanel.SetDock(details, Dock.Bottom); side.Children.Add(details); side.Children.Add(connections);
        scroll.Content = canvas; outer.Children.Add(scroll);
        connections.Background = new SolidColorBrush(Color.FromRgb(37,37,38)); connections.Foreground = Brushes.Gainsboro;
        connections.SelectionChanged += (_,_) =>
        {
            foreach (KeyValuePair<WarpGraphConnection,Path> pair in edgePaths)
                pair.Value.StrokeThickness = Equals(connections.SelectedItem,pair.Key)?5:2;
            if (connections.SelectedItem is WarpGraphConnection connection)
                details.Text = connection.Label+"\n"+connection.Node.MacroType+"\n"+(connection.Warning.Length==0?"Destination found in declared source":connection.Warning);
        };
        canvas.MouseDown += (_,e) => { if (e.ChangedButton==MouseButton.Middle) { drag=e.GetPosition(scroll); dragX=scroll.HorizontalOffset; dragY=scroll.VerticalOffset; canvas.CaptureMouse(); e.Handled=true; } };
        // Offset is the start offset plus the pointer's travel reversed: pressing at x=100 with
        // offset 200 and moving to x=60 scrolls to 240. Positions are read relative to scroll, not
        // the canvas, so the scrolling itself does not shift the reference point.
        canvas.MouseMove += (_,e) => { if (drag is {} start) { Point p=e.GetPosition(scroll); scroll.ScrollToHorizontalOffset(dragX+start.X-p.X); scroll.ScrollToVerticalOffset(dragY+start.Y-p.Y); } };
        canvas.MouseUp += (_,_) => { drag=null; canvas.ReleaseMouseCapture(); };
        // Without Ctrl the event stays unhandled, so the ScrollViewer still scrolls normally.
        canvas.MouseWheel += (_,e) => { if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { Zoom(e.Delta>0?1.1:1/1.1); e.Handled=true; } };
        Loaded += async (_,_) => await Reload();
    }

    /// <summary>
    /// LayoutTransform makes the scroll extents grow with the zoom. For example, a scale of 2.9
    /// zoomed by 1.2 gives 3.48, which is clamped to 3.
    /// </summary>
    private void Zoom(double factor) { scale = Math.Clamp(scale*factor,0.25,3); canvas.LayoutTransform=new ScaleTransform(scale,scale); }
    private async Task Reload()
    {
        // The scan runs off the UI thread, and any exception from it is shown in the details text
        // instead of being thrown.
        try { details.Text="Scanning declared warp connections…"; data=await Task.Run(() => WarpGraph.Load(root)); if(IsLoaded) Draw(); }
        catch(Exception ex) { details.Text=ex.Message; }
    }
    private void Edit()
    {
        if (connections.SelectedItem is not WarpGraphConnection edge) return;
        // Reuses an open editor for the same level instead of opening a second one.
        WarpEditorWindow? existing = Application.Current.Windows.OfType<WarpEditorWindow>().FirstOrDefault(w => w.EditingLevel(edge.Source.LevelPath));
        if (existing != null) { existing.Activate(); return; }
        new WarpEditorWindow(edge.Source.LevelPath, () => _ = Reload(), edge.Source.Area) { Owner=this }.Show();
    }
    private void Draw()
    {
        canvas.Children.Clear(); edgePaths.Clear();
        // An empty filter matches every level. A connection with no destination can match only
        // through its source level.
        var shown = data.Connections.Where(e => e.Source.Level.Contains(filter.Text,StringComparison.OrdinalIgnoreCase)
            || (e.Destination?.Level.Contains(filter.Text,StringComparison.OrdinalIgnoreCase)??false)).ToList();
        // Areas from other levels are still drawn when they are an endpoint of a shown connection.
        List<WarpGraphArea> areas = data.Areas.Where(a => a.Level.Contains(filter.Text,StringComparison.OrdinalIgnoreCase) || shown.Any(e=>e.Source==a||e.Destination==a)).ToList();
        // Four-column grid: area index 5 sits in column 1, row 1, at (340, 235).
        Dictionary<WarpGraphArea,Point> positions = areas.Select((a,i)=>(a,new Point(70+i%4*270,65+i/4*170))).ToDictionary(p=>p.a,p=>p.Item2);
        // Nine areas need 3 rows, giving 660, so the 700 minimum applies.
        canvas.Width=1200; canvas.Height=Math.Max(700,170*Math.Ceiling(areas.Count/4.0)+150);
        foreach (WarpGraphConnection edge in shown)
        {
            // An unresolved destination, or one that is not drawn, becomes a stub end 95 right and
            // 100 below the source.
            Point from=positions[edge.Source], to=edge.Destination!=null && positions.TryGetValue(edge.Destination,out Point foundTo) ? foundTo : from+new Vector(95,100);
            SolidColorBrush edgeBrush = edge.Warning.Length>0 ? Brushes.OrangeRed : Brushes.SkyBlue;
            if (edge.Destination != null && edge.Source != edge.Destination)
            {
                // Pulls the end 65 units back toward the source so the arrowhead stops short of
                // the destination node. Self-loops and stubs are skipped.
                Vector shorten = from-to; if(shorten.Length>0) { shorten.Normalize(); to += shorten*65; }
            }
            Path path = new() { Stroke=edgeBrush, StrokeThickness=2, ToolTip=edge.Label+"\n"+edge.Warning };
            PathGeometry geometry = new(); PathFigure figure = new() { StartPoint=from };
            // Control point is the midpoint moved 60 right and 70 up, which bends the curve.
            Point control = new((from.X+to.X)/2+60,(from.Y+to.Y)/2-70);
            // Self-loop: the curve ends 20 units right of its start and bulges up and right.
            if(edge.Source==edge.Destination) { to=from+new Vector(20,0); control=from+new Vector(130,-120); }
            figure.Segments.Add(new QuadraticBezierSegment(control,to,true)); geometry.Figures.Add(figure); path.Data=geometry;
            path.MouseLeftButtonDown += (_,_) => connections.SelectedItem=edge;
            canvas.Children.Add(path); edgePaths[edge] = path;
            // A quadratic curve's tangent at its end runs from the control point to the end point,
            // so the 13-long, 10-wide arrowhead follows the curve.
            Vector direction = to-control;
            if (direction.Length>0) direction.Normalize();
            Vector normal = new(-direction.Y,direction.X);
            Polygon arrow = new() { Fill = edgeBrush, Points = new PointCollection { to, to-direction*13+normal*5, to-direction*13-normal*5 }, ToolTip = edge.Label };
            arrow.MouseLeftButtonDown += (_,_) => connections.SelectedItem=edge;
            canvas.Children.Add(arrow);
            TextBlock label = new() { Text=edge.Node.Id+" → "+edge.Node.DestNode, Foreground=edgeBrush, Background=Brushes.Black, FontSize=10, ToolTip=edge.Label };
            // The label is placed at the control point, which lies off the curve.
            Canvas.SetLeft(label,control.X); Canvas.SetTop(label,control.Y);
            label.MouseLeftButtonDown += (_,_) => connections.SelectedItem=edge;
            canvas.Children.Add(label);
        }
        // Nodes are added after the edges so they draw on top of them. The -45 and -15 offsets
        // move each button back from its grid point.
        foreach (WarpGraphArea area in areas)
        {
            Point point=positions[area]; Button node = new() { Content=area.Level+" / area "+area.Area, Padding=new Thickness(8), ToolTip=area.LevelPath };
            // Narrows the side list to connections touching this area, using the shown list
            // captured from this Draw.
            node.Click += (_,_) => connections.ItemsSource = shown.Where(e => e.Source==area || e.Destination==area).ToList();
            Canvas.SetLeft(node,point.X-45); Canvas.SetTop(node,point.Y-15); canvas.Children.Add(node);
        }
        // Resets any narrowed list to all shown connections.
        connections.ItemsSource = shown;
        details.Text=$"{areas.Count} areas, {shown.Count} declared connections. Middle-drag to pan; ctrl-wheel to zoom.\n"+string.Join("\n",data.Errors);
    }
}

internal static class ProjectToolsUi
{
    public static DockPanel Setup(Window window,string title)
    {
        // Fixed initial size and minimums, centred on the owner window.
        window.Title=title; window.Width=1120; window.Height=740; window.MinWidth=760; window.MinHeight=480;
        window.Background=new SolidColorBrush(Color.FromRgb(30,30,30)); window.Foreground=Brushes.Gainsboro;
        window.WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // Returns the margin panel that becomes the window content, so callers can dock their own
        // controls into it.
        DockPanel outer=new() { Margin=new Thickness(12), Background=window.Background }; window.Content=outer; return outer;
    }
    public static Button Button(Panel parent,string text,Action action)
    {
        Button button=new() { Content=text, Margin=new Thickness(3), Padding=new Thickness(9,5,9,5) };
        // Any exception from the action is shown in a message box titled with the button text.
        button.Click+=(_,_)=>{ try{ action(); }catch(Exception ex){ MessageBox.Show(ex.Message,text); } };
        parent.Children.Add(button); return button;
    }
    public static TextBox Input(Panel parent,string label,string value,int width=150)
    {
        // Adds a caption before the box in the same panel.
        parent.Children.Add(new TextBlock { Text=label, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(6) });
        TextBox box=new() { Text=value, Width=width, Margin=new Thickness(3), VerticalContentAlignment=VerticalAlignment.Center };
        parent.Children.Add(box); return box;
    }
    /// <summary>
    /// Read-only single-selection grid whose columns are generated from the bound items.
    /// </summary>
    public static DataGrid Grid() => new() { IsReadOnly=true, AutoGenerateColumns=true, CanUserAddRows=false, SelectionMode=DataGridSelectionMode.Single,
        Background=new SolidColorBrush(Color.FromRgb(30,30,30)), RowBackground=new SolidColorBrush(Color.FromRgb(37,37,38)),
        AlternatingRowBackground=new SolidColorBrush(Color.FromRgb(45,45,48)), Foreground=Brushes.Gainsboro,
        EnableRowVirtualization=true, EnableColumnVirtualization=true, RowHeaderWidth=0, MaxColumnWidth=260,
        GridLinesVisibility=DataGridGridLinesVisibility.Horizontal, ColumnHeaderStyle=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
        { Setters={ new Setter(Control.BackgroundProperty,new SolidColorBrush(Color.FromRgb(55,55,58))), new Setter(Control.ForegroundProperty,Brushes.White), new Setter(Control.PaddingProperty,new Thickness(7,5,7,5)) } } };
    /// <summary>
    /// Runs an action and reports any exception the same way as Button, under a fixed title.
    /// </summary>
    public static void Guard(Action action) { try{ action(); } catch(Exception ex) { MessageBox.Show(ex.Message,"Project tools"); } }
}
