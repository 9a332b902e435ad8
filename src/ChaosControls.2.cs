/*
 * Builds and reads back a WPF form for M64 mutation settings. The constructor appends sixteen
 * channel checkboxes, three option checkboxes and a pitch-limit text box to the caller's panel.
 * Show copies a settings object into those controls, and Read builds a fresh settings object from
 * them. The controls are created once and kept in fields, so Show and Read can be called
 * repeatedly on the same editor.
 */
using Sm64DecompLevelViewer.Services.Chaos;
using System.Windows;
using System.Windows.Controls;

namespace Sm64DecompLevelViewer;

internal static partial class ChaosControls
{
  internal sealed class MusicEditor
  {
    private readonly CheckBox[] _channels;
    private readonly CheckBox _percussion;
    private readonly CheckBox _sequence;
    private readonly TextBox _limit;
    private readonly CheckBox _volumeFloor;
    internal MusicEditor(StackPanel header,M64MutationSettings settings)
    {
      header.Children.Add(new TextBlock{Text="Target channels (0–15)",Margin=new(0,8,0,0)});
      var grid=new WrapPanel();
      // Box i stands for channel i; Show and Read both index _channels by channel number, so this
      // order and the count of 16 must stay in step with them.
      _channels=Enumerable.Range(0,16).Select(c=>new CheckBox{Content=c.ToString(),Foreground=System.Windows.Media.Brushes.White,IsChecked=settings.Channels.Contains(c),Margin=new(4)}).ToArray();
      foreach(var box in _channels)grid.Children.Add(box);
      _percussion=new CheckBox{Content="Protect percussion channels (including mixed channels)",Foreground=System.Windows.Media.Brushes.White,IsChecked=settings.ProtectPercussion,Margin=new(0,6,0,0)};
      _sequence=new CheckBox{Content="Include sequence-wide tempo and master volume",Foreground=System.Windows.Media.Brushes.White,IsChecked=settings.IncludeSequenceControls,Margin=new(0,6,0,0)};
      // An empty text box stands for a null MaxPitchDisplacement, which the label below presents
      // as unlimited.
      _limit=new()
      {
        Text=settings.MaxPitchDisplacement?.ToString()??"",
        Width=70,
        HorizontalAlignment=System.Windows.HorizontalAlignment.Left
      };
      _volumeFloor=new CheckBox
      {
        Content="Keep original minimum volumes (except muting/erasing)",
        Foreground=System.Windows.Media.Brushes.White,
        IsChecked=settings.PreventVolumeLoss,
        ToolTip="Prevents volume and velocity effects from lowering original values. Turn off to allow quiet dynamics, including velocity inversion.",
        Margin=new(0,6,0,0)
      };
      header.Children.Add(grid);header.Children.Add(_percussion);header.Children.Add(_sequence);header.Children.Add(_volumeFloor);
      header.Children.Add(new TextBlock{Text="Maximum pitch displacement, semitones (blank = unlimited)",Margin=new(0,6,0,0)});
      header.Children.Add(_limit);
    }
    internal void Show(M64MutationSettings settings)
    {
      // Updates the existing controls in place rather than rebuilding them, so the panel layout
      // built by the constructor is kept.
      for(var c=0;c<16;c++)_channels[c].IsChecked=settings.Channels.Contains(c);
      _percussion.IsChecked=settings.ProtectPercussion;_sequence.IsChecked=settings.IncludeSequenceControls;_volumeFloor.IsChecked=settings.PreventVolumeLoss;
      _limit.Text=settings.MaxPitchDisplacement?.ToString()??"";
    }
    internal M64MutationSettings Read()
    {
      int? limit=null;
      // Whitespace-only text counts as blank and yields a null limit.
      if(!string.IsNullOrWhiteSpace(_limit.Text))
      {
        // Only whole numbers from 0 to 63 pass. For example, "12" gives 12, while "-1", "64" or
        // "1.5" throw, so callers of Read must be ready to catch InvalidOperationException.
        if(!int.TryParse(_limit.Text,out var parsedLimit)||parsedLimit<0||parsedLimit>63)
          throw new InvalidOperationException("Pitch limit must be 0–63 semitones");
        limit=parsedLimit;
      }
      return new()
      {
        Channels=Enumerable.Range(0,16).Where(c=>_channels[c].IsChecked==true).ToList(),
        ProtectPercussion=_percussion.IsChecked==true,
        IncludeSequenceControls=_sequence.IsChecked==true,
        PreventVolumeLoss=_volumeFloor.IsChecked==true,
        MaxPitchDisplacement=limit
      };
    }
  }
}
