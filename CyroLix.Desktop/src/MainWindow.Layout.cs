/*
 * Builds the main window's whole control tree in code, wiring buttons to click handlers and
 * registering named controls for lookup.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The name scope is attached to the window and completed only after every named control is
    /// registered.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        Button MakeButton(string content, EventHandler<RoutedEventArgs>? click = null, string? tip = null, string? tag = null)
        {
            var button = new Button { Content = content, Tag = tag };
            if (click != null)
                button.Click += click;
            if (tip != null)
                ToolTip.SetTip(button, tip);
            return button;
        }

        TextBlock Secondary(TextBlock text)
        {
            text.Classes.Add("secondary");
            return text;
        }

        Title = "CYROLIX";
        Width = 1180;
        Height = 980;
        MinWidth = 900;
        MinHeight = 850;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CyroLix.Desktop/Assets/cyrolix.ico")));

        var root = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            RowSpacing = 10
        };
        Content = root;

        // Header
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 10
        };
        root.Children.Add(header);
        header.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://CyroLix.Desktop/Assets/cyrolix.png"))),
            Width = 32,
            Height = 32
        });
        var titlePanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titlePanel, 1);
        header.Children.Add(titlePanel);
        titlePanel.Children.Add(new TextBlock { Text = "CYROLIX", FontSize = 20, FontWeight = FontWeight.SemiBold });
        titlePanel.Children.Add(Named(new TextBlock
        {
            Text = "No audio loaded",
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "FileLabel"));
        var buildLabel = Named(Secondary(new TextBlock { VerticalAlignment = VerticalAlignment.Center }), "BuildLabel");
        Grid.SetColumn(buildLabel, 2);
        header.Children.Add(buildLabel);
        var shortcutsButton = MakeButton("?", ShowShortcuts, "Keyboard shortcuts (F1)");
        shortcutsButton.VerticalAlignment = VerticalAlignment.Center;
        shortcutsButton.Margin = new Thickness(2, 0, 0, 0);
        AutomationProperties.SetName(shortcutsButton, "Keyboard shortcuts");
        Grid.SetColumn(shortcutsButton, 3);
        header.Children.Add(shortcutsButton);

        // Toolbar
        var toolbar = new StackPanel { Spacing = 6 };
        Grid.SetRow(toolbar, 1);
        root.Children.Add(toolbar);

        var fileBar = new WrapPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(fileBar);
        fileBar.Children.Add(Named(MakeButton("Open WAV", Open_Click,
            "Open a WAV; Ctrl/Command+O opens an analysis or WAV. Space controls normal playback even with this button focused."), "OpenButton"));
        fileBar.Children.Add(Named(MakeButton("Open analysis", OpenAnalysis_Click, "Open an analysis or WAV (Ctrl/Command+O)"), "OpenAnalysisButton"));
        fileBar.Children.Add(Named(MakeButton("Save", Save_Click,
            "Save Current analysis (Ctrl/Command+S); a pending Proposal is excluded until accepted"), "SaveButton"));
        fileBar.Children.Add(Named(MakeButton("Save as", SaveAs_Click), "SaveAsButton"));
        fileBar.Children.Add(Named(MakeButton("Relink WAV", Relink_Click), "RelinkButton"));
        fileBar.Children.Add(Named(MakeButton("Close analysis", CloseAnalysis_Click), "CloseAnalysisButton"));
        var analyzeButton = Named(MakeButton("Analyze", Analyze_Click), "AnalyzeButton");
        analyzeButton.IsEnabled = false;
        fileBar.Children.Add(analyzeButton);
        var cancelButton = Named(MakeButton("Cancel analysis", Cancel_Click), "CancelButton");
        cancelButton.IsEnabled = false;
        fileBar.Children.Add(cancelButton);
        var playButton = Named(MakeButton("Play", Play_Click,
            "Click to play or pause. Space plays/stops and returns to its starting cursor; holding Space does not repeat. Space is inactive during a Grid loop."), "PlayButton");
        playButton.IsEnabled = false;
        fileBar.Children.Add(playButton);
        var stopButton = Named(MakeButton("Stop", Stop_Click,
            "Stop playback and return to the beginning; Home moves the cursor to the beginning"), "StopButton");
        stopButton.IsEnabled = false;
        fileBar.Children.Add(stopButton);

        var playbackMode = Named(new ComboBox { Width = 150, Margin = new Thickness(0, 0, 12, 0) }, "PlaybackMode");
        ToolTip.SetTip(playbackMode, "Original recording or local synth of the visible notes");
        playbackMode.Items.Add(new ComboBoxItem { Content = "Original audio" });
        playbackMode.Items.Add(new ComboBoxItem { Content = "Synth" });
        playbackMode.SelectedIndex = 0;
        fileBar.Children.Add(playbackMode);

        fileBar.Children.Add(new TextBlock
        {
            Text = "Foreground",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 5, 0)
        });
        var layerChoice = Named(new ComboBox { Width = 100 }, "LayerChoice");
        ToolTip.SetTip(layerChoice, "Original is read-only; edits apply to Edited");
        layerChoice.Items.Add(new ComboBoxItem { Content = "Edited" });
        layerChoice.Items.Add(new ComboBoxItem { Content = "Original" });
        layerChoice.SelectedIndex = 0;
        fileBar.Children.Add(layerChoice);
        fileBar.Children.Add(Named(new CheckBox
        {
            Content = "Show ghost",
            IsChecked = true,
            Margin = new Thickness(8, 0, 8, 0)
        }, "GhostVisible"));

        var navigationBar = new WrapPanel();
        toolbar.Children.Add(navigationBar);
        navigationBar.Children.Add(Named(MakeButton("Previous", Previous_Click, "Select and play the previous note"), "PreviousButton"));
        navigationBar.Children.Add(Named(MakeButton("Next", Next_Click, "Select and play the next note"), "NextButton"));
        navigationBar.Children.Add(Named(MakeButton("Play note", PlayNote_Click), "PlayNoteButton"));
        navigationBar.Children.Add(Named(MakeButton("Fit note", FitNote_Click), "FitNoteButton"));
        navigationBar.Children.Add(Named(MakeButton("Full clip", FullClip_Click), "FullClipButton"));
        navigationBar.Children.Add(new TextBlock
        {
            Text = "Time zoom",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 5, 0)
        });
        var timeZoom = Named(new Slider { Minimum = 1, Maximum = 8, Value = 1, Width = 95 }, "TimeZoom");
        ToolTip.SetTip(timeZoom, "Time zoom; mouse wheel on the timeline zooms around the pointer");
        navigationBar.Children.Add(timeZoom);
        navigationBar.Children.Add(new TextBlock
        {
            Text = "Pitch zoom",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 5, 0)
        });
        var pitchZoom = Named(new Slider { Minimum = 12, Maximum = 80, Value = 24, Width = 85 }, "PitchZoom");
        ToolTip.SetTip(pitchZoom, "Pixels per semitone");
        navigationBar.Children.Add(pitchZoom);
        var fitPitchesButton = Named(MakeButton("Fit pitches", FitPitches_Click), "FitPitchesButton");
        fitPitchesButton.Margin = new Thickness(10, 0, 0, 0);
        navigationBar.Children.Add(fitPitchesButton);
        navigationBar.Children.Add(Named(MakeButton("Octave −12", Edit_Click,
            "Lower selected notes by one octave (Ctrl/Command+Down); find playable strings automatically", "octaveDown"), "OctaveDownButton"));
        navigationBar.Children.Add(Named(MakeButton("Octave +12", Edit_Click,
            "Raise selected notes by one octave (Ctrl/Command+Up); find playable strings automatically", "octaveUp"), "OctaveUpButton"));
        navigationBar.Children.Add(Named(MakeButton("Undo", Undo_Click,
            "Undo string, pitch or other edits (Ctrl/Command+Z outside text fields and dropdowns)"), "HistoryUndoButton"));
        navigationBar.Children.Add(Named(MakeButton("Redo", Redo_Click,
            "Redo string, pitch or other edits (Ctrl/Command+Y outside text fields and dropdowns)"), "HistoryRedoButton"));

        // Status area
        var statusArea = Named(new StackPanel { Spacing = 5 }, "StatusArea");
        Grid.SetRow(statusArea, 2);
        statusArea.SizeChanged += StatusArea_SizeChanged;
        root.Children.Add(statusArea);

        var documentPathRow = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false
        }, "DocumentPathRow");
        statusArea.Children.Add(documentPathRow);
        var documentPathLabel = Named(Secondary(new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        }), "DocumentPathLabel");
        AutomationProperties.SetName(documentPathLabel, "Current analysis path");
        documentPathRow.Children.Add(documentPathLabel);
        var copyPathButton = Named(new Button
        {
            Padding = new Thickness(5, 3, 5, 3),
            MinHeight = 0,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Stroke = Brush.Parse("#FFBCC8D8"),
                StrokeThickness = 1,
                Data = Geometry.Parse("M 4,0.5 L 11.5,0.5 L 11.5,9 M 0.5,3.5 L 8.5,3.5 L 8.5,12.5 L 0.5,12.5 Z")
            }
        }, "CopyPathButton");
        Grid.SetColumn(copyPathButton, 1);
        copyPathButton.Click += CopyPath_Click;
        ToolTip.SetTip(copyPathButton, "Copy analysis path");
        AutomationProperties.SetName(copyPathButton, "Copy analysis path");
        documentPathRow.Children.Add(copyPathButton);

        statusArea.Children.Add(Named(Secondary(new TextBlock
        {
            Text = "Ready · Original WAV files are never modified."
        }), "StatusLabel"));

        var noticePanel = new WrapPanel();
        noticePanel.Children.Add(new TextBlock
        {
            Text = "Section reanalysis mode: drag on the map or waveform to select a region. Close Section reanalysis to edit notes and bends.",
            Foreground = Brush.Parse("#FFE5CB85"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 850
        });
        var closeReanalysisButton = MakeButton("Close Section reanalysis", CloseReanalysisMode_Click);
        closeReanalysisButton.Margin = new Thickness(8, 0, 0, 0);
        noticePanel.Children.Add(closeReanalysisButton);
        statusArea.Children.Add(Named(new Border
        {
            IsVisible = false,
            BorderBrush = Brush.Parse("#FFD8AF50"),
            BorderThickness = new Thickness(1),
            Background = Brush.Parse("#FF203448"),
            Padding = new Thickness(7),
            Child = noticePanel
        }, "ReanalysisModeNotice"));

        var proposalPanel = new StackPanel { Spacing = 5 };
        proposalPanel.Children.Add(Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#FFE5CB85")
        }, "ProposalLabel"));
        var proposalActions = new WrapPanel();
        proposalPanel.Children.Add(proposalActions);
        proposalActions.Children.Add(Named(new CheckBox
        {
            Content = "Show Proposal (unchecked: Current)",
            IsChecked = true
        }, "ProposalPreview"));
        var acceptProposalButton = Named(MakeButton("Accept proposal", AcceptProposal_Click), "AcceptProposalButton");
        acceptProposalButton.Margin = new Thickness(10, 0, 8, 0);
        proposalActions.Children.Add(acceptProposalButton);
        proposalActions.Children.Add(Named(MakeButton("Discard proposal", DiscardProposal_Click), "DiscardProposalButton"));
        statusArea.Children.Add(Named(new Border
        {
            IsVisible = false,
            BorderBrush = Brush.Parse("#FFD8AF50"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7),
            Child = proposalPanel
        }, "ProposalBanner"));

        statusArea.Children.Add(Named(new TextBlock
        {
            Foreground = Brush.Parse("#FF7DD9C2"),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        }, "StageLabel"));

        var analysisProgress = Named(new ProgressBar
        {
            IsIndeterminate = true,
            IsVisible = false,
            Height = 5,
            Foreground = Brush.Parse("#FF06B025"),
            Background = Brush.Parse("#FFE6E6E6")
        }, "AnalysisProgress");
        AutomationProperties.SetName(analysisProgress, "Analysis activity");
        statusArea.Children.Add(analysisProgress);

        statusArea.Children.Add(Named(Secondary(new TextBlock
        {
            Text = "Stages take different amounts of time. Audio playback and cancellation remain available.",
            FontSize = 11,
            IsVisible = false
        }), "AnalysisHint"));

        // Main area
        var mainArea = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,Auto") };
        Grid.SetRow(mainArea, 3);
        root.Children.Add(mainArea);

        var rollArea = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        mainArea.Children.Add(rollArea);

        var timelineGrid = Named(new Grid
        {
            Background = Brush.Parse("#FF111B29"),
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("34,70,30,176,10,*")
        }, "TimelineGrid");
        rollArea.Children.Add(timelineGrid);

        timelineGrid.Children.Add(Named(new AnnotationLaneView { Margin = new Thickness(0, 0, 16, 0) }, "AnnotationView"));

        var waveView = Named(new WaveformView
        {
            Margin = new Thickness(0, 0, 16, 0),
            MinHeight = 70,
            MaxHeight = 190
        }, "WaveView");
        Grid.SetRow(waveView, 1);
        timelineGrid.Children.Add(waveView);

        var rulerView = Named(new TimeRulerView { Margin = new Thickness(0, 0, 16, 0) }, "RulerView");
        Grid.SetRow(rulerView, 2);
        timelineGrid.Children.Add(rulerView);

        var guitarPanel = Named(new Grid { RowDefinitions = new RowDefinitions("Auto,*") }, "GuitarPanel");
        Grid.SetRow(guitarPanel, 3);
        timelineGrid.Children.Add(guitarPanel);

        var guitarHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(8, 3, 16, 3)
        };
        guitarPanel.Children.Add(guitarHeader);
        var guitarToggle = Named(MakeButton("▼ Guitar roll", GuitarToggle_Click, "Collapse or expand Guitar roll"), "GuitarToggle");
        guitarToggle.Padding = new Thickness(4, 3, 4, 3);
        guitarToggle.MinHeight = 0;
        guitarToggle.Background = Brushes.Transparent;
        guitarToggle.BorderThickness = new Thickness(0);
        guitarHeader.Children.Add(guitarToggle);

        var instrumentChoice = Named(new ComboBox { Width = 220, MinHeight = 26, FontSize = 11 }, "InstrumentChoice");
        Grid.SetColumn(instrumentChoice, 1);
        ToolTip.SetTip(instrumentChoice, "Instrument and standard tuning; changing it is undoable");
        guitarHeader.Children.Add(instrumentChoice);

        var guitarHint = Named(Secondary(new TextBlock
        {
            Text = "Number = fret · dashed = suggested",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        }), "GuitarHint");
        Grid.SetColumn(guitarHint, 2);
        guitarHeader.Children.Add(guitarHint);

        var guitarSize = Named(new ComboBox { Width = 122, MinHeight = 26, FontSize = 11 }, "GuitarSize");
        Grid.SetColumn(guitarSize, 3);
        ToolTip.SetTip(guitarSize, "Guitar roll height; drag the divider to adjust freely");
        guitarSize.Items.Add(new ComboBoxItem { Content = "Compact" });
        guitarSize.Items.Add(new ComboBoxItem { Content = "Comfortable" });
        guitarSize.SelectedIndex = 0;
        guitarHeader.Children.Add(guitarSize);

        var guitarView = Named(new GuitarRollView { Margin = new Thickness(0, 0, 16, 0) }, "GuitarView");
        Grid.SetRow(guitarView, 1);
        AutomationProperties.SetHelpText(guitarView,
            "Select notes with Ctrl/Command+click; drag a selected note to move the group by the same number of strings. Invalid destinations cancel the entire move. F1 opens help.");
        guitarPanel.Children.Add(guitarView);

        var rollSplitter = Named(new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brush.Parse("#FF41516A")
        }, "RollSplitter");
        Grid.SetRow(rollSplitter, 4);
        AutomationProperties.SetHelpText(rollSplitter, "Drag up or down to resize Guitar roll and Piano roll");
        AutomationProperties.SetName(rollSplitter, "Resize Guitar roll and Piano roll");
        timelineGrid.Children.Add(rollSplitter);

        var mapArea = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16"),
            MinHeight = 190
        };
        Grid.SetRow(mapArea, 5);
        timelineGrid.Children.Add(mapArea);
        var mapView = Named(new NoteMapView(), "MapView");
        AutomationProperties.SetHelpText(mapView,
            "Click to select; drag body to change pitch or edges to resize. Ctrl/Command+click toggles selection. F1 opens help.");
        mapArea.Children.Add(mapView);
        var pitchScroll = Named(new ScrollBar { Orientation = Orientation.Vertical }, "PitchScroll");
        Grid.SetColumn(pitchScroll, 1);
        mapArea.Children.Add(pitchScroll);

        var timeScroll = Named(new ScrollBar { Orientation = Orientation.Horizontal, IsVisible = false }, "TimeScroll");
        Grid.SetRow(timeScroll, 1);
        ToolTip.SetTip(timeScroll, "Scroll the zoomed timeline");
        rollArea.Children.Add(timeScroll);

        var notesArea = new StackPanel();
        Grid.SetRow(notesArea, 2);
        rollArea.Children.Add(notesArea);

        var notesHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        notesHeader.Children.Add(Named(new TextBlock
        {
            Text = "▶",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        }, "NotesChevron"));
        notesHeader.Children.Add(new TextBlock { Text = "Detected notes", VerticalAlignment = VerticalAlignment.Center });
        var notesToggle = Named(new Button
        {
            Height = 22,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = notesHeader
        }, "NotesToggle");
        notesToggle.Click += NotesToggle_Click;
        ToolTip.SetTip(notesToggle, "Collapse detected notes");
        notesArea.Children.Add(notesToggle);

        var notesGrid = Named(new DataGrid
        {
            IsVisible = false,
            Height = 150,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.None
        }, "NotesGrid");
        notesGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Note",
            Binding = new Binding("Name"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        notesGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Start (s)",
            Binding = new Binding("Start") { StringFormat = "{0:F3}" },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        notesGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "End (s)",
            Binding = new Binding("End") { StringFormat = "{0:F3}" },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        notesGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Review",
            Binding = new Binding("Review"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        notesArea.Children.Add(notesGrid);

        var toolsToggle = Named(MakeButton("◀", Tools_Click, "Show Tools"), "ToolsToggle");
        toolsToggle.Width = 24;
        toolsToggle.Height = 64;
        toolsToggle.Padding = new Thickness(0);
        toolsToggle.Margin = new Thickness(0);
        toolsToggle.VerticalAlignment = VerticalAlignment.Center;
        toolsToggle.HorizontalContentAlignment = HorizontalAlignment.Center;
        toolsToggle.VerticalContentAlignment = VerticalAlignment.Center;
        Grid.SetColumn(toolsToggle, 1);
        mainArea.Children.Add(toolsToggle);

        // Tools pane
        var tools = new StackPanel { Spacing = 10 };
        var toolsPane = Named(new Border
        {
            IsVisible = false,
            Width = 320,
            Background = Brush.Parse("#FF182130"),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(6),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = tools
            }
        }, "ToolsPane");
        Grid.SetColumn(toolsPane, 2);
        mainArea.Children.Add(toolsPane);

        tools.Children.Add(new TextBlock { Text = "Tools", FontWeight = FontWeight.SemiBold, FontSize = 16 });
        tools.Children.Add(Named(new TextBlock
        {
            Text = "Edited is active · Synth and MIDI: Edited",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#FF7DD9C2"),
            FontSize = 11
        }, "LayerHint"));

        // Annotations
        var annotationContent = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Named(new Expander
        {
            Header = "Annotations",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = annotationContent
        }, "AnnotationPanel"));
        annotationContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Double-click a gap in the annotation lane to create (1 s), or an item to edit. Drag a body to move; drag an edge to resize. Esc cancels."
        }));
        annotationContent.Children.Add(new TextBlock { Text = "Title" });
        var annotationTitle = Named(new TextBox { MaxLength = 200 }, "AnnotationTitle");
        ToolTip.SetTip(annotationTitle, "Enter or Ctrl/Command+Enter: apply annotation");
        annotationContent.Children.Add(annotationTitle);
        annotationContent.Children.Add(new TextBlock { Text = "Description" });
        var annotationDescription = Named(new TextBox
        {
            MaxLength = 2000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 70
        }, "AnnotationDescription");
        ToolTip.SetTip(annotationDescription, "Enter: new line; Ctrl/Command+Enter: apply");
        annotationContent.Children.Add(annotationDescription);
        var annotationActions = new WrapPanel();
        annotationContent.Children.Add(annotationActions);
        annotationActions.Children.Add(Named(MakeButton("Apply", AnnotationApply_Click), "AnnotationApply"));
        annotationActions.Children.Add(Named(MakeButton("Delete", AnnotationDelete_Click), "AnnotationDelete"));
        annotationActions.Children.Add(Named(MakeButton("Undo", Undo_Click), "AnnotationUndo"));
        annotationActions.Children.Add(Named(MakeButton("Redo", Redo_Click), "AnnotationRedo"));

        // Edit notes
        var editContent = new StackPanel { Spacing = 7, Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Named(new Expander
        {
            Header = "Edit notes",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = editContent
        }, "EditPanel"));
        editContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Select notes in the map/table with Ctrl/Command. Original is read-only. Right-click notes or gaps for contextual commands."
        }));
        var pitchActions = new WrapPanel();
        editContent.Children.Add(pitchActions);
        pitchActions.Children.Add(MakeButton("−1", Edit_Click, tag: "down"));
        pitchActions.Children.Add(MakeButton("+1", Edit_Click, tag: "up"));
        pitchActions.Children.Add(MakeButton("−12", Edit_Click, tag: "octaveDown"));
        pitchActions.Children.Add(MakeButton("+12", Edit_Click, tag: "octaveUp"));
        editContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Right-click a note, selection or gap for pitch, bounds, create/delete, split/join and restore detection. Double-click a free gap creates a note fitted to that gap."
        }));
        var historyActions = new WrapPanel();
        editContent.Children.Add(historyActions);
        historyActions.Children.Add(Named(MakeButton("Undo", Undo_Click, "Undo (Ctrl/Command+Z outside text fields)"), "UndoButton"));
        historyActions.Children.Add(Named(MakeButton("Redo", Redo_Click, "Redo (Ctrl/Command+Y outside text fields)"), "RedoButton"));
        editContent.Children.Add(new TextBlock { Text = "Confirmation and bends", FontWeight = FontWeight.SemiBold });
        var confirmActions = new WrapPanel();
        editContent.Children.Add(confirmActions);
        confirmActions.Children.Add(MakeButton("Confirm notes", Edit_Click, tag: "confirm"));
        confirmActions.Children.Add(MakeButton("Remove confirmation", Edit_Click, tag: "unconfirm"));
        editContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Select one note. New upward bend: 0.5–2 semitones. Choose a height, then Set and adjust its phases directly on the map."
        }));
        var bendHeights = new WrapPanel();
        editContent.Children.Add(bendHeights);
        bendHeights.Children.Add(MakeButton("½ tone", Bend_Click, tag: "1"));
        bendHeights.Children.Add(MakeButton("Whole tone", Bend_Click, tag: "2"));
        bendHeights.Children.Add(MakeButton("½ semitone", Bend_Click, tag: "0.5"));
        var bendActions = new WrapPanel();
        editContent.Children.Add(bendActions);
        bendActions.Children.Add(MakeButton("Set", Bend_Click, tag: "set"));
        bendActions.Children.Add(MakeButton("Delete bend", Bend_Click, tag: "delete"));
        editContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Gold handles edit bend phase timing. Drag horizontally; release applies one Undo step. Esc cancels. Cyan is manual; lime remains measured pitch. Close Section reanalysis to use bend handles.",
            FontSize = 11
        }));

        // Grid
        var gridContent = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Named(new Expander
        {
            Header = "Grid",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = gridContent
        }, "GridPanel"));
        gridContent.Children.Add(Named(new CheckBox { Content = "Show musical grid" }, "ShowGrid"));
        gridContent.Children.Add(new TextBlock { Text = "BPM (quarter note)" });
        gridContent.Children.Add(Named(new NumericUpDown
        {
            Minimum = 20m,
            Maximum = 300m,
            Value = 60m,
            Increment = 1m,
            FormatString = "0.##"
        }, "GridBpm"));
        gridContent.Children.Add(new TextBlock { Text = "Time signature" });
        var signatureRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            ColumnSpacing = 8
        };
        gridContent.Children.Add(signatureRow);
        signatureRow.Children.Add(Named(new NumericUpDown
        {
            ShowButtonSpinner = false,
            Minimum = 1m,
            Maximum = 64m,
            Value = 4m,
            FormatString = "0"
        }, "GridNumerator"));
        var signatureSlash = new TextBlock { Text = "/", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(signatureSlash, 1);
        signatureRow.Children.Add(signatureSlash);
        var gridDenominator = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "GridDenominator");
        Grid.SetColumn(gridDenominator, 2);
        signatureRow.Children.Add(gridDenominator);
        gridContent.Children.Add(new TextBlock { Text = "Bar 1 origin (s)" });
        gridContent.Children.Add(Named(new NumericUpDown
        {
            Minimum = 0m,
            Value = 0m,
            Increment = 0.1m,
            FormatString = "0.###"
        }, "GridOrigin"));
        gridContent.Children.Add(new TextBlock { Text = "Resolution" });
        gridContent.Children.Add(Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "GridResolution"));
        gridContent.Children.Add(Named(new TextBlock
        {
            Foreground = Brush.Parse("#FFE09B64"),
            TextWrapping = TextWrapping.Wrap
        }, "GridError"));
        gridContent.Children.Add(Named(new CheckBox { Content = "Show pitch lines", IsChecked = true }, "PitchLines"));
        gridContent.Children.Add(MakeButton("Set bar 1 at cursor", GridOrigin_Click));
        gridContent.Children.Add(Named(new CheckBox { Content = "Draw loop range" }, "GridDrawLoop"));
        gridContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Draw one bar on the map or waveform. Drag either edge to adjust it.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        }));
        gridContent.Children.Add(new TextBlock { Text = "Loop start / end (s)" });
        var loopRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 6
        };
        gridContent.Children.Add(loopRow);
        var loopStart = Named(new NumericUpDown
        {
            Minimum = 0m,
            Increment = 0.01m,
            FormatString = "0.###"
        }, "GridLoopStart");
        AutomationProperties.SetName(loopStart, "Loop start in seconds");
        loopRow.Children.Add(loopStart);
        var loopEnd = Named(new NumericUpDown
        {
            Minimum = 0m,
            Increment = 0.01m,
            FormatString = "0.###"
        }, "GridLoopEnd");
        Grid.SetColumn(loopEnd, 1);
        AutomationProperties.SetName(loopEnd, "Loop end in seconds");
        loopRow.Children.Add(loopEnd);
        var playLoopButton = Named(MakeButton("Play loop", GridPlayLoop_Click,
            "Repeat only the selected loop range. Space does not change an active loop."), "GridPlayLoopButton");
        playLoopButton.IsEnabled = false;
        gridContent.Children.Add(playLoopButton);
        var detectMode = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "GridDetectMode");
        AutomationProperties.SetName(detectMode, "Fixed grid input");
        gridContent.Children.Add(detectMode);
        gridContent.Children.Add(Named(MakeButton("Detect", GridDetect_Click,
            "Preview the grid for one bar in the loop range"), "GridDetectButton"));
        gridContent.Children.Add(Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "GridDetectMessage"));
        var gridProposalActions = Named(new WrapPanel { IsVisible = false }, "GridProposalActions");
        gridContent.Children.Add(gridProposalActions);
        gridProposalActions.Children.Add(Named(MakeButton("Apply", GridApply_Click), "GridApplyButton"));
        gridProposalActions.Children.Add(Named(MakeButton("Discard", GridDiscard_Click), "GridDiscardButton"));
        gridContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Settings apply automatically · no quantization",
            FontSize = 11
        }));

        // Section reanalysis
        var reanalysisContent = new StackPanel { Spacing = 7, Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Named(new Expander
        {
            Header = "Section reanalysis",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = reanalysisContent
        }, "ReanalysisPanel"));
        reanalysisContent.Children.Add(Secondary(new TextBlock
        {
            Text = "Draw a range on the map or waveform; drag gold edges to resize. Pointer limits snap to nearby note boundaries (5 px). Esc cancels. Exact times below do not snap."
        }));
        reanalysisContent.Children.Add(new TextBlock { Text = "Diagnostic region (optional)" });
        reanalysisContent.Children.Add(Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ReanalysisRegion"));
        reanalysisContent.Children.Add(new TextBlock { Text = "Start / end (s)" });
        reanalysisContent.Children.Add(Named(new NumericUpDown
        {
            Minimum = 0m,
            Value = 0m,
            Increment = 0.1m,
            FormatString = "0.###"
        }, "ReanalysisStart"));
        reanalysisContent.Children.Add(Named(new NumericUpDown
        {
            Minimum = 0m,
            Value = 5m,
            Increment = 0.1m,
            FormatString = "0.###"
        }, "ReanalysisEnd"));
        reanalysisContent.Children.Add(new TextBlock { Text = "Local segmentation profile" });
        reanalysisContent.Children.Add(Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ReanalysisProfile"));
        reanalysisContent.Children.Add(Named(MakeButton("Reanalyze section", Reanalyze_Click), "ReanalyzeButton"));
        reanalysisContent.Children.Add(Named(Secondary(new TextBlock { TextWrapping = TextWrapping.Wrap }), "ReanalysisHint"));

        // Analysis review
        var reviewContent = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(new Expander
        {
            Header = "Analysis review",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = reviewContent
        });
        reviewContent.Children.Add(Named(new CheckBox { Content = "Show uncertain regions", IsChecked = true }, "ShowUncertain"));

        // MIDI export
        var midiContent = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Named(new Expander
        {
            Header = "MIDI export",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = midiContent
        }, "MidiPanel"));
        var exportButton = Named(MakeButton("Export MIDI", ExportMidi_Click), "ExportButton");
        exportButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        exportButton.Margin = new Thickness(0);
        midiContent.Children.Add(exportButton);
        var dragMidiButton = Named(MakeButton("Drag MIDI to DAW", tip:
            "Drag a MIDI file to your DAW; Esc cancels. Save/copy media into the DAW project."), "DragMidiButton");
        dragMidiButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        dragMidiButton.Margin = new Thickness(0, 0, 0, 2);
        midiContent.Children.Add(dragMidiButton);

        var exportRange = new WrapPanel();
        midiContent.Children.Add(exportRange);
        exportRange.Children.Add(Named(new CheckBox
        {
            Content = "Use range",
            Margin = new Thickness(0, 0, 12, 0)
        }, "ExportRangeEnabled"));
        exportRange.Children.Add(new TextBlock
        {
            Text = "Start (s)",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        exportRange.Children.Add(Named(new TextBox
        {
            Width = 72,
            Text = "0",
            VerticalContentAlignment = VerticalAlignment.Center
        }, "ExportRangeStart"));
        var setInButton = Named(MakeButton("Set in", SetIn_Click), "SetInButton");
        setInButton.Margin = new Thickness(6, 0, 10, 0);
        exportRange.Children.Add(setInButton);
        exportRange.Children.Add(new TextBlock
        {
            Text = "End (s)",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        exportRange.Children.Add(Named(new TextBox
        {
            Width = 72,
            Text = "0",
            VerticalContentAlignment = VerticalAlignment.Center
        }, "ExportRangeEnd"));
        var setOutButton = Named(MakeButton("Set out", SetOut_Click), "SetOutButton");
        setOutButton.Margin = new Thickness(6, 0, 8, 0);
        exportRange.Children.Add(setOutButton);
        exportRange.Children.Add(Named(MakeButton("Play range", PlayRange_Click), "PlayRangeButton"));

        midiContent.Children.Add(Named(Secondary(new TextBlock
        {
            Text = "Full clip export",
            FontSize = 11
        }), "ExportRangeHint"));
        midiContent.Children.Add(Named(Secondary(new TextBlock
        {
            Text = "MIDI: 60 BPM · 4/4 · 960 PPQ · not quantized",
            FontSize = 11
        }), "MidiTempoLabel"));

        // Note details
        tools.Children.Add(new Expander
        {
            Header = "Note details",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = Named(new TextBlock
            {
                Text = "Select a note to inspect its analysis.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            }, "DetailLabel")
        });

        // Selection and position
        var positionRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18
        };
        Grid.SetRow(positionRow, 4);
        root.Children.Add(positionRow);
        positionRow.Children.Add(Named(Secondary(new TextBlock
        {
            Text = "Click a note to inspect it; click a gap to seek."
        }), "SelectionLabel"));
        var positionLabel = Named(new TextBlock
        {
            Text = "0.00 / 0.00 s",
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 130
        }, "PositionLabel");
        Grid.SetColumn(positionLabel, 1);
        positionRow.Children.Add(positionLabel);

        // Legend
        var legend = new StackPanel { Spacing = 5 };
        Grid.SetRow(legend, 5);
        root.Children.Add(legend);
        legend.Children.Add(Secondary(new TextBlock
        {
            Text = "Blue: notes · Lime: measured pitch · Purple: detected bend · Cyan: manual bend · Gold: preview · Orange: uncertain",
            FontSize = 11
        }));
        legend.Children.Add(Secondary(new TextBlock
        {
            Text = "Development preview · Synth follows the visible notes; MIDI exports Edited/Current. Original WAV unchanged.",
            FontSize = 11
        }));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
