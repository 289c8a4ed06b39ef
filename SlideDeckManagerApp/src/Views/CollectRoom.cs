/*
 * Wraps a RoomVm as a bindable row. Name, paths, colour and online status are read from the view
 * model, while Selected, Result and ResultBrush are settable and raise PropertyChanged so the UI
 * refreshes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SlideDeckManager.Models;
namespace SlideDeckManager.App.Views;
public sealed class CollectRoom:INotifyPropertyChanged
{
 public RoomVm Vm{get;init;}=null!;
 public string Name=>Vm.Name;
 /// <summary>
 /// Adds the backup destination only when one is configured.
 /// </summary>
 public string Path{get{var p=Vm.Config.PrimaryDestination;var b=Vm.Config.BackupDestination;return p+(b!=null?"   ·   backup "+b:"");}}
 public object Brush=>Vm.Brush;
 public string OnlineText=>Vm.OnlineText;public object OnlineBrush=>Vm.OnlineBrush;
 /// <summary>
 /// Raises no change notification, so later changes are not pushed to bindings.
 /// </summary>
 public bool CanSelect{get;set;}=true;
 private bool _selected=true;public bool Selected{get=>_selected;set{_selected=value;Raise();}}
 private string _result="";public string Result{get=>_result;set{_result=value;Raise();}}
 private object _resultBrush=UiBrushes.Get("MutedBrush");public object ResultBrush{get=>_resultBrush;set{_resultBrush=value;Raise();}}
 public event PropertyChangedEventHandler?PropertyChanged;
 private void Raise([CallerMemberName]string?n=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(n));
}
