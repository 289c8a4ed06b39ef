/*
 * Walks the user through wiping the chosen rooms' machines in three steps: pick rooms, type WIPE
 * to confirm, then see per-machine results. The constructor builds one WipeRoom per room in the
 * app state, each holding WipeMachine entries for that room's targets. A timer refreshes every
 * machine every three seconds until the window closes. Next_Click refuses to go on while decks are
 * still being sent, then writes the summary. Wipe_Click hands the targets and ticked options to
 * WipeService.WipeAsync, and _running blocks closing until it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.App.Views
{
    /// <summary>
    /// Final step once the show is over: empties the decks folder on the room
    /// machines (decks, older versions, removed decks and notes). The shared
    /// folder and its account are left in place.
    /// </summary>
    public partial class WipeWindow : Window
    {
        private readonly WipeService _service;
        private readonly List<WipeRoom> _rooms = new();
        private bool _running;
        private readonly DispatcherTimer _refresh;

        private static AppState S => App.State;

        public WipeWindow()
        {
            InitializeComponent();
            _service = new WipeService(S);
            // Targets is called with a one-room array per room, so each room's machines stay
            // grouped under it; a room with no targets gets an empty list.
            foreach (var r in S.Rooms)
                _rooms.Add(new WipeRoom
                {
                    Vm = r,
                    Machines = _service.Targets(new[] { r }).Select(t => new WipeMachine { Target = t }).ToList()
                });
            RoomList.ItemsSource = _rooms;

            if (_rooms.Count == 0)
            {
                NextButton.IsEnabled = false;            // nothing to wipe
                ResetSetupBox.IsEnabled = false;
            }

            // The match is exact and case-sensitive after trimming: " WIPE " enables the button,
            // "wipe" does not.
            ConfirmBox.TextChanged += (_, _) => WipeButton.IsEnabled = (ConfirmBox.Text ?? "").Trim() == "WIPE";

            _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Every room's machines are refreshed, not just the chosen ones, and the ticks keep
            // running during the wipe itself.
            _refresh.Tick += (_, _) => { foreach (var m in _rooms.SelectMany(r => r.Machines)) m.RefreshAll(); };
            _refresh.Start();

            // Stopping here keeps the timer from ticking after the window has gone.
            Closed += (_, _) => _refresh.Stop();
        }

        private void All_Click(object? sender, RoutedEventArgs e)
        {
            foreach (var room in _rooms) room.Selected = true;
        }

        private void None_Click(object? sender, RoutedEventArgs e)
        {
            foreach (var room in _rooms) room.Selected = false;
        }

        private async void Collect_Click(object? sender, RoutedEventArgs e)
        {
            await new CollectWindow().ShowDialog(this);
        }

        /// <summary>
        /// Recomputed on each use, giving a fresh list built from the current Selected flags.
        /// </summary>
        private List<WipeRoom> Chosen => _rooms.Where(r => r.Selected).ToList();

        private async void Next_Click(object? sender, RoutedEventArgs e)
        {
            var chosen = Chosen;
            if (chosen.Count == 0)
            {
                await Dlg.Info(this, "Choose a room", "Tick at least one room to wipe.", Dlg.Kind.Warning);
                return;
            }

            // The wipe is refused while any deck comes back. Only the first five names are listed:
            // with seven busy decks, five names are shown, followed by "are being copied".
            var busy = _service.Blocking(chosen.Select(r => r.Vm));
            if (busy.Count > 0)
            {
                await Dlg.Info(this, "Decks are being sent",
                    string.Join(", ", busy.Select(d => d.SendName).Take(5)) +
                    $" {(busy.Count == 1 ? "is" : "are")} being copied to a room right now. " +
                    "Wait for it to finish, then wipe.", Dlg.Kind.Warning);
                return;
            }

            var machines = chosen.SelectMany(r => r.Machines).ToList();
            // Only machines whose Online is exactly false count as offline and get named as
            // skipped; any other value is treated as reachable.
            var offline = machines.Where(m => m.Target.Online == false).ToList();
            // Counts decks for the chosen rooms that are sent or waiting to send, so the summary
            // can say they go back to not sent.
            var deckCount = S.Decks.Count(d => d.RoomId != null && chosen.Any(r => r.Vm.Id == d.RoomId) &&
                                               d.Status is DeckStatus.Queued or DeckStatus.Sent);

            var lines = new List<string>
            {
                $"{machines.Count} machine{(machines.Count == 1 ? "" : "s")} in {chosen.Count} room{(chosen.Count == 1 ? "" : "s")} will be emptied:"
            };
            lines.AddRange(machines.Select(m => "   • " + m.Target.Label + "   " + m.Target.Folder));
            lines.Add("");
            if (deckCount > 0)
                lines.Add($"{deckCount} deck{(deckCount == 1 ? " is" : "s are")} sent to or waiting for these rooms. " +
                          "In this app they go back to not sent; nothing more is sent to these rooms.");
            lines.Add(ResetSetupBox.IsChecked == true
                ? "Each Room Client goes back to its setup screen."
                : "Room Clients keep their room names and setup.");
            if (RestoreDesktopBox.IsChecked == true)
                lines.Add("Each machine's previous desktop picture is put back.");
            lines.Add(RemoveRoomsBox.IsChecked == true
                ? "The rooms are then removed from this app's Settings."
                : "The rooms are then switched off in this app's Settings.");
            if (offline.Count > 0)
                lines.Add($"\n{offline.Count} machine{(offline.Count == 1 ? " is" : "s are")} offline and " +
                          "will be skipped: " + string.Join(", ", offline.Select(m => m.Target.Label)) + ".");

            // The typed word is cleared, so after Back and Next the user must type WIPE again.
            ConfirmText.Text = string.Join("\n", lines);
            ConfirmBox.Text = "";
            WipeButton.Content = $"Wipe {machines.Count} machine{(machines.Count == 1 ? "" : "s")}";

            // Hides the room picker and the Collect button, and shows the confirmation step with
            // Wipe and Back.
            Step1.IsVisible = false; Step2.IsVisible = true;
            NextButton.IsVisible = false; WipeButton.IsVisible = true; BackButton.IsVisible = true;
            CollectButton.IsVisible = false;
            ConfirmBox.Focus();
        }

        private void Back_Click(object? sender, RoutedEventArgs e)
        {
            // Returns to the room picker; the confirmation text is rewritten on the next Next.
            Step2.IsVisible = false; Step1.IsVisible = true;
            NextButton.IsVisible = true; WipeButton.IsVisible = false; BackButton.IsVisible = false;
            CollectButton.IsVisible = true;
        }

        private async void Wipe_Click(object? sender, RoutedEventArgs e)
        {
            // This second check means the wipe cannot start without the word, even though the
            // button's enabled state already depends on it.
            if ((ConfirmBox.Text ?? "").Trim() != "WIPE") return;

            var chosen = Chosen;
            var machines = chosen.SelectMany(r => r.Machines).ToList();
            var options = new WipeOptions
            {
                ResetSetup = ResetSetupBox.IsChecked == true,
                RestoreDesktop = RestoreDesktopBox.IsChecked == true,
                RemoveRooms = RemoveRoomsBox.IsChecked == true
            };

            // Set before the first await, so OnClosing cancels any close attempt while the wipe
            // runs.
            _running = true;
            Step2.IsVisible = false; Step3.IsVisible = true;
            WipeButton.IsVisible = BackButton.IsVisible = false;
            CloseButton.IsEnabled = false;
            CloseButton.Content = "Close";
            // Every machine starts with a muted "Waiting…" row; these rows are replaced once the
            // wipe returns or fails.
            ResultList.ItemsSource = machines.Select(m =>
                    new WipeResultRow(m.Target.Label, "Waiting…", UiBrushes.Get("MutedBrush"))).ToList();

            try
            {
                await _service.WipeAsync(
                    machines.Select(m => m.Target).ToList(), options,
                    new Progress<string>(t => ProgressText.Text = t));

                // A machine counts only if it was reached and has no error. With 4 machines and
                // one error, the title reads "1 machine not fully wiped".
                var reached = machines.Count(m => m.Target.Reached && m.Target.Error == null);
                ResultTitle.Text = reached == machines.Count
                    ? "Wipe finished"
                    : $"Wipe finished: {machines.Count - reached} machine{(machines.Count - reached == 1 ? "" : "s")} not fully wiped";
                ProgressText.Text = reached == machines.Count
                    ? "Every machine was emptied. Details are in the Activity log."
                    : "Machines that weren't reached keep their decks. " +
                      "Their rooms are switched off here: switch one back on in Settings when it's online and wipe again.";
            }
            catch (Exception ex)
            {
                // The exception message replaces the progress text; the result rows below are
                // still rebuilt from whatever state each target reached.
                ResultTitle.Text = "Wipe stopped";
                ProgressText.Text = ex.Message;
            }
            finally
            {
                _running = false;
                // Runs on success and on failure alike, so Close is always re-enabled.
                Busy.IsVisible = false;
                CloseButton.IsEnabled = true;
            }

            // Any error gives a danger row. Leftover files, or a client that did not confirm, give
            // a warning row, so a machine counted as reached can still show a warning. Everything
            // else is green.
            ResultList.ItemsSource = machines.Select(m =>
                new WipeResultRow(m.Target.Label, m.Target.ResultText,
                    UiBrushes.Get(m.Target.Error != null ? "DangerBrush"
                        : m.Target.LeftOver > 0 || !m.Target.ClientConfirmed ? "WarningBrush" : "SuccessBrush"))).ToList();
        }

        private void Close_Click(object? sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_running) e.Cancel = true;      // don't abandon a wipe half way
            base.OnClosing(e);
        }
    }
}
