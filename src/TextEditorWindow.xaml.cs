/*
 * Lists dialog text files under the project's text folder, parses the chosen file into dialog
 * entries and lets the user edit one entry at a time. Each edit is encoded and spliced into a
 * whole-file buffer, which is then reparsed so entry offsets stay current. The _loading and
 * _selecting flags mute the change handlers while the code itself sets selections or editor text.
 * A pending encode error blocks saving and switching dialogs. The preview pages the editor text by
 * the entry's line count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Sm64DecompLevelViewer.Services;
namespace Sm64DecompLevelViewer;
public partial class TextEditorWindow:Window {
 /// <summary>
 /// _buffer holds the edited file text, while _document.Text stays as loaded for the dirty
 /// comparison.
 /// </summary>
 readonly string _root;readonly List<string>_files=new();ProjectFileDocument? _document;string _buffer="";
 readonly DialogGlyphPreview _glyphPreview;
 /// <summary>
 /// _editError keeps the last Encode failure; while it is set, Save refuses and Dialog_Changed
 /// snaps the selection back.
 /// </summary>
 DialogTextEntry? _entry;int _page;string? _editError;bool _loading,_dirty,_selecting;
 /// <summary>
 /// Closing is cancelled when ConfirmLeave returns false, that is, when the user picks Cancel or
 /// the save fails.
 /// </summary>
 public TextEditorWindow(string root){InitializeComponent();_root=Path.GetFullPath(root);_glyphPreview=new(_root);GlyphHost.Children.Add(_glyphPreview);Loaded+=async(_,_)=>await LoadFilesAsync();Closing+=(_,e)=>e.Cancel=!ConfirmLeave();
  PreviewKeyDown+=(_,e)=>{if(e.Key==Key.S&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){Save();e.Handled=true;}};
 }
 /// <summary>
 /// The scan runs off the UI thread and keeps files whose name contains "dialog", whose extension
 /// is allowed and whose size is at most 2 MiB. Only the text folder is scanned, so every path gets
 /// sort key 0 and the order is alphabetical. IsLoaded is checked after the await because the
 /// window may have closed.
 /// </summary>
 async Task LoadFilesAsync(){try{var found=await Task.Run(()=>{var list=new List<string>();var allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase){".c",".h",".s",".inc",".json",".yaml",".yml",".txt",".md",".py",".sh",".mk",".ld"};var options=new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false};foreach(var folder in new[]{"text"}.Where(f=>Directory.Exists(Path.Combine(_root,f)))){foreach(var path in Directory.EnumerateFiles(Path.Combine(_root,folder),"*",options))if(Path.GetFileName(path).Contains("dialog",StringComparison.OrdinalIgnoreCase)&&allowed.Contains(Path.GetExtension(path))&&new FileInfo(path).Length<=2*1024*1024)list.Add(Path.GetRelativePath(_root,path));}return list.Distinct().OrderBy(p=>p.StartsWith("text"+Path.DirectorySeparatorChar)?0:p.Contains("menu",StringComparison.OrdinalIgnoreCase)?1:2).ThenBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList();});if(!IsLoaded)return;_files.AddRange(found);ApplyFilter();if(Files.Items.Count>0)Files.SelectedIndex=0;Status.Text=$"{_files.Count} text files; dialog files";
 }catch(Exception ex){Status.Text="File scan failed: "+ex.Message;}
 }
 void Filter_Changed(object sender,System.Windows.Controls.TextChangedEventArgs e){if(Files!=null)ApplyFilter();}
 /// <summary>
 /// Re-selecting the open file under _selecting stops File_Changed from prompting or reopening it.
 /// </summary>
 void ApplyFilter(){_selecting=true;Files.ItemsSource=_files.Where(p=>p.Contains(FileSearch.Text,StringComparison.OrdinalIgnoreCase)).ToList();if(_document!=null)Files.SelectedItem=Path.GetRelativePath(_root,_document.Path);_selecting=false;}
 /// <summary>
 /// If the user declines to leave, the list selection reverts to the current document.
 /// </summary>
 void File_Changed(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(_selecting||Files.SelectedItem is not string f)return;if(!ConfirmLeave()){_selecting=true;Files.SelectedItem=_document==null?null:Path.GetRelativePath(_root,_document.Path);_selecting=false;return;}Open(f);}
 /// <summary>
 /// Undo is off while the editor resets, so the old file's text cannot be undone back in. Selecting
 /// index 0 after _loading clears lets Dialog_Changed load the first entry. On failure, the
 /// previous document stays open.
 /// </summary>
 void Open(string relative){try{var doc=ProjectFileDocument.Open(Path.Combine(_root,relative));_loading=true;_document=doc;Editor.IsUndoEnabled=false;_editError=null;_entry=null;_buffer=doc.Text;Dialogs.ItemsSource=DialogTextDocument.Parse(_buffer);Editor.Text="";Editor.IsUndoEnabled=true;_dirty=false;_loading=false;if(Dialogs.Items.Count>0)Dialogs.SelectedIndex=0;FileLabel.Text=relative;Status.Text="Loaded "+relative;}catch(Exception ex){_loading=false;Status.Text="Open failed: "+ex.Message;}}
 /// <summary>
 /// Yes returns whether the save succeeded, No discards the edits, and Cancel returns false.
 /// </summary>
 bool ConfirmLeave(){if(!_dirty)return true;var r=MessageBox.Show(this,"Save changes to the current file?","Unsaved text",MessageBoxButton.YesNoCancel,MessageBoxImage.Question);return r==MessageBoxResult.Yes?Save():r==MessageBoxResult.No;}
 bool Save(){if(_editError!=null){Status.Text=_editError;return false;}if(_document==null)return true;try{_document.Save(_buffer);_dirty=false;FileLabel.Text=Path.GetRelativePath(_root,_document.Path);Status.Text="Saved; original backup retained beside the file";return true;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Text was not saved",MessageBoxButton.OK,MessageBoxImage.Error);return false;}}
 void Save_Click(object sender,RoutedEventArgs e)=>Save();
 void Reload_Click(object sender,RoutedEventArgs e){if(_document!=null&&ConfirmLeave())Open(Path.GetRelativePath(_root,_document.Path));}
 /// <summary>
 /// Toggling IsUndoEnabled clears the undo stack, so undo cannot reach another entry's text.
 /// </summary>
 void Dialog_Changed(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(_loading)return;if(_editError!=null){_loading=true;Dialogs.SelectedItem=_entry;_loading=false;Status.Text=_editError;return;}_entry=Dialogs.SelectedItem as DialogTextEntry;_loading=true;Editor.Text=_entry?.Text??"";Editor.IsReadOnly=_entry==null||!_entry.Editable;Editor.IsUndoEnabled=false;Editor.IsUndoEnabled=true;_loading=false;_page=0;UpdatePreview();Status.Text=_entry==null?"No dialogs found":_entry.Editable?"Editing "+_entry.Id+(_entry.Macros.Count>0?" | Keep macro markers unchanged: "+string.Join("; ",_entry.Macros.Select((m,i)=>$"[[macro:{i}]] = {m.Trim()}")):""):"Macro expression: read-only preview; literal portions shown";}
 /// <summary>
 /// A failed encode marks the file dirty so leaving still prompts, but the buffer keeps its last
 /// good text.
 /// </summary>
 void Editor_Changed(object sender,System.Windows.Controls.TextChangedEventArgs e){if(_loading||_document==null||_entry==null||!_entry.Editable)return;string encoded;try{encoded=DialogTextDocument.Encode(_entry,Editor.Text);_editError=null;}catch(InvalidOperationException ex){_editError=ex.Message;_dirty=true;Status.Text=ex.Message;UpdatePreview();return;}
  // Reparsing is needed because a splice shifts later offsets. For example, replacing 20
  // characters at Start 100 with 25 moves every later entry by 5. _entry is refreshed so the next
  // splice uses the new offsets.
  _buffer=_buffer.Remove(_entry.Start,_entry.Length).Insert(_entry.Start,encoded);var dialogs=DialogTextDocument.Parse(_buffer);var selected=Dialogs.SelectedIndex;_loading=true;Dialogs.ItemsSource=dialogs;Dialogs.SelectedIndex=selected;_loading=false;_entry=Dialogs.SelectedItem as DialogTextEntry;
  // Line endings are normalised so CRLF against LF is not counted as a change, and undoing back to
  // the original text clears the star.
  _dirty=_buffer.Replace("\r\n","\n")!=_document.Text.Replace("\r\n","\n");FileLabel.Text=Path.GetRelativePath(_root,_document.Path)+(_dirty?" *":"");UpdatePreview();}
 void Editor_SelectionChanged(object sender,RoutedEventArgs e){}
 void PreviousPage_Click(object sender,RoutedEventArgs e){_page--;UpdatePreview();}
 void NextPage_Click(object sender,RoutedEventArgs e){_page++;UpdatePreview();}
 /// <summary>
 /// With 9 lines at 4 per page, (9+3)/4 gives 3 pages. The clamp keeps Previous and Next within
 /// range, and 4 lines per page is the default when no entry is selected.
 /// </summary>
 void UpdatePreview(){if(DialogPreview==null)return;int linesPerPage=_entry?.Lines??4;var lines=Editor.Text.Replace("\r\n","\n").Split('\n');int page_count=Math.Max(1,(lines.Length+linesPerPage-1)/linesPerPage);_page=Math.Clamp(_page,0,page_count-1);DialogPreview.Text=string.Join("\n",lines.Skip(_page*linesPerPage).Take(linesPerPage));
  // When the glyph preview exists, it draws the page text and the plain text block is hidden.
  if(_glyphPreview!=null){_glyphPreview.Text=DialogPreview.Text;_glyphPreview.InvalidateVisual();DialogPreview.Visibility=Visibility.Hidden;}
  // Each line takes 16 pixels plus 16 of padding, so 4 lines give 80.
  DialogBox.Height=linesPerPage*16+16;
  PageLabel.Text=$"Page {_page+1} / {page_count}";PageArrow.Visibility=_page+1<page_count?Visibility.Visible:Visibility.Hidden;}
 /// <summary>
 /// The search starts after the current selection and wraps to the start of the text if nothing
 /// follows.
 /// </summary>
 void Find_Click(object sender,RoutedEventArgs e){if(FindText.Text.Length==0)return;int start=Math.Min(Editor.Text.Length,Editor.SelectionStart+Editor.SelectionLength);int i=Editor.Text.IndexOf(FindText.Text,start,StringComparison.OrdinalIgnoreCase);
  if(i<0)i=Editor.Text.IndexOf(FindText.Text,StringComparison.OrdinalIgnoreCase);if(i<0){Status.Text="No matching text";return;}Editor.Focus();Editor.Select(i,FindText.Text.Length);Editor.ScrollToLine(Editor.GetLineIndexFromCharacterIndex(i));}
}
