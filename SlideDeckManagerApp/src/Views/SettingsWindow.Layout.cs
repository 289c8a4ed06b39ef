/*
 * Builds the settings window's entire control tree in code: a footer with Cancel, Save and a
 * save-error line, and a tab control with Rooms, Event, Updates and Settings PIN tabs. Controls
 * that the rest of the class reads or updates are kept in fields and registered by name in one
 * NameScope, which is attached to the window only once every control exists. Clicks, selection,
 * key and focus events and item templates are wired to members of the partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SlideDeckManager.App.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Each field is assigned inside InitializeComponent, so it stays null until that method
        /// has run.
        /// </summary>
        private TextBlock SaveError = null!;
        private TabControl Tabs = null!;
        private ListBox RoomsList = null!;
        private TextBlock NoRoomsHint = null!;
        private StackPanel RoomEditor = null!;
        private TextBox RoomName = null!;
        private TextBlock LinkInfo = null!;
        private WrapPanel Swatches = null!;
        private TextBox RoomPath = null!;
        private TextBox RoomSub = null!;
        private ComboBox RoomAspect = null!;
        private TextBox RoomBackup = null!;
        private ComboBox RoomPlayback = null!;
        private CheckBox RoomEnabled = null!;
        private Button TestButton = null!;
        private ProgressBar TestBusy = null!;
        private SelectableTextBlock TestResult = null!;
        private TextBox EventName = null!;
        private TextBox OperatorName = null!;
        private TextBlock LibraryLabel = null!;
        private TextBox LibraryFolder = null!;
        private TextBlock AccountHelp = null!;
        private TextBox AccountName = null!;
        private TextBox AccountPassword = null!;
        private TextBlock PasswordState = null!;
        private TextBox LargeFileMb = null!;
        private ComboBox PdfSlideWidth = null!;
        private Border BackdropFrame = null!;
        private Image BackdropPreview = null!;
        private TextBlock BackdropMode = null!;
        private TextBox BackdropHex = null!;
        private Button RemoveBackdropButton = null!;
        private Image DesktopPreview = null!;
        private TextBlock DesktopNone = null!;
        private Button RemoveDesktopButton = null!;
        private TextBlock DesktopInfo = null!;
        private TextBlock UpdateVersionText = null!;
        private CheckBox AutoUpdateBox = null!;
        private TextBox UpdateUrlBox = null!;
        private TextBlock PinState = null!;
        private TextBox Pin1 = null!;
        private TextBox Pin2 = null!;
        private CheckBox RemovePin = null!;

        private static TextBlock FieldLabel(string text) => new() { Text = text, Classes = { "label" } };

        /// <summary>
        /// Wrapping muted text with the caller's margin, used for the explanatory notes under
        /// fields and card headings.
        /// </summary>
        private static TextBlock Muted(string text, Thickness margin) => new()
        {
            Text = text,
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = margin,
        };

        private static TextBlock Heading(string text) => new()
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
        };

        /// <summary>
        /// Children are laid out left to right in argument order.
        /// </summary>
        private static StackPanel Row(double spacing, params Control[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
            row.Children.AddRange(children);
            return row;
        }

        /// <summary>
        /// Named sets a control's Name and registers it in the local scope. Resource returns null
        /// when a key is missing or is not a brush. The scope is attached with SetNameScope and
        /// then completed at the end, after every registration.
        /// </summary>
        private void InitializeComponent()
        {
            var names = new NameScope();
            T Named<T>(T control, string name) where T : Control
            {
                control.Name = name;
                names.Register(name, control);
                return control;
            }
            IBrush? Resource(string key) => this.FindResource(key) as IBrush;

            Title = "Settings";
            Width = 1000;
            Height = 740;
            MinWidth = 860;
            MinHeight = 600;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // ---- footer: Cancel / Save and the save error ----
            var cancel = new Button
            {
                Content = "Cancel",
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsCancel = true,
            };
            cancel.Click += Cancel_Click;
            var save = new Button
            {
                Content = "Save",
                MinWidth = 110,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Classes = { "primary" },
            };
            save.Click += Save_Click;
            var footerButtons = Row(8, cancel, save);
            DockPanel.SetDock(footerButtons, Dock.Right);

            SaveError = Named(new TextBlock
            {
                Foreground = Resource("DangerBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 16, 0),
            }, "SaveError");

            var footer = new Border
            {
                Background = Resource("PanelBrush"),
                BorderBrush = Resource("BorderBrush"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new DockPanel
                {
                    Margin = new Thickness(20, 12, 20, 12),
                    Children = { footerButtons, SaveError },
                },
            };
            DockPanel.SetDock(footer, Dock.Bottom);

            // ---- Rooms tab ----
            var findRooms = new Button { Content = "Find rooms", Classes = { "primary" } };
            findRooms.Click += FindRooms_Click;
            var addRoom = new Button { Content = "Add by hand" };
            addRoom.Click += AddRoom_Click;
            var roomsTop = Row(8, findRooms, addRoom);
            roomsTop.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(roomsTop, Dock.Top);

            var up = new Button { Content = "↑" };
            up.Click += Up_Click;
            ToolTip.SetTip(up, "Move up");
            var down = new Button { Content = "↓" };
            down.Click += Down_Click;
            ToolTip.SetTip(down, "Move down");
            var removeRoom = new Button { Content = "Remove room", Classes = { "dangertext" } };
            removeRoom.Click += RemoveRoom_Click;
            var roomsBottom = Row(6, up, down, removeRoom);
            roomsBottom.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(roomsBottom, Dock.Bottom);

            RoomsList = Named(new ListBox(), "RoomsList");
            RoomsList.SelectionChanged += RoomsList_SelectionChanged;
            RoomsList.ItemTemplate = RoomItemTemplate;
            NoRoomsHint = Named(new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12),
                FontSize = 13,
                Text = "No rooms yet. Run the Room Client setup on each graphics machine, then click Find rooms.",
            }, "NoRoomsHint");

            var roomsColumn = new DockPanel
            {
                Children =
                {
                    roomsTop,
                    roomsBottom,
                    new Border
                    {
                        Classes = { "card" },
                        Padding = new Thickness(6),
                        Child = new Grid { Children = { RoomsList, NoRoomsHint } },
                    },
                },
            };

            RoomName = Named(new TextBox { MaxLength = 40, FontSize = 15 }, "RoomName");
            LinkInfo = Named(new TextBlock
            {
                Classes = { "muted" },
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            }, "LinkInfo");
            Swatches = Named(new WrapPanel(), "Swatches");
            RoomPath = Named(new TextBox(), "RoomPath");
            RoomSub = Named(new TextBox(), "RoomSub");
            RoomAspect = Named(new ComboBox(), "RoomAspect");
            RoomBackup = Named(new TextBox(), "RoomBackup");
            RoomPlayback = Named(new ComboBox(), "RoomPlayback");
            RoomPlayback.ItemTemplate = PlaybackItemTemplate;
            RoomEnabled = Named(new CheckBox
            {
                Content = "Room is in use (untick to stop sending to it)",
                Margin = new Thickness(0, 14, 0, 0),
            }, "RoomEnabled");
            TestButton = Named(new Button { Content = "Test connection" }, "TestButton");
            TestButton.Click += Test_Click;
            TestBusy = Named(new ProgressBar
            {
                IsIndeterminate = true,
                Width = 120,
                Margin = new Thickness(12, 0, 0, 0),
                IsVisible = false,
            }, "TestBusy");
            TestResult = Named(new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            }, "TestResult");

            var aspectColumn = new StackPanel { Children = { FieldLabel("Screen ratio"), RoomAspect } };
            Grid.SetColumn(aspectColumn, 2);
            var testRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 18, 0, 0),
                Children = { TestButton, TestBusy },
            };

            var roomNameLabel = FieldLabel("Room name");
            roomNameLabel.Margin = new Thickness(0, 0, 0, 4);
            RoomEditor = Named(new StackPanel
            {
                Margin = new Thickness(0, 0, 16, 0),
                Children =
                {
                    roomNameLabel,
                    RoomName,
                    LinkInfo,
                    FieldLabel("Colour"),
                    Swatches,
                    FieldLabel("Main machine: network path to its decks folder"),
                    RoomPath,
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = "e.g. \\\\GFX-ROOM1\\Decks (a Mac Room Client shows its path on its screen)",
                        Margin = new Thickness(0, 4, 0, 0),
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Children =
                        {
                            new StackPanel { Children = { FieldLabel("Subfolder (optional)"), RoomSub } },
                            aspectColumn,
                        },
                    },
                    FieldLabel("Backup machine: network path to its decks folder (optional)"),
                    RoomBackup,
                    Muted("Every deck is sent to both machines in the same format. Easiest: set the backup machine's Room Client to Backup machine with the same room name, then use Find rooms.",
                          new Thickness(0, 4, 0, 0)),
                    FieldLabel("How decks are sent"),
                    RoomPlayback,
                    Muted("Automatic asks the room's Room Client whether PowerPoint is installed. Without PowerPoint, PowerPoint decks and PDFs are sent as a folder of numbered 1920×1080 PNG slides; videos and images are sent as they are.",
                          new Thickness(0, 4, 0, 0)),
                    RoomEnabled,
                    testRow,
                    TestResult,
                },
            }, "RoomEditor");

            var editorScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = RoomEditor,
            };
            Grid.SetColumn(editorScroll, 2);

            var roomsTab = new TabItem
            {
                Header = "Rooms",
                Content = new Grid
                {
                    Margin = new Thickness(4, 12, 4, 12),
                    ColumnDefinitions = new ColumnDefinitions("330,20,*"),
                    Children = { roomsColumn, editorScroll },
                },
            };

            // ---- Event tab ----
            EventName = Named(new TextBox { MaxLength = 80 }, "EventName");
            OperatorName = Named(new TextBox { MaxLength = 40 }, "OperatorName");
            LibraryLabel = Named(FieldLabel("Library folder"), "LibraryLabel");

            var browse = new Button { Content = "Browse…", Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(browse, Dock.Right);
            browse.Click += BrowseLibrary_Click;
            LibraryFolder = Named(new TextBox(), "LibraryFolder");

            AccountHelp = Named(new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            }, "AccountHelp");
            AccountName = Named(new TextBox { MaxLength = 40 }, "AccountName");
            AccountPassword = Named(new TextBox { PasswordChar = '●' }, "AccountPassword");
            PasswordState = Named(new TextBlock
            {
                Classes = { "muted" },
                Margin = new Thickness(0, 4, 0, 0),
            }, "PasswordState");

            LargeFileMb = Named(new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left }, "LargeFileMb");
            PdfSlideWidth = Named(new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left }, "PdfSlideWidth");
            PdfSlideWidth.ItemTemplate = WidthItemTemplate;

            // backdrop card
            BackdropPreview = Named(new Image { Stretch = Stretch.UniformToFill }, "BackdropPreview");
            BackdropFrame = Named(new Border
            {
                Width = 240,
                Height = 135,
                Background = Brushes.Black,
                BorderBrush = Resource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 14, 0),
                ClipToBounds = true,
                Child = new Grid
                {
                    Children =
                    {
                        BackdropPreview,
                        new Border
                        {
                            Width = 120,
                            Height = 90,
                            Background = new ImmutableSolidColorBrush(Color.Parse("#F2F2F2")),
                            BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#40000000")),
                            BorderThickness = new Thickness(1),
                            Child = new TextBlock
                            {
                                Text = "4:3 slide",
                                Foreground = new ImmutableSolidColorBrush(Color.Parse("#777777")),
                                FontSize = 11,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                },
            }, "BackdropFrame");
            DockPanel.SetDock(BackdropFrame, Dock.Left);

            BackdropMode = Named(new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
            }, "BackdropMode");

            var chooseColour = new Button { Content = "Choose colour…" };
            chooseColour.Click += ChooseColour_Click;
            var chooseBackdrop = new Button { Content = "Choose image…" };
            chooseBackdrop.Click += ChooseBackdrop_Click;

            BackdropHex = Named(new TextBox { Width = 100, MaxLength = 7 }, "BackdropHex");
            BackdropHex.LostFocus += BackdropHex_LostFocus;
            BackdropHex.KeyDown += BackdropHex_KeyDown;
            ToolTip.SetTip(BackdropHex, "Type a colour such as #1A2B3C and press Enter");

            RemoveBackdropButton = Named(new Button
            {
                Content = "Use black",
                Classes = { "subtle" },
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-8, 6, 0, 0),
            }, "RemoveBackdropButton");
            RemoveBackdropButton.Click += RemoveBackdrop_Click;

            var backdropCard = new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 20, 0, 0),
                Child = new StackPanel
                {
                    Children =
                    {
                        Heading("Event slide backdrop"),
                        Muted("Fills the unused space when slides are fitted to 16:9: PDFs converted to PowerPoint, PNG slides for rooms without PowerPoint, and their previews. Use a colour or a picture (cropped to 16:9 to fill the slide). Default: black.",
                              new Thickness(0, 4, 0, 10)),
                        new DockPanel
                        {
                            Children =
                            {
                                BackdropFrame,
                                new StackPanel
                                {
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Children =
                                    {
                                        BackdropMode,
                                        Row(8, chooseColour, chooseBackdrop),
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0, 8, 0, 0),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text = "Hex",
                                                    Classes = { "muted" },
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(0, 0, 8, 0),
                                                },
                                                BackdropHex,
                                            },
                                        },
                                        RemoveBackdropButton,
                                        Muted("PDFs not yet sent are converted again with the new backdrop. Decks already in a room keep the old one until resent.",
                                              new Thickness(0, 8, 0, 0)),
                                    },
                                },
                            },
                        },
                    },
                },
            };

            // desktop image card
            DesktopPreview = Named(new Image { Stretch = Stretch.UniformToFill }, "DesktopPreview");
            DesktopNone = Named(new TextBlock
            {
                Text = "No desktop image",
                Classes = { "muted" },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }, "DesktopNone");
            var desktopFrame = new Border
            {
                Width = 240,
                Height = 135,
                Background = Brushes.Black,
                BorderBrush = Resource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 14, 0),
                ClipToBounds = true,
                Child = new Grid { Children = { DesktopPreview, DesktopNone } },
            };
            DockPanel.SetDock(desktopFrame, Dock.Left);

            var chooseDesktop = new Button { Content = "Choose image…", HorizontalAlignment = HorizontalAlignment.Left };
            chooseDesktop.Click += ChooseDesktop_Click;
            RemoveDesktopButton = Named(new Button
            {
                Content = "Remove",
                Classes = { "subtle" },
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-8, 6, 0, 0),
            }, "RemoveDesktopButton");
            RemoveDesktopButton.Click += RemoveDesktop_Click;
            DesktopInfo = Named(new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            }, "DesktopInfo");

            var desktopCard = new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 12, 0, 0),
                Child = new StackPanel
                {
                    Children =
                    {
                        Heading("Room machine desktop image"),
                        Muted("Sent to every room machine automatically. On each room machine, open the Room Client → Settings & info → Set as desktop.",
                              new Thickness(0, 4, 0, 10)),
                        new DockPanel
                        {
                            Children =
                            {
                                desktopFrame,
                                new StackPanel
                                {
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Children = { chooseDesktop, RemoveDesktopButton, DesktopInfo },
                                },
                            },
                        },
                    },
                },
            };

            var exportButton = new Button { Content = "Export settings…" };
            exportButton.Click += Export_Click;
            var importButton = new Button { Content = "Import settings…" };
            importButton.Click += Import_Click;

            var replay = new Button
            {
                Content = "Show the getting-started guide again",
                Classes = { "subtle" },
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-8, 18, 0, 0),
            };
            replay.Click += Replay_Click;

            var eventNameLabel = FieldLabel("Event name");
            eventNameLabel.Margin = new Thickness(0, 0, 0, 4);
            var moveLabel = FieldLabel("Move settings between computers");
            moveLabel.Margin = new Thickness(0, 22, 0, 6);

            var eventTab = new TabItem
            {
                Header = "Event",
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new StackPanel
                    {
                        Margin = new Thickness(8, 12, 24, 16),
                        MaxWidth = 640,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            eventNameLabel,
                            EventName,
                            FieldLabel("Operator name or initials"),
                            OperatorName,
                            new TextBlock
                            {
                                Classes = { "muted" },
                                Text = "Recorded against every check, send and pull-back.",
                                Margin = new Thickness(0, 4, 0, 0),
                            },
                            LibraryLabel,
                            new DockPanel { Children = { browse, LibraryFolder } },
                            Muted("Imported decks, previews and the deck list are kept here. Pointing at a different folder opens that folder's deck list (or starts a new one).",
                                  new Thickness(0, 4, 0, 0)),
                            new Border
                            {
                                Classes = { "card" },
                                Margin = new Thickness(0, 20, 0, 0),
                                Child = new StackPanel
                                {
                                    Children =
                                    {
                                        Heading("Network account for the room machines"),
                                        AccountHelp,
                                        FieldLabel("Account name"),
                                        AccountName,
                                        FieldLabel("Password"),
                                        AccountPassword,
                                        PasswordState,
                                    },
                                },
                            },
                            FieldLabel("Warn about files larger than (MB)"),
                            LargeFileMb,
                            FieldLabel("PDFs: size of each slide picture"),
                            PdfSlideWidth,
                            Muted("PDFs are turned into a 16:9 PowerPoint (one page per slide) and that is what's sent to the rooms. 4K stays sharp on large screens; HD makes smaller files. Applies to PDFs added after the change, or after Redo preview.",
                                  new Thickness(0, 4, 0, 0)),
                            backdropCard,
                            desktopCard,
                            moveLabel,
                            Row(8, exportButton, importButton),
                            Muted("Exports the event name, account name and rooms so a show can be set up in the office and loaded on site, on Windows or Mac. The password and PIN are not exported.",
                                  new Thickness(0, 6, 0, 0)),
                            replay,
                        },
                    },
                },
            };

            // ---- Updates tab ----
            UpdateVersionText = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "UpdateVersionText");
            AutoUpdateBox = Named(new CheckBox
            {
                Content = "Check for updates automatically",
                Margin = new Thickness(0, 14, 0, 0),
            }, "AutoUpdateBox");
            var checkUpdates = new Button
            {
                Content = "Check for updates now…",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 0),
            };
            checkUpdates.Click += CheckUpdates_Click;
            UpdateUrlBox = Named(new TextBox(), "UpdateUrlBox");

            var autoUpdateNote = Muted("Checks every few hours when this computer has internet. When an update is ready, an Update button appears at the top of the main window. Nothing installs until you click it.",
                                       new Thickness(0, 4, 0, 0));
            autoUpdateNote.FontSize = 13;
            var updateUrlNote = Muted("Leave empty for https://updates.example/deckman/. Room Clients update themselves from their own Settings & info tab.",
                                      new Thickness(0, 4, 0, 0));
            updateUrlNote.FontSize = 13;

            var updatesTab = new TabItem
            {
                Header = "Updates",
                Content = new StackPanel
                {
                    Margin = new Thickness(8, 12, 24, 16),
                    MaxWidth = 560,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        UpdateVersionText,
                        AutoUpdateBox,
                        autoUpdateNote,
                        checkUpdates,
                        FieldLabel("Update folder"),
                        UpdateUrlBox,
                        updateUrlNote,
                    },
                },
            };

            // ---- Settings PIN tab ----
            PinState = Named(new TextBlock
            {
                Classes = { "muted" },
                Margin = new Thickness(0, 10, 0, 0),
                FontSize = 13,
            }, "PinState");
            Pin1 = Named(new TextBox { PasswordChar = '●' }, "Pin1");
            Pin2 = Named(new TextBox { PasswordChar = '●' }, "Pin2");
            RemovePin = Named(new CheckBox
            {
                Content = "Remove the PIN",
                Margin = new Thickness(0, 14, 0, 0),
            }, "RemovePin");

            var pinTab = new TabItem
            {
                Header = "Settings PIN",
                Content = new StackPanel
                {
                    Margin = new Thickness(8, 12, 24, 16),
                    MaxWidth = 480,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = "A PIN stops Settings being changed by accident. It's asked for each time Settings is opened.",
                        },
                        PinState,
                        FieldLabel("New PIN"),
                        Pin1,
                        FieldLabel("Confirm new PIN"),
                        Pin2,
                        RemovePin,
                    },
                },
            };

            Tabs = Named(new TabControl { Margin = new Thickness(0, 6, 0, 0) }, "Tabs");
            Tabs.Items.Add(roomsTab);
            Tabs.Items.Add(eventTab);
            Tabs.Items.Add(updatesTab);
            Tabs.Items.Add(pinTab);

            Content = new DockPanel { Children = { footer, Tabs } };

            NameScope.SetNameScope(this, names);
            names.Complete();
        }
    }
}
