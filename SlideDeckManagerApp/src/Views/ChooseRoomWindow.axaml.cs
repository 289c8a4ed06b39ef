/*
 * Shows a modal room picker for a batch of files and returns the chosen room's id, or null if the
 * window closes without confirming. Ask fills the header, file list and enabled rooms, preselects
 * one, then awaits the dialog; Ok_Click sets _ok only when a room is selected.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SlideDeckManager.Models;
namespace SlideDeckManager.App.Views;
public partial class ChooseRoomWindow:Window{bool _ok;
 public ChooseRoomWindow(){InitializeComponent();}
 public static async System.Threading.Tasks.Task<string?> Ask(Window owner,IReadOnlyList<string> paths,IReadOnlyList<RoomConfig> rooms,string preselect)
 {var w=new ChooseRoomWindow();
  w.HeaderText.Text=paths.Count==1?"Add 1 file":$"Add {paths.Count} files";var names=paths.Select(System.IO.Path.GetFileName).ToList();
  // Lists at most eight names; with 11 files the last line reads "…and 3 more".
  w.FilesText.Text=string.Join("\n",names.Take(8))+(names.Count>8?$"\n…and {names.Count-8} more":"");
  var items=rooms.Where(r=>r.Enabled).Select(r=>new Item(r.Id,r.Name,UiBrushes.FromHex(r.Colour))).ToList();
  // Falls back to the first enabled room when preselect matches none; with no enabled rooms
  // nothing is selected and OK does nothing.
  w.RoomBox.ItemsSource=items;w.RoomBox.SelectedItem=items.FirstOrDefault(i=>i.Id==preselect)??items.FirstOrDefault();
  w.Opened+=(_,_)=>w.RoomBox.Focus();
  await w.ShowDialog(owner);
  return w._ok?(w.RoomBox.SelectedItem as Item)?.Id:null;}
 private void Ok_Click(object?sender,RoutedEventArgs e){if(RoomBox.SelectedItem==null)return;_ok=true;Close();}
 private void Cancel_Click(object?sender,RoutedEventArgs e)=>Close();
 public sealed record Item(string Id,string Name,object Brush);
}
