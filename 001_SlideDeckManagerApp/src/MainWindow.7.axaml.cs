using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SlideDeckManager.Core;

namespace SlideDeckManager.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ThemeManager _themeManager;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        _themeManager = ThemeService.InitializeTheme(this);

        DataContext = _vm;

        // Keyboard navigation during playback.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

        Opened += OnOpened;
        _vm.MoveToRequested += OnMoveToRequested;
    }

    private static void OnOpened(object? sender, EventArgs e)
    {
        // Assumes DataContext is already a MainViewModel, which the constructor sets before Opened
        // can fire.
        var vm = (MainViewModel)((Window)sender!).DataContext!;
        _ = vm.InitializeAsync();
    }

    // --- Slide strip drag reordering ----------------------------------------

    private Point? _dragStart;
    private bool _dragging;

    private void OnSlidePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.Phase == Phase.Edit)
            _dragStart = e.GetPosition(Strip);
    }

    private void OnSlidePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging || _dragStart is null) return;
        bool editing = DataContext is MainViewModel v && v.Phase == Phase.Edit;
        // Checked again because the phase can change between press and move.
        if (!editing || !e.GetCurrentPoint(Strip).Properties.IsLeftButtonPressed) return;

        var pos = e.GetPosition(Strip);
        var d = pos - _dragStart.Value;
        // Distance is Manhattan, not Euclidean: moving 5 right and 3 down totals 8 and starts a
        // drag.
        if (Math.Abs(d.X) + Math.Abs(d.Y) < 8) return; // drag threshold

        // Set before the async call so later move events return at the first check; one press
        // starts one drag.
        _dragging = true;
        _dragStart = null;
        _ = StartDragAsync((sender as Control)?.DataContext as SlideDeckManager.Core.Slide, e);
    }

    private async Task StartDragAsync(SlideDeckManager.Core.Slide? slide, PointerEventArgs trigger)
    {
        if (slide is null)
        {
            // Without this reset, _dragging would stay true and block every later drag.
            _dragging = false;
            return;
        }

        var data = new DataObject();
        data.Set(DragTypes.Slide, slide);
        try
        {
            await DragDrop.DoDragDrop(trigger, data, DragDropEffects.Move);
        }
        finally
        {
            // Runs even when the drag fails or is cancelled, so dragging can start again.
            _dragging = false;
        }
    }

    // --- OnDrop functionality to handle drop events ----------

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Marked handled first, so drops that are ignored below still stop routing.
        e.Handled = true;
        
        if (!(e.Source is Control target)) return;

        // Ensure DataContext is a Slide
        if (!(target.DataContext is Slide targetSlide))
        {
            return; 
        }

        if (e.Data.Get(DragTypes.Slide) is Slide moved)
        {
            // Slides whose deck belongs to another manager are ignored.
            if (ReferenceEquals(moved.Deck.Manager, _vm)) 
            {
                // Pass both 'moved' (the slide being dragged) and 'targetSlide' (where it was dropped)
                _vm.MoveSlide(moved, targetSlide);
            }
            return;
        }
    }


    // --- Filmstrip auto-centering during playback --------------------------

    private void OnMoveToRequested(object? sender, Slide slide)
    {
        Strip.ScrollIntoView(slide);
    }

    // --- Presenter keyboard navigation -------------------------------------

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Phase != Phase.Live)
            return;

        // The tunnel handler runs before the focused control, so handled keys such as Space never
        // reach it.
        switch (e.Key)
        {
            case Key.Right or Key.Down or Key.PageDown or Key.Space or Key.Enter:
                _ = vm.Controller.MoveAsync(1);
                e.Handled = true;
                break;
            case Key.Left or Key.Up or Key.PageUp or Key.Back:
                _ = vm.Controller.MoveAsync(-1);
                e.Handled = true;
                break;
            case Key.Home:
                _ = vm.Controller.MoveToAsync(1);
                e.Handled = true;
                break;
            case Key.Escape:
                vm.ReturnToEditor();
                e.Handled = true;
                break;
        }
    }
}
