/*
 * Constructs the main window. Named elements from the markup are copied into same-named fields by
 * reflection. After that, each feature area is initialised, keyboard, window and timer handlers
 * are attached, and the controls get their first state. The viewport and timers are created before
 * the markup loads, and the field binding finishes before any feature initialiser runs.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CyroLix.Engine;

namespace CyroLix.Desktop;

public partial class MainWindow
{
#nullable disable
    // Filled from the name scope that InitializeComponent registers; each field takes its name.
    internal TextBlock FileLabel, DocumentPathLabel, StatusLabel, ProposalLabel, StageLabel, AnalysisHint, GuitarHint, NotesChevron,
        LayerHint, GridError, GridDetectMessage, ReanalysisHint, ExportRangeHint, MidiTempoLabel, DetailLabel, SelectionLabel, PositionLabel;
    internal Button OpenButton, OpenAnalysisButton, SaveButton, SaveAsButton, RelinkButton, CloseAnalysisButton, AnalyzeButton, CancelButton,
        PlayButton, StopButton, PreviousButton, NextButton, PlayNoteButton, FitNoteButton, FullClipButton, FitPitchesButton, OctaveDownButton,
        OctaveUpButton, HistoryUndoButton, HistoryRedoButton, CopyPathButton, AcceptProposalButton, DiscardProposalButton, GuitarToggle,
        NotesToggle, ToolsToggle, AnnotationApply, AnnotationDelete, AnnotationUndo, AnnotationRedo, UndoButton, RedoButton,
        GridPlayLoopButton, ReanalyzeButton, ExportButton, DragMidiButton, SetInButton, SetOutButton, PlayRangeButton;
    internal ComboBox PlaybackMode, LayerChoice, InstrumentChoice, GuitarSize, GridDenominator, GridResolution, GridDetectMode,
        ReanalysisRegion, ReanalysisProfile;
    internal CheckBox GhostVisible, ProposalPreview, ShowGrid, PitchLines, GridDrawLoop, ShowUncertain, ExportRangeEnabled;
    internal Slider TimeZoom, PitchZoom;
    internal Grid DocumentPathRow, TimelineGrid, GuitarPanel;
    internal Border ReanalysisModeNotice, ProposalBanner, ToolsPane;
    internal ProgressBar AnalysisProgress;
    /// <summary>
    /// The program's own views are bound the same way as stock controls, since each field type only
    /// has to be assignable to Control.
    /// </summary>
    internal AnnotationLaneView AnnotationView;
    internal WaveformView WaveView;
    internal TimeRulerView RulerView;
    internal GuitarRollView GuitarView;
    internal GridSplitter RollSplitter;
    internal NoteMapView MapView;
    internal ScrollBar PitchScroll, TimeScroll;
    internal DataGrid NotesGrid;
    internal Expander AnnotationPanel, EditPanel, GridPanel, ReanalysisPanel;
    internal TextBox AnnotationTitle, AnnotationDescription, ExportRangeStart, ExportRangeEnd;
    internal NumericUpDown GridBpm, GridNumerator, GridOrigin, GridLoopStart, GridLoopEnd, ReanalysisStart, ReanalysisEnd;
    internal WrapPanel GridProposalActions;
#nullable restore

    public MainWindow()
    {
        viewport = new TimelineViewport();
        // The 30 ms timer is started at the end of the constructor, after its tick handler is
        // attached.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        // This 180 ms timer is configured here but not started by the constructor.
        proposalPulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // InitializeComponent loads the markup and registers the element names, and the lookup
        // below reads from that name scope.
        InitializeComponent();
        var scope = NameScope.GetNameScope(this)!;
        // Only non-public instance fields of a Control type are filled, each from the element with
        // the same name. A name with no element, or with an element that is not a Control, leaves
        // its field null.
        foreach (var field in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (field.FieldType.IsAssignableTo(typeof(Control)) && scope.Find(field.Name) is Control control) field.SetValue(this, control);
        // The feature initialisers run only after every field has been bound.
        InitializeWorkspace();
        InitializeDocumentEditing();
        InitializeGridDetection();
        InitializeGuitarRoll();
        InitializeExportPlayback();
        // Tunnel routing lets the window see key presses before the focused control handles them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        Opened += OnWindowOpened;
        Closing += OnWindowClosing;
        Deactivated += OnWindowDeactivated;
        timer.Tick += OnTimerTick;
        timer.Start();
        ProposalPreview.IsCheckedChanged += OnProposalPreviewChanged;
        // Synth rendering and the Windows MIDI drag are called through delegates, which are set
        // here to their default implementations.
        RenderSynth = SynthRenderer.Render;
        WindowsMidiDragRunner = WindowsMidiDragProcess.RunAsync;
        // Sets the controls' first state once all handlers are wired.
        UpdateControls();
    }
}
