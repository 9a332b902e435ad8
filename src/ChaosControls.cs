/*
 * Builds the helper windows used around a chaos run: a search box that filters an effect list, a
 * non-modal progress window with cancellation, a modal plan preview and a modal editor for
 * per-tool intensity overrides. Each window is created by NewWindow, which parents it to the
 * owner, centres it and applies a shared dark theme. Preview and EditIntensities block until
 * closed and report the user's choice through DialogResult. Busy returns at once and leaves
 * closing to the caller.
 */
using Sm64DecompLevelViewer.Services.Chaos;
using System.Windows;
using System.Windows.Controls;

namespace Sm64DecompLevelViewer;

internal static partial class ChaosControls
{
  internal static void AddSearch(Window window,ItemsControl list,Func<object,string> text)
  {
    // Expects the window's Content to be a Grid containing a StackPanel. The search controls go
    // into the first such panel, and First throws if there is none.
    var header=((Grid)window.Content).Children.OfType<StackPanel>().First();
    var search=new TextBox{Margin=new(0,8,0,0),ToolTip="Search effects by name or description"};
    search.TextChanged+=(_,_)=>
    {
      // The filter is set on the default view of whatever ItemsSource the list has at that moment.
      // It is reassigned on every keystroke, and an empty search matches every item.
      var view=System.Windows.Data.CollectionViewSource.GetDefaultView(list.ItemsSource);
      if(view!=null)view.Filter=item=>text(item).Contains(search.Text,StringComparison.OrdinalIgnoreCase);
    };
    header.Children.Add(new TextBlock{Text="Search effects",Margin=new(0,6,0,0)});
    header.Children.Add(search);
  }
  internal static Window Busy(Window owner,CancellationTokenSource cancellation)
  {
    var panel=new StackPanel{Margin=new(16)};
    panel.Children.Add(new TextBlock{Text="Preparing or applying chaos; cancellation rolls back this entry",TextWrapping=TextWrapping.Wrap});
    var cancel=new Button{Content="Cancel run",Margin=new(0,12,0,0)};
    var window=NewWindow(owner,"Chaos run",panel,430,150);
    cancel.Click+=(_,_)=>
    {
      // Disabling the button stops repeated cancel requests while the run winds down.
      cancellation.Cancel();cancel.IsEnabled=false;cancel.Content="Cancelling...";
    };panel.Children.Add(cancel);
    // Any close that happens before the caller sets Tag to "finished" only requests cancellation
    // and keeps the window open. The caller must therefore set that tag before calling Close.
    window.Closing+=(_,e)=>{if(!Equals(window.Tag,"finished")){cancellation.Cancel();e.Cancel=true;}};
    window.Show();return window;
  }
  internal static bool Preview(Window owner,ChaosRunPlan plan)
  {
    var panel=new DockPanel{Margin=new(12)};
    var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
    DockPanel.SetDock(actions,Dock.Bottom);
    panel.Children.Add(actions);
    var apply=new Button{Content="Apply prepared changes",Padding=new(10),Margin=new(6)};
    var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new(10),Margin=new(6)};
    actions.Children.Add(apply);actions.Children.Add(cancel);
    panel.Children.Add(new TextBox{Text=plan.Preview(),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});
    var window=NewWindow(owner,"Review prepared chaos",panel,820,600);
    apply.Click+=(_,_)=>window.DialogResult=true;
    // Returns true only when the apply button set DialogResult. Closing through Cancel, Escape or
    // the title bar returns false.
    return window.ShowDialog()==true;
  }
  internal static Dictionary<string,double>? EditIntensities(Window owner,Dictionary<string,double> current)
  {
    var panel=new StackPanel{Margin=new(15)};
    panel.Children.Add(new TextBlock{Text="Blank values inherit global intensity. range: 0–500; M64 caps at 100.",TextWrapping=TextWrapping.Wrap});
    var inputs=new Dictionary<string,TextBox>();
    foreach(var tool in ChaosTuning.Tools)
    {
      // The names M64, HUD and Goddard are shown as they are, while other tool names get their
      // first letter capitalised, so "level" is shown as "Level".
      panel.Children.Add(new TextBlock{Text=tool switch
      {
        "M64"=>"M64",
        "HUD"=>"HUD",
        "Goddard"=>"Goddard",
        _=>char.ToUpperInvariant(tool[0])+tool[1..]
      },Margin=new(0,8,0,0)});
      // Existing overrides are formatted with the invariant culture to match the parse below, and
      // tools without an override start blank.
      var input=new TextBox{Text=current.TryGetValue(tool,out var value)?value.ToString(System.Globalization.CultureInfo.InvariantCulture):""};
      inputs.Add(tool,input);panel.Children.Add(input);
    }
    var save=new Button{Content="Save overrides",Margin=new(0,12,0,0),Padding=new(8)};
    panel.Children.Add(save);
    var window=NewWindow(owner,"Per-tool intensity",new ScrollViewer{Content=panel},470,620);var result=(Dictionary<string,double>?)null;
    save.Click+=(_,_)=>
    {
      var values=new Dictionary<string,double>();
      foreach(var input in inputs)
      {
        if(string.IsNullOrWhiteSpace(input.Value.Text))continue;
        // A non-blank entry must be a finite invariant-culture number from 0 to 500. "2.5" is
        // accepted, but "2,5" or "600" shows a message and returns, so the dialog stays open with
        // nothing saved.
        if(!double.TryParse(input.Value.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var parsed)||!double.IsFinite(parsed)||parsed<0||parsed>500)
        {
          System.Windows.MessageBox.Show(window,"Enter a value from 0 to 500 for "+input.Key);return;
        }
        values.Add(input.Key,parsed);
      }
      // Blank fields are skipped, so the dictionary holds only explicit overrides. The result
      // stays null if the window closes without a successful save.
      result=values;window.DialogResult=true;
    };
    window.ShowDialog();return result;
  }
  private static Window NewWindow(Window owner,string title,object content,double width,double height)=>new()
  {
    Owner=owner,Title=title,Content=content,Width=width,Height=height,WindowStartupLocation=WindowStartupLocation.CenterOwner,
    Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38,38,38)),
    Foreground=System.Windows.Media.Brushes.White
  };
}
