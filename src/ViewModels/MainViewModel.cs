/*
 * Runs a teleprompter's main window. It holds the script split into segments, the current cue and
 * word position, run state, speed, display layout and branding, and exposes them as bindable
 * properties and commands. A 200 ms dispatcher timer advances cues on a words-per-minute schedule.
 * Speech from a Whisper or Windows speech follower moves the position by matching heard words
 * against the script, and once a cue has a speech anchor, timed advance stops for that cue. Nearly
 * every setter ends in PersistAndBroadcast, which debounces a settings save and, on a running
 * primary sync host, sends a full snapshot that backups apply without sending it on.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using LorneRia.App.Models;
using LorneRia.App.Services;

namespace LorneRia.App.ViewModels;

/// <summary>
/// The constructor starts the control API and only begins the asynchronous settings load, so the
/// instance is live before saved settings arrive. Every service created here is released in
/// Dispose.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly SettingsService _settingsService = new();
    private readonly LorneRiaControlApiService _controlApiService;
    private readonly LicenseService _licenseService = new();
    private readonly AudioInputService _audioInputService = new();
    private readonly WpfOutputDisplayService _outputDisplayService;
    private readonly LocalScriptFollowerService _scriptFollowerService = new();
    private readonly WhisperFollowerInput _whisperFollowerInput = new();
    private readonly WindowsSpeechFollowerInput _speechFollowerInput = new();
    private readonly PromptSyncHost _syncHost = new();
    private readonly PromptSyncClient _syncClient = new();
    /// <summary>
    /// Rolling buffer of normalized words from final recognitions, capped at
    /// RecognitionBufferWordLimit by dropping the oldest words. It is placed before any live
    /// hypothesis when the follower matches text.
    /// </summary>
    private readonly List<string> _recognitionBufferWords = new();
    private readonly DispatcherTimer _autoAdvanceTimer;
    private AppSettings _settings = new();
    private LicenseSettings _licenseSettings = new();
    private CancellationTokenSource? _saveDebounce;
    /// <summary>
    /// Incremented atomically for every snapshot, so each outgoing snapshot carries a higher number
    /// than the one before.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Deadline for the timed advance to the next cue. MinValue means there is no deadline: the
    /// prompter is not running, this machine is a backup, or speech has anchored the current cue.
    /// </summary>
    private DateTimeOffset _nextAutoAdvanceAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Start time and length of the current cue's timed run, used by
    /// GetTimedReadingProgressFraction. MinValue or a zero duration makes that method fall back to
    /// word progress.
    /// </summary>
    private DateTimeOffset _currentCueStartedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last speech-driven word advance. Together with the fraction and segment index
    /// below, it forms the follower anchor that progress is extrapolated from.
    /// </summary>
    private DateTimeOffset _lastFollowerProgressAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Time and normalized text of the last processed hypothesis, used to skip repeats of the same
    /// hypothesis that arrive within MinimumHypothesisProcessInterval.
    /// </summary>
    private DateTimeOffset _lastHypothesisProcessedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Last time an interim speech result was broadcast or shown as status. These times throttle
    /// broadcasts to one per 240 ms and status updates to one per 280 ms.
    /// </summary>
    private DateTimeOffset _lastFollowerBroadcastAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastFollowerStatusAt = DateTimeOffset.MinValue;
    private TimeSpan _currentCueDuration = TimeSpan.Zero;
    private double _lastFollowerProgressFraction;
    /// <summary>
    /// Starts at -1 so that no segment counts as anchored until speech has advanced a word.
    /// </summary>
    private int _lastFollowerProgressSegmentIndex = -1;
    private string _liveHypothesisText = string.Empty;
    private string _lastProcessedHypothesisText = string.Empty;
    /// <summary>
    /// Stays true until saved settings have been applied. While it is set, PersistAndBroadcast
    /// returns at once, so property changes made during construction cannot overwrite the saved
    /// file with defaults.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Set while settings or a received snapshot are written into this instance. Saves still happen
    /// in that window, but rebroadcasts do not, so a backup never echoes what it receives.
    /// </summary>
    private bool _isApplyingRemoteSnapshot;
    private string _scriptText = AppSettings.DefaultScriptText;
    private int _currentSegmentIndex;
    private int _currentSegmentWordIndex;
    private ScriptSegment? _selectedSegment;
    private PrompterRunState _runState;
    private SyncRole _syncRole;
    /// <summary>
    /// Incremented on every manual scroll request, so a view can react to repeated requests even
    /// when the pixel delta is the same each time.
    /// </summary>
    private long _manualScrollRequestId;
    private double _manualScrollDeltaPixels;
    /// <summary>
    /// True only while SetCurrentSegmentFromManualScroll is changing the cue, so anything that
    /// reacts to that change can tell it came from scrolling.
    /// </summary>
    private bool _isManualScrollRebasing;
    private AudioInputDevice? _selectedAudioDevice;
    private MonitorInfo? _selectedMonitor;
    private string _audioStatus = "Audio idle.";
    private string _displayStatus = "Output idle.";
    private string _syncStatus = "Standalone.";
    private string _localApiStatus = "Local API starting.";
    private string _autoFollowStatus = "Local follower idle.";
    private string _licenseStatus = "Checking license.";
    private string _licenseKeyInput = string.Empty;
    private string _recognizedSpeechText = string.Empty;
    private double _audioPeak;
    private double _audioRms;
    private bool _leftPanelCollapsed;
    private bool _rightPanelCollapsed;
    private bool _autoFollowEnabled;
    private bool _isLicensed;
    private bool _isLicenseBusy;
    private bool _showNextLine = true;
    private bool _mirrorOutput;
    private double _promptSpeedWordsPerMinute = DefaultPromptSpeedWordsPerMinute;
    private PrompterReadLinePlacement _readLinePlacement;
    private double _outputFontSize = 74;
    private double _previewFontSize = 46;
    private double _outputHeaderScale = 1;
    private int _prompterVisibleLineCount = 4;
    private string _backupHost = "127.0.0.1";
    private int _syncPort = 52880;
    private string _appName = "LorneRia";
    private string _subtitle = "Teleprompting";
    private string _logoPath = string.Empty;
    private string _backgroundColor = "#14191B";
    private string _headerColor = "#1C2326";
    private string _panelColor = "#20282B";
    private string _panelAltColor = "#293644";
    private string _textColor = "#FFFFFF";
    private string _mutedTextColor = "#D7DDE1";
    private string _accentColor = "#C9A961";
    private string _outputBackgroundColor = "#000000";
    private string _outputPanelColor = "#000000";
    private string _outputTextColor = "#FFFFFF";

    public ObservableCollection<ScriptSegment> Segments { get; } = new();
    public ObservableCollection<PrompterLineViewModel> PrompterLines { get; } = new();
    public ObservableCollection<AudioInputDevice> AudioDevices { get; } = new();
    public ObservableCollection<MonitorInfo> Monitors { get; } = new();
    /// <summary>
    /// Holds only Center, which matches NormalizeReadLinePlacement: that method maps every stored
    /// or received placement to Center.
    /// </summary>
    public IReadOnlyList<PrompterReadLinePlacement> ReadLinePlacements { get; } = [
        PrompterReadLinePlacement.Center];

    /// <summary>
    /// Order matters here. The timer and commands exist before any event can fire. The control API
    /// receives a state factory and a command handler that both run on the UI thread. The default
    /// script is parsed before loading starts, so Segments is never empty for lack of settings.
    /// Property changes made in this constructor neither save nor broadcast, because
    /// _isInitializing is still true.
    /// </summary>
    public MainViewModel()
    {
        // The output service receives a factory instead of the instance itself, so it can reach
        // this view model whenever it needs it.
        _outputDisplayService = new WpfOutputDisplayService(() => this);
        _autoAdvanceTimer = new DispatcherTimer
        {
            Interval = AutoAdvanceTickInterval
        };
        _autoAdvanceTimer.Tick += OnAutoAdvanceTimerTick;

        StartPromptCommand = new RelayCommand(StartPrompt);
        PausePromptCommand = new RelayCommand(PausePrompt);
        TogglePlayPauseCommand = new RelayCommand(TogglePlayPause);
        SpeedUpPromptCommand = new RelayCommand(IncreasePromptSpeed);
        SlowDownPromptCommand = new RelayCommand(DecreasePromptSpeed);
        NextSegmentCommand = new RelayCommand(NextSegment);
        PreviousSegmentCommand = new RelayCommand(PreviousSegment);
        ResetPromptCommand = new RelayCommand(ResetPrompt);
        ToggleLeftPanelCommand = new RelayCommand(() => LeftPanelCollapsed = !LeftPanelCollapsed);
        ToggleRightPanelCommand = new RelayCommand(() => RightPanelCollapsed = !RightPanelCollapsed);
        RefreshDisplaysCommand = new RelayCommand(() => RefreshDisplays());
        OpenOutputCommand = new RelayCommand(OpenOutput);
        SendToDisplayCommand = new RelayCommand(SendToDisplay);
        RefreshAudioCommand = new AsyncRelayCommand(() => RefreshAudioDevicesAsync());
        StartAudioCommand = new AsyncRelayCommand(StartAudioAsync);
        StopAudioCommand = new AsyncRelayCommand(StopAudioAsync);
        SaveScriptCommand = new AsyncRelayCommand(SaveScriptAsync);
        LoadScriptCommand = new AsyncRelayCommand(LoadScriptAsync);
        NewScriptCommand = new RelayCommand(NewScript);
        ActivateLicenseCommand = new AsyncRelayCommand(ActivateLicenseAsync);
        RefreshLicenseCommand = new AsyncRelayCommand(RefreshLicenseAsync);
        SaveBrandingFileCommand = new AsyncRelayCommand(SaveBrandingFileAsync);
        LoadBrandingFileCommand = new AsyncRelayCommand(LoadBrandingFileAsync);
        BrowseLogoCommand = new AsyncRelayCommand(BrowseLogoAsync);
        StartPrimaryHostCommand = new AsyncRelayCommand(StartPrimaryHostAsync);
        ConnectBackupCommand = new AsyncRelayCommand(ConnectBackupAsync);
        StopSyncCommand = new RelayCommand(StopSync);
        ProcessRecognizedSpeechCommand = new RelayCommand(ProcessRecognizedSpeech);
        StartLocalAiCommand = new AsyncRelayCommand(StartLocalAiAsync);
        StopLocalAiCommand = new RelayCommand(StopLocalAi);

        _audioInputService.AudioLevelChanged += OnAudioLevelChanged;
        // Service events may be raised off the UI thread, so each status update goes through
        // Dispatch before it touches a bound property.
        _audioInputService.StatusChanged += (_, status) => Dispatch(() => AudioStatus = status);
        _audioInputService.DeviceDisconnected += (_, _) => Dispatch(() => AudioStatus = "Audio device disconnected.");
        _syncHost.StatusChanged += (_, status) => Dispatch(() => SyncStatus = status);
        _syncClient.StatusChanged += (_, status) => Dispatch(() => SyncStatus = status);
        _syncClient.SnapshotReceived += OnSnapshotReceived;
        _whisperFollowerInput.StatusChanged += (_, status) => Dispatch(() => AutoFollowStatus = status);
        _whisperFollowerInput.HypothesizedTextReceived += OnLocalSpeechHypothesized;
        _speechFollowerInput.StatusChanged += (_, status) => Dispatch(() => AutoFollowStatus = status);
        _speechFollowerInput.HypothesizedTextReceived += OnLocalSpeechHypothesized;
        _speechFollowerInput.RecognizedTextReceived += OnLocalSpeechRecognized;
        // The control API reads state through Dispatch, so property reads made for a request
        // happen on the UI thread.
        _controlApiService = new LorneRiaControlApiService(
            DefaultControlApiPort,
            () => Dispatch(CreateControlApiState),
            ExecuteControlApiCommand);
        _controlApiService.StatusChanged += (_, status) => Dispatch(() => LocalApiStatus = status);
        _controlApiService.Start();

        ApplyScriptText(_scriptText, preserveIndex: false);
        // Not awaited: the constructor returns while settings load, display and audio discovery,
        // and license validation continue in the background.
        _ = InitializeAsync();
    }

    public RelayCommand StartPromptCommand { get; }
    public RelayCommand PausePromptCommand { get; }
    public RelayCommand TogglePlayPauseCommand { get; }
    public RelayCommand SpeedUpPromptCommand { get; }
    public RelayCommand SlowDownPromptCommand { get; }
    public RelayCommand NextSegmentCommand { get; }
    public RelayCommand PreviousSegmentCommand { get; }
    public RelayCommand ResetPromptCommand { get; }
    public RelayCommand ToggleLeftPanelCommand { get; }
    public RelayCommand ToggleRightPanelCommand { get; }
    public RelayCommand RefreshDisplaysCommand { get; }
    public RelayCommand OpenOutputCommand { get; }
    public RelayCommand SendToDisplayCommand { get; }
    public AsyncRelayCommand RefreshAudioCommand { get; }
    public AsyncRelayCommand StartAudioCommand { get; }
    public AsyncRelayCommand StopAudioCommand { get; }
    public AsyncRelayCommand SaveScriptCommand { get; }
    public AsyncRelayCommand LoadScriptCommand { get; }
    public RelayCommand NewScriptCommand { get; }
    public AsyncRelayCommand ActivateLicenseCommand { get; }
    public AsyncRelayCommand RefreshLicenseCommand { get; }
    public AsyncRelayCommand SaveBrandingFileCommand { get; }
    public AsyncRelayCommand LoadBrandingFileCommand { get; }
    public AsyncRelayCommand BrowseLogoCommand { get; }
    public AsyncRelayCommand StartPrimaryHostCommand { get; }
    public AsyncRelayCommand ConnectBackupCommand { get; }
    public RelayCommand StopSyncCommand { get; }
    public RelayCommand ProcessRecognizedSpeechCommand { get; }
    public AsyncRelayCommand StartLocalAiCommand { get; }
    public RelayCommand StopLocalAiCommand { get; }

    public string AppWindowTitle => AppName + " - Teleprompter";

    public string ScriptText
    {
        get => _scriptText;
        set
        {
            // Assigning the same text returns here, so the script is neither parsed again nor
            // persisted.
            if (!SetProperty(ref _scriptText, value))
            {
                return;
            }

            // preserveIndex keeps the current cue number, clamped to the new segment count, and
            // resets the word position to 0.
            ApplyScriptText(value, preserveIndex: true);
            PersistAndBroadcast();
        }
    }

    public ScriptSegment? SelectedSegment
    {
        get => _selectedSegment;
        set
        {
            // The current cue moves only when the chosen segment has a different index.
            // Reselecting the current cue changes nothing else.
            if (SetProperty(ref _selectedSegment, value) && value is not null && value.Index != CurrentSegmentIndex)
            {
                SetCurrentSegmentIndex(value.Index);
            }
        }
    }

    public int CurrentSegmentIndex
    {
        get => _currentSegmentIndex;
        private set
        {
            // Out-of-range values are clamped to the segment list. With 5 segments, 7 becomes 4
            // and -1 becomes 0. An empty script always gives 0.
            var clamped = Segments.Count == 0 ? 0 : Math.Clamp(value, 0, Segments.Count - 1);
            if (SetProperty(ref _currentSegmentIndex, clamped))
            {
                // The backing field is written directly so the SelectedSegment setter does not run
                // again. RaisePromptProperties below raises its change notice.
                _selectedSegment = Segments.ElementAtOrDefault(clamped);
                // The word position resets without its own broadcast, because the
                // PersistAndBroadcast call below sends the whole state once.
                SetCurrentSegmentWordIndex(0, broadcast: false);
                RaisePromptProperties();
                // Every cue change restarts the timed schedule, so the new cue gets its full
                // duration, and restarts the timer that a speech-anchored cue had stopped.
                ScheduleNextAutoAdvance();
                UpdateAutoAdvanceTimer(resetSchedule: false);
                PersistAndBroadcast(saveOnly: false);
            }
        }
    }

    public PrompterRunState RunState
    {
        get => _runState;
        private set
        {
            if (SetProperty(ref _runState, value))
            {
                OnPropertyChanged(nameof(RunStateText));
                OnPropertyChanged(nameof(PlayPauseButtonText));
                // Entering Running starts a fresh full-length schedule for the current cue. Any
                // other state stops the timer inside UpdateAutoAdvanceTimer.
                UpdateAutoAdvanceTimer(resetSchedule: true);
                OnPropertyChanged(nameof(CurrentReadingProgressFraction));
                PersistAndBroadcast();
            }
        }
    }

    public SyncRole SyncRole
    {
        get => _syncRole;
        private set
        {
            if (SetProperty(ref _syncRole, value))
            {
                OnPropertyChanged(nameof(SyncRoleText));
                OnPropertyChanged(nameof(IsBackupFollower));
                // Becoming a backup stops the local timer, so cue changes on a backup come only
                // from received snapshots.
                UpdateAutoAdvanceTimer(resetSchedule: true);
            }
        }
    }

    public AudioInputDevice? SelectedAudioDevice
    {
        get => _selectedAudioDevice;
        set
        {
            if (SetProperty(ref _selectedAudioDevice, value))
            {
                // Saved but never broadcast: the selected audio device is local to this machine
                // and is not part of a snapshot.
                PersistAndBroadcast(saveOnly: true);
            }
        }
    }

    public MonitorInfo? SelectedMonitor
    {
        get => _selectedMonitor;
        set
        {
            if (SetProperty(ref _selectedMonitor, value))
            {
                OnPropertyChanged(nameof(OutputRasterWidth));
                OnPropertyChanged(nameof(OutputRasterHeight));
                OnPropertyChanged(nameof(OutputRasterText));
                // Saved only, because a snapshot carries no monitor choice. The raster size
                // notices are raised because they are derived from the monitor's dimensions.
                PersistAndBroadcast(saveOnly: true);
            }
        }
    }

    public string AudioStatus
    {
        get => _audioStatus;
        private set => SetProperty(ref _audioStatus, value);
    }

    public string DisplayStatus
    {
        get => _displayStatus;
        private set => SetProperty(ref _displayStatus, value);
    }

    public string SyncStatus
    {
        get => _syncStatus;
        private set => SetProperty(ref _syncStatus, value);
    }

    public string LocalApiStatus
    {
        get => _localApiStatus;
        private set => SetProperty(ref _localApiStatus, value);
    }

    public string LocalApiEndpoint => _controlApiService.Endpoint;

    public string LicenseStatus
    {
        get => _licenseStatus;
        private set => SetProperty(ref _licenseStatus, value);
    }

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => SetProperty(ref _licenseKeyInput, value);
    }

    public string MachineId => _licenseService.MachineId;

    public bool IsLicensed
    {
        get => _isLicensed;
        private set
        {
            if (SetProperty(ref _isLicensed, value))
            {
                OnPropertyChanged(nameof(LicenseOverlayVisibility));
            }
        }
    }

    public bool IsLicenseBusy
    {
        get => _isLicenseBusy;
        private set
        {
            if (SetProperty(ref _isLicenseBusy, value))
            {
                OnPropertyChanged(nameof(LicenseBusyVisibility));
            }
        }
    }

    public Visibility LicenseOverlayVisibility => IsLicensed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LicenseBusyVisibility => IsLicenseBusy ? Visibility.Visible : Visibility.Collapsed;

    public string AutoFollowStatus
    {
        get => _autoFollowStatus;
        private set => SetProperty(ref _autoFollowStatus, value);
    }

    public string RecognizedSpeechText
    {
        get => _recognizedSpeechText;
        set => SetProperty(ref _recognizedSpeechText, value);
    }

    public double AudioPeak
    {
        get => _audioPeak;
        private set
        {
            if (SetProperty(ref _audioPeak, value))
            {
                OnPropertyChanged(nameof(AudioPeakPercent));
            }
        }
    }

    public double AudioRms
    {
        get => _audioRms;
        private set
        {
            if (SetProperty(ref _audioRms, value))
            {
                OnPropertyChanged(nameof(AudioRmsPercent));
            }
        }
    }

    public bool LeftPanelCollapsed
    {
        get => _leftPanelCollapsed;
        set
        {
            if (SetProperty(ref _leftPanelCollapsed, value))
            {
                OnPropertyChanged(nameof(LeftPanelWidth));
                OnPropertyChanged(nameof(LeftPanelContentVisibility));
                OnPropertyChanged(nameof(LeftPanelCollapsedVisibility));
                // Panel collapse is a local layout choice, so it is saved but not broadcast.
                PersistAndBroadcast(saveOnly: true);
            }
        }
    }

    public bool RightPanelCollapsed
    {
        get => _rightPanelCollapsed;
        set
        {
            if (SetProperty(ref _rightPanelCollapsed, value))
            {
                OnPropertyChanged(nameof(RightPanelWidth));
                OnPropertyChanged(nameof(RightPanelContentVisibility));
                OnPropertyChanged(nameof(RightPanelCollapsedVisibility));
                PersistAndBroadcast(saveOnly: true);
            }
        }
    }

    public bool AutoFollowEnabled
    {
        get => _autoFollowEnabled;
        set
        {
            if (SetProperty(ref _autoFollowEnabled, value))
            {
                // A status message is set in both directions. Enabling follow does not start any
                // recognizer by itself; StartLocalAiAsync does that.
                AutoFollowStatus = value
                    ? "Local follower armed. Whisper will track the selected audio input."
                    : "Local follower idle.";
                // Whether a speech anchor exists decides if the timer runs, so toggling follow
                // recomputes the timer and restarts the current cue's schedule.
                UpdateAutoAdvanceTimer(resetSchedule: true);
                OnPropertyChanged(nameof(CurrentReadingProgressFraction));
                PersistAndBroadcast();
            }
        }
    }

    public bool MirrorOutput
    {
        get => _mirrorOutput;
        set
        {
            if (SetProperty(ref _mirrorOutput, value))
            {
                OnPropertyChanged(nameof(OutputScaleX));
                PersistAndBroadcast();
            }
        }
    }

    public bool ShowNextLine
    {
        get => _showNextLine;
        set
        {
            if (SetProperty(ref _showNextLine, value))
            {
                RaisePromptProperties();
                PersistAndBroadcast();
            }
        }
    }

    public double PromptSpeedWordsPerMinute
    {
        get => _promptSpeedWordsPerMinute;
        set
        {
            var normalized = NormalizePromptSpeed(value);
            // Progress is read before the speed field changes, because its timed part depends on
            // the cue duration derived from speed. RescheduleCurrentCueAfterSpeedChange then keeps
            // this fraction at the new speed.
            var preservedProgress = CurrentReadingProgressFraction;
            if (SetProperty(ref _promptSpeedWordsPerMinute, normalized))
            {
                OnPropertyChanged(nameof(SpeedText));
                OnPropertyChanged(nameof(CurrentCueDurationSeconds));
                RescheduleCurrentCueAfterSpeedChange(preservedProgress);
                UpdateAutoAdvanceTimer(resetSchedule: false);
                OnPropertyChanged(nameof(CurrentReadingProgressFraction));
                PersistAndBroadcast();
            }
        }
    }

    public PrompterReadLinePlacement ReadLinePlacement
    {
        get => _readLinePlacement;
        set
        {
            if (SetProperty(ref _readLinePlacement, value))
            {
                OnPropertyChanged(nameof(PrompterReadZoneHeight));
                OnPropertyChanged(nameof(PrompterReadZoneMargin));
                OnPropertyChanged(nameof(PrompterReadZoneVerticalAlignment));
                OnPropertyChanged(nameof(CurrentReadingProgressFraction));
                OnPropertyChanged(nameof(PrompterLayoutVersionText));
                PersistAndBroadcast();
            }
        }
    }

    public double OutputFontSize
    {
        get => _outputFontSize;
        set
        {
            // Non-finite or non-positive sizes fall back to 74. Other sizes are rounded and held
            // between 36 and 168.
            var normalized = NormalizeDisplayFontSize(value, MinimumOutputFontSize, MaximumOutputFontSize, 74);
            if (SetProperty(ref _outputFontSize, normalized))
            {
                OnPropertyChanged(nameof(PrompterReadZoneHeight));
                OnPropertyChanged(nameof(PrompterLayoutVersionText));
                PersistAndBroadcast();
            }
        }
    }

    public double PreviewFontSize
    {
        get => _previewFontSize;
        set
        {
            var normalized = NormalizeDisplayFontSize(value, MinimumPreviewFontSize, MaximumPreviewFontSize, 46);
            if (SetProperty(ref _previewFontSize, normalized))
            {
                PersistAndBroadcast();
            }
        }
    }

    public double OutputHeaderScale
    {
        get => _outputHeaderScale;
        set
        {
            var normalized = NormalizeScale(value, MinimumOutputHeaderScale, MaximumOutputHeaderScale, 1);
            if (SetProperty(ref _outputHeaderScale, normalized))
            {
                RaiseOutputHeaderProperties();
                PersistAndBroadcast();
            }
        }
    }

    public int PrompterVisibleLineCount
    {
        get => _prompterVisibleLineCount;
        set
        {
            // Holds the line count between 1 and 8, so a value of 0 becomes 1 and 12 becomes 8.
            var normalized = Math.Clamp(value, MinimumVisibleLineCount, MaximumVisibleLineCount);
            if (SetProperty(ref _prompterVisibleLineCount, normalized))
            {
                OnPropertyChanged(nameof(PrompterLineMaxViewportHeightFraction));
                OnPropertyChanged(nameof(PrompterLayoutVersionText));
                PersistAndBroadcast();
            }
        }
    }

    public string BackupHost
    {
        get => _backupHost;
        set
        {
            if (SetProperty(ref _backupHost, value))
            {
                PersistAndBroadcast(saveOnly: true);
            }
        }
    }

    public int SyncPort
    {
        get => _syncPort;
        set
        {
            // Clamped into 1024–65535, so 80 becomes 1024 and 70000 becomes 65535.
            var normalized = Math.Clamp(value, 1024, 65535);
            if (SetProperty(ref _syncPort, normalized))
            {
                PersistAndBroadcast(saveOnly: true);
            }
        }
    }

    public string AppName
    {
        get => _appName;
        set
        {
            if (SetProperty(ref _appName, value))
            {
                OnPropertyChanged(nameof(AppWindowTitle));
                // The app name is persisted and broadcast like the other branding values, and it
                // also changes the window title.
                PersistAndBroadcast();
            }
        }
    }

    public string Subtitle
    {
        get => _subtitle;
        set => SetBrandingProperty(ref _subtitle, value);
    }

    public string LogoPath
    {
        get => _logoPath;
        set
        {
            if (SetBrandingProperty(ref _logoPath, value))
            {
                OnPropertyChanged(nameof(LogoVisibility));
                OnPropertyChanged(nameof(LogoFallbackVisibility));
            }
        }
    }

    public string BackgroundColor
    {
        get => _backgroundColor;
        // Every color uses this helper, so a change to any one color raises notices for all ten
        // brush properties.
        set => SetBrushBrandingProperty(ref _backgroundColor, value);
    }

    public string HeaderColor
    {
        get => _headerColor;
        set => SetBrushBrandingProperty(ref _headerColor, value);
    }

    public string PanelColor
    {
        get => _panelColor;
        set => SetBrushBrandingProperty(ref _panelColor, value);
    }

    public string PanelAltColor
    {
        get => _panelAltColor;
        set => SetBrushBrandingProperty(ref _panelAltColor, value);
    }

    public string TextColor
    {
        get => _textColor;
        set => SetBrushBrandingProperty(ref _textColor, value);
    }

    public string MutedTextColor
    {
        get => _mutedTextColor;
        set => SetBrushBrandingProperty(ref _mutedTextColor, value);
    }

    public string AccentColor
    {
        get => _accentColor;
        set => SetBrushBrandingProperty(ref _accentColor, value);
    }

    public string OutputBackgroundColor
    {
        get => _outputBackgroundColor;
        set => SetBrushBrandingProperty(ref _outputBackgroundColor, value);
    }

    public string OutputPanelColor
    {
        get => _outputPanelColor;
        set => SetBrushBrandingProperty(ref _outputPanelColor, value);
    }

    public string OutputTextColor
    {
        get => _outputTextColor;
        set => SetBrushBrandingProperty(ref _outputTextColor, value);
    }

    /// <summary>
    /// The collapsed width of 54 replaces 330 on the left and 360 on the right.
    /// </summary>
    public GridLength LeftPanelWidth => LeftPanelCollapsed ? new GridLength(54) : new GridLength(330);
    public GridLength RightPanelWidth => RightPanelCollapsed ? new GridLength(54) : new GridLength(360);
    public Visibility LeftPanelContentVisibility => LeftPanelCollapsed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RightPanelContentVisibility => RightPanelCollapsed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LeftPanelCollapsedVisibility => LeftPanelCollapsed ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RightPanelCollapsedVisibility => RightPanelCollapsed ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// File.Exists is checked on every read, so a logo file removed while the app runs hides the
    /// logo the next time this value is read.
    /// </summary>
    public Visibility LogoVisibility => string.IsNullOrWhiteSpace(LogoPath) || !File.Exists(LogoPath)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility LogoFallbackVisibility => LogoVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    public string AppVersionText => "v" + AppVersion;
    public Thickness OutputHeaderPadding => new(
        ScaleOutputHeader(42),
        ScaleOutputHeader(28),
        ScaleOutputHeader(42),
        ScaleOutputHeader(28));
    public double OutputHeaderLogoWidth => ScaleOutputHeader(92);
    public double OutputHeaderLogoHeight => ScaleOutputHeader(58);
    public Thickness OutputHeaderLogoMargin => new(0, 0, ScaleOutputHeader(28), 0);
    public double OutputHeaderTitleFontSize => ScaleOutputHeader(32);
    public double OutputHeaderSubtitleFontSize => ScaleOutputHeader(18);
    public double OutputHeaderCounterFontSize => ScaleOutputHeader(18);
    /// <summary>
    /// Shares 0.94 of the viewport among the visible lines, within 0.12–0.48. For example, 4 lines
    /// give 0.235, 1 line gives 0.94, which is cut to 0.48, and 8 lines give 0.1175, which is
    /// raised to 0.12.
    /// </summary>
    public double PrompterLineMaxViewportHeightFraction => Math.Clamp(0.94 / PrompterVisibleLineCount, 0.12, 0.48);
    /// <summary>
    /// The font size 74 gives 74 × 3.15 = 233.1. The minimum font 36 gives 113.4, which is raised
    /// to 132, and the maximum 168 gives 529.2, which is cut to 320.
    /// </summary>
    public double PrompterReadZoneHeight => Math.Clamp(OutputFontSize * 3.15, 132, 320);
    public Thickness PrompterReadZoneMargin => ReadLinePlacement == PrompterReadLinePlacement.Bottom
        ? new Thickness(92, 0, 92, 42)
        : new Thickness(92, 24, 92, 0);
    public VerticalAlignment PrompterReadZoneVerticalAlignment => ReadLinePlacement == PrompterReadLinePlacement.Bottom
        ? VerticalAlignment.Bottom
        : VerticalAlignment.Top;
    public string CurrentOutputText => Segments.ElementAtOrDefault(CurrentSegmentIndex)?.Text ?? string.Empty;
    /// <summary>
    /// Empty when ShowNextLine is off or when the current cue is the last one.
    /// </summary>
    public string NextOutputText => ShowNextLine ? Segments.ElementAtOrDefault(CurrentSegmentIndex + 1)?.Text ?? string.Empty : string.Empty;
    public string PreviousOutputText => Segments.ElementAtOrDefault(CurrentSegmentIndex - 1)?.Text ?? string.Empty;
    public PrompterLineViewModel? CurrentPrompterLine => PrompterLines.ElementAtOrDefault(CurrentSegmentIndex);
    public int CurrentSegmentWordIndex => _currentSegmentWordIndex;
    public double CurrentCueDurationSeconds => GetCurrentCueDuration().TotalSeconds;
    /// <summary>
    /// Without a monitor the raster is 1280x720. A reported monitor smaller than 640x360 is raised
    /// to that minimum in each dimension.
    /// </summary>
    public double OutputRasterWidth => Math.Max(640, SelectedMonitor?.Width ?? 1280);
    public double OutputRasterHeight => Math.Max(360, SelectedMonitor?.Height ?? 720);
    public string OutputRasterText => $"{OutputRasterWidth:0}x{OutputRasterHeight:0}";
    /// <summary>
    /// Combines three estimates. Word progress is the share of words heard so far. Timed progress
    /// is elapsed time over cue duration, and falls back to word progress when no timing is active.
    /// With follow on and the current cue anchored, the result is the larger of the follower's
    /// extrapolation and timed progress.
    /// </summary>
    public double CurrentReadingProgressFraction
    {
        get
        {
            var wordProgress = GetCurrentWordProgressFraction();
            var timedProgress = GetTimedReadingProgressFraction(wordProgress);
            if (AutoFollowEnabled && HasCurrentFollowerProgressAnchor())
            {
                return Math.Max(GetFollowerReadingProgressFraction(wordProgress), timedProgress);
            }

            return timedProgress;
        }
    }
    public string SegmentCountText => Segments.Count == 0 ? "0 / 0" : $"{CurrentSegmentIndex + 1} / {Segments.Count}";
    /// <summary>
    /// Changes whenever the cue, word, placement, line count or rounded font size changes, for
    /// example "2:5:Center:4:74". That gives one property a view can watch to redo its layout.
    /// </summary>
    public string PrompterLayoutVersionText => $"{CurrentSegmentIndex}:{CurrentSegmentWordIndex}:{ReadLinePlacement}:{PrompterVisibleLineCount}:{OutputFontSize:0}";
    public string RunStateText => RunState.ToString();
    public string PlayPauseButtonText => RunState == PrompterRunState.Running ? "Pause" : "Play";
    public string SpeedText => $"{PromptSpeedWordsPerMinute:0} wpm";
    public string SyncRoleText => SyncRole.ToString();
    public bool IsBackupFollower => SyncRole == SyncRole.Backup;
    /// <summary>
    /// True while running without a speech anchor on the current cue. That is exactly when the
    /// timer, not the follower, drives scrolling.
    /// </summary>
    public bool UseTimedRollingScroll => RunState == PrompterRunState.Running && !(AutoFollowEnabled && HasCurrentFollowerProgressAnchor());
    public long ManualScrollRequestId => _manualScrollRequestId;
    public double ManualScrollDeltaPixels => _manualScrollDeltaPixels;
    /// <summary>
    /// The 74 font gives 55.5 pixels per step. Results are held between 32 and 120.
    /// </summary>
    public double ManualScrollStepPixels => Math.Clamp(OutputFontSize * 0.75, 32, 120);
    public bool IsManualScrollRebasing => _isManualScrollRebasing;
    /// <summary>
    /// Counts the current cue as done. Cue 3 of 8 gives 3 × 100 / 8 = 37.5.
    /// </summary>
    public double ProgressValue => Segments.Count == 0 ? 0 : ((CurrentSegmentIndex + 1) * 100.0 / Segments.Count);
    public double OutputScaleX => MirrorOutput ? -1 : 1;
    public double AudioPeakPercent => AudioPeak * 100.0;
    public double AudioRmsPercent => AudioRms * 100.0;
    /// <summary>
    /// Each brush is parsed from its stored color string. An unparsable string shows the built-in
    /// default color instead.
    /// </summary>
    public Brush AppBackgroundBrush => BrushFromHex(BackgroundColor, "#14191B");
    public Brush HeaderBrush => BrushFromHex(HeaderColor, "#1C2326");
    public Brush PanelBrush => BrushFromHex(PanelColor, "#20282B");
    public Brush PanelAltBrush => BrushFromHex(PanelAltColor, "#293644");
    public Brush AppTextBrush => BrushFromHex(TextColor, "#FFFFFF");
    public Brush MutedTextBrush => BrushFromHex(MutedTextColor, "#D7DDE1");
    public Brush AccentBrush => BrushFromHex(AccentColor, "#C9A961");
    public Brush OutputBackgroundBrush => BrushFromHex(OutputBackgroundColor, "#000000");
    public Brush OutputPanelBrush => BrushFromHex(OutputPanelColor, "#000000");
    public Brush OutputTextBrush => BrushFromHex(OutputTextColor, "#FFFFFF");

    /// <summary>
    /// Drops any pending debounced save and saves straight away, so the returned task finishes only
    /// after the current values are written.
    /// </summary>
    public async Task FlushAsync()
    {
        _saveDebounce?.Cancel();
        await SaveSettingsAsync();
    }

    /// <summary>
    /// The timer is stopped and unhooked first, so no tick can run against services that are being
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _autoAdvanceTimer.Stop();
        _autoAdvanceTimer.Tick -= OnAutoAdvanceTimerTick;
        _saveDebounce?.Cancel();
        _saveDebounce?.Dispose();
        _audioInputService.Dispose();
        _whisperFollowerInput.Dispose();
        _speechFollowerInput.Dispose();
        _syncHost.Dispose();
        _syncClient.Dispose();
        _controlApiService.Dispose();
    }

    private async Task InitializeAsync()
    {
        // After this await, the continuation may run on another thread, so everything that touches
        // bound state is wrapped in Dispatch.
        _settings = await _settingsService.LoadAsync();
        Dispatch(() =>
        {
            ApplySettings(_settings);
            ApplyLicenseSettings(_settings.License);
            // Runs while _isInitializing is still true, so selecting the saved or fallback monitor
            // here does not trigger another save.
            RefreshDisplays(_settings.SelectedOutputMonitorId);
            // Not awaited. The audio list fills in later, after _isInitializing is cleared, so the
            // device selected then is persisted.
            _ = RefreshAudioDevicesAsync(_settings.SelectedAudioDeviceId);
            _isInitializing = false;
        });
        // Licensing is checked only after settings are applied, because
        // ValidateLicenseOnStartupAsync reads the license settings stored by ApplyLicenseSettings.
        await ValidateLicenseOnStartupAsync();
    }

    /// <summary>
    /// Writes backing fields directly, bypassing setter side effects such as scheduling, saving and
    /// broadcasting, then raises every notice once. The remote-snapshot flag blocks broadcasts from
    /// the few property setters that still run.
    /// </summary>
    private void ApplySettings(AppSettings settings)
    {
        _isApplyingRemoteSnapshot = true;
        try
        {
            AssignBranding(settings.Branding);
            _scriptText = settings.ScriptText;
            _promptSpeedWordsPerMinute = NormalizePromptSpeed(settings.PromptSpeedWordsPerMinute);
            _readLinePlacement = NormalizeReadLinePlacement(settings.ReadLinePlacement);
            _outputFontSize = NormalizeDisplayFontSize(settings.OutputFontSize, MinimumOutputFontSize, MaximumOutputFontSize, 74);
            _previewFontSize = NormalizeDisplayFontSize(settings.PreviewFontSize, MinimumPreviewFontSize, MaximumPreviewFontSize, 46);
            _outputHeaderScale = NormalizeScale(settings.OutputHeaderScale, MinimumOutputHeaderScale, MaximumOutputHeaderScale, 1);
            _prompterVisibleLineCount = Math.Clamp(settings.PrompterVisibleLineCount, MinimumVisibleLineCount, MaximumVisibleLineCount);
            _mirrorOutput = settings.MirrorOutput;
            _showNextLine = settings.ShowNextLine;
            _leftPanelCollapsed = settings.LeftPanelCollapsed;
            _rightPanelCollapsed = settings.RightPanelCollapsed;
            _autoFollowEnabled = settings.AutoFollowEnabled;
            _backupHost = settings.BackupHost;
            _syncPort = settings.SyncPort;
            // preserveIndex is false because the saved cue number is restored on the next line,
            // after the segment count is known.
            ApplyScriptText(_scriptText, preserveIndex: false);
            // The saved cue is clamped to the newly parsed script. A saved index of 12 with 5
            // segments gives 4; an empty script gives 0.
            _currentSegmentIndex = Math.Clamp(settings.CurrentSegmentIndex, 0, Math.Max(0, Segments.Count - 1));
            _selectedSegment = Segments.ElementAtOrDefault(_currentSegmentIndex);
            RaiseAllSettingsProperties();
        }
        finally
        {
            _isApplyingRemoteSnapshot = false;
        }
    }

    /// <summary>
    /// The field is written directly and the change raised by hand, so loading a stored key does
    /// not run the LicenseKeyInput setter.
    /// </summary>
    private void ApplyLicenseSettings(LicenseSettings settings)
    {
        _licenseSettings = settings;
        _licenseKeyInput = settings.LicenseKey;
        OnPropertyChanged(nameof(LicenseKeyInput));
        OnPropertyChanged(nameof(MachineId));
    }

    private async Task ValidateLicenseOnStartupAsync()
    {
        // The cached license is checked first and applied without saving, so a machine validated
        // before unlocks at once, even without a network.
        var cached = _licenseService.ValidateCached(_licenseSettings);
        Dispatch(() => ApplyLicenseResult(cached, persist: false));

        // Without a stored key the cached result stands and no server call is made.
        if (string.IsNullOrWhiteSpace(_licenseSettings.LicenseKey))
        {
            return;
        }

        await RefreshLicenseAsync();
    }

    private async Task ActivateLicenseAsync()
    {
        var key = LicenseKeyInput.Trim();
        // A blank or whitespace key only sets a prompt, and no request is sent.
        if (string.IsNullOrWhiteSpace(key))
        {
            LicenseStatus = "Enter a LorneRia license key.";
            return;
        }

        await RunLicenseRequestAsync(() => _licenseService.ActivateAsync(key, AppVersion));
    }

    private async Task RefreshLicenseAsync()
    {
        // A key typed in the input box, trimmed, takes precedence over the stored key.
        var key = string.IsNullOrWhiteSpace(LicenseKeyInput)
            ? _licenseSettings.LicenseKey
            : LicenseKeyInput.Trim();

        if (string.IsNullOrWhiteSpace(key))
        {
            Dispatch(() =>
            {
                LicenseStatus = "Enter a LorneRia license key to unlock this machine.";
                IsLicensed = false;
            });
            return;
        }

        await RunLicenseRequestAsync(() => _licenseService.CheckAsync(key, AppVersion));
    }

    /// <summary>
    /// Sets the busy flag and status, awaits the request, then handles the result on the UI thread.
    /// On a network error, a still-valid cached license keeps the machine unlocked with a note.
    /// Otherwise the server result is applied and saved only when it is valid.
    /// </summary>
    private async Task RunLicenseRequestAsync(Func<Task<LicenseValidationResult>> request)
    {
        Dispatch(() =>
        {
            IsLicenseBusy = true;
            LicenseStatus = "Checking license...";
        });

        // The request itself is awaited outside Dispatch, so the UI thread is not blocked while it
        // runs.
        var result = await request();
        Dispatch(() =>
        {
            if (result.IsNetworkError)
            {
                var cached = _licenseService.ValidateCached(_licenseSettings);
                if (cached.IsValid)
                {
                    IsLicensed = true;
                    LicenseStatus = cached.Message + " Server check unavailable.";
                    IsLicenseBusy = false;
                    return;
                }
            }

            ApplyLicenseResult(result, persist: result.IsValid);
            IsLicenseBusy = false;
        });
    }

    /// <summary>
    /// An invalid result changes only IsLicensed and the status. The stored key and cached license
    /// stay as they were. A valid result takes the key from the server payload, binds it to this
    /// machine, caches it and stamps the check time.
    /// </summary>
    private void ApplyLicenseResult(LicenseValidationResult result, bool persist)
    {
        IsLicensed = result.IsValid;
        LicenseStatus = result.Message;
        if (!result.IsValid || result.License is null)
        {
            return;
        }

        _licenseSettings.LicenseKey = result.License.Payload.LicenseKey;
        _licenseSettings.MachineId = MachineId;
        _licenseSettings.CachedLicense = result.License;
        _licenseSettings.LastValidatedAtUtc = DateTimeOffset.UtcNow;
        _settings.License = _licenseSettings;
        // Goes through the setter so the input box shows the key as the server returned it.
        LicenseKeyInput = _licenseSettings.LicenseKey;
        // No save during startup; the normal save path writes the license later along with
        // everything else.
        if (persist && !_isInitializing)
        {
            ScheduleSave();
        }
    }

    /// <summary>
    /// Writes every branding field and raises notices, but neither saves nor broadcasts. Each
    /// caller decides that: file loading persists, and received snapshots only save.
    /// </summary>
    private void AssignBranding(BrandingSettings branding)
    {
        _appName = branding.AppName;
        _subtitle = branding.Subtitle;
        _logoPath = branding.LogoPath;
        _backgroundColor = branding.BackgroundColor;
        _headerColor = branding.HeaderColor;
        _panelColor = branding.PanelColor;
        _panelAltColor = branding.PanelAltColor;
        _textColor = branding.TextColor;
        _mutedTextColor = branding.MutedTextColor;
        _accentColor = branding.AccentColor;
        _outputBackgroundColor = branding.OutputBackgroundColor;
        _outputPanelColor = branding.OutputPanelColor;
        _outputTextColor = branding.OutputTextColor;
        RaiseBrandingProperties();
    }

    /// <summary>
    /// CallerMemberName carries the outer property's name through this helper into SetProperty, so
    /// the right change notice is raised even from SetBrushBrandingProperty two layers up. Returns
    /// false, and persists nothing, when the value is unchanged.
    /// </summary>
    private bool SetBrandingProperty(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return false;
        }

        PersistAndBroadcast();
        return true;
    }

    private bool SetBrushBrandingProperty(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetBrandingProperty(ref field, value, propertyName))
        {
            return false;
        }

        RaiseBrushProperties();
        return true;
    }

    /// <summary>
    /// The ideal index is read before the collections are cleared. Segments and PrompterLines are
    /// rebuilt together, so entry i of one matches entry i of the other. The cue index is then
    /// clamped, the word position reset to 0, and the cue schedule restarted even when the cue
    /// number stays the same. Callers handle saving.
    /// </summary>
    private void ApplyScriptText(string scriptText, bool preserveIndex)
    {
        var idealIndex = preserveIndex ? CurrentSegmentIndex : 0;
        var parsed = ScriptParser.Parse(scriptText).ToList();

        Segments.Clear();
        PrompterLines.Clear();
        for (var index = 0; index < parsed.Count; index++)
        {
            var segment = parsed[index];
            Segments.Add(segment);
            PrompterLines.Add(new PrompterLineViewModel(segment.Index, segment.Text, CreatePrompterRunwayMargin(index, parsed.Count)));
        }

        if (Segments.Count == 0)
        {
            // With no segments the property setter is used, so its side effects run only if the
            // index was not already 0.
            CurrentSegmentIndex = 0;
            _currentSegmentWordIndex = 0;
            _selectedSegment = null;
        }
        else
        {
            // With segments present, fields are written directly, so no save or broadcast fires
            // from here.
            _currentSegmentIndex = Math.Clamp(idealIndex, 0, Segments.Count - 1);
            _currentSegmentWordIndex = 0;
            _selectedSegment = Segments[_currentSegmentIndex];
        }

        RaisePromptProperties();
        ScheduleNextAutoAdvance();
    }

    private static Thickness CreatePrompterRunwayMargin(int index, int count)
    {
        const double edgeGap = 92;
        const double firstTopClearance = 1600;
        const double lastBottomClearance = 2600;

        var top = index == 0 ? firstTopClearance : 0;
        var bottom = index == count - 1 ? lastBottomClearance : 0;
        return new Thickness(edgeGap, top, edgeGap, bottom);
    }

    private void StartPrompt()
    {
        // An empty script is set to Idle rather than Running, so the timer never starts with
        // nothing to show.
        if (Segments.Count == 0)
        {
            RunState = PrompterRunState.Idle;
            return;
        }

        RunState = PrompterRunState.Running;
        // Raised even when RunState was already Running, because the setter raises notices only on
        // a change.
        OnPropertyChanged(nameof(CurrentReadingProgressFraction));
        OnPropertyChanged(nameof(PrompterLayoutVersionText));
    }

    private void PausePrompt()
    {
        RunState = PrompterRunState.Paused;
    }

    private void TogglePlayPause()
    {
        if (RunState == PrompterRunState.Running)
        {
            PausePrompt();
        }
        else
        {
            StartPrompt();
        }
    }

    private void IncreasePromptSpeed()
    {
        // The setter normalizes the result, so steps past the 60–260 range stay at its limit.
        PromptSpeedWordsPerMinute += PromptSpeedStep;
    }

    private void DecreasePromptSpeed()
    {
        PromptSpeedWordsPerMinute -= PromptSpeedStep;
    }

    public void RequestManualScroll(double deltaPixels)
    {
        // NaN, infinite and near-zero deltas, below 0.05 pixels, are ignored. Other deltas are
        // capped at ±900 pixels per request.
        if (double.IsNaN(deltaPixels) || double.IsInfinity(deltaPixels) || Math.Abs(deltaPixels) < 0.05)
        {
            return;
        }

        _manualScrollDeltaPixels = Math.Clamp(deltaPixels, -900, 900);
        _manualScrollRequestId++;
        // The delta is raised before the request id, so a view that reacts to the id already sees
        // the new delta.
        OnPropertyChanged(nameof(ManualScrollDeltaPixels));
        OnPropertyChanged(nameof(ManualScrollRequestId));
    }

    public void SetCurrentSegmentFromManualScroll(int index)
    {
        // Returns early for an empty script or the same cue, so the rebasing flag is set only
        // around a real cue change.
        if (Segments.Count == 0 || index == CurrentSegmentIndex)
        {
            return;
        }

        _isManualScrollRebasing = true;
        try
        {
            // The flag is cleared in finally, so it cannot stay set if the index change throws.
            SetCurrentSegmentIndex(index);
        }
        finally
        {
            _isManualScrollRebasing = false;
        }
    }

    private void NextSegment()
    {
        SetCurrentSegmentIndex(CurrentSegmentIndex + 1);
    }

    private void PreviousSegment()
    {
        SetCurrentSegmentIndex(CurrentSegmentIndex - 1);
    }

    private void ResetPrompt()
    {
        // The index moves first, while the state may still be Running. Setting Idle afterwards
        // then stops the timer and clears the schedule.
        SetCurrentSegmentIndex(0);
        RunState = PrompterRunState.Idle;
    }

    /// <summary>
    /// The whole command runs synchronously on the UI thread through Dispatch, and the reply
    /// carries a fresh state object. An unlicensed machine rejects every action. The step count
    /// defaults to 1 and is held within 1–20, so 50 steps become 20 and 0 becomes 1.
    /// </summary>
    private ControlApiResult ExecuteControlApiCommand(ControlApiCommand command)
    {
        return Dispatch(() =>
        {
            if (!IsLicensed)
            {
                return new ControlApiResult(false, "LorneRia is not licensed on this machine.", CreateControlApiState());
            }

            var steps = Math.Clamp(command.Steps ?? 1, 1, 20);
            switch (command.Action)
            {
                case "play":
                    StartPrompt();
                    break;
                case "pause":
                    PausePrompt();
                    break;
                case "toggle":
                    TogglePlayPause();
                    break;
                case "next":
                    // Each step goes through the cue setter, so each one saves and broadcasts.
                    // Steps beyond the last cue stay at the last cue.
                    for (var index = 0; index < steps; index++)
                    {
                        NextSegment();
                    }

                    break;
                case "back":
                    for (var index = 0; index < steps; index++)
                    {
                        PreviousSegment();
                    }

                    break;
                case "reset":
                    ResetPrompt();
                    break;
                case "speed-up":
                    for (var index = 0; index < steps; index++)
                    {
                        IncreasePromptSpeed();
                    }

                    break;
                case "speed-down":
                    for (var index = 0; index < steps; index++)
                    {
                        DecreasePromptSpeed();
                    }

                    break;
                case "set-speed":
                    if (command.SpeedWordsPerMinute is null)
                    {
                        return new ControlApiResult(false, "wpm is required for set-speed.", CreateControlApiState());
                    }

                    // The value is normalized by the setter, so 153 wpm becomes 150 and 300 wpm
                    // becomes 260.
                    PromptSpeedWordsPerMinute = command.SpeedWordsPerMinute.Value;
                    break;
                case "set-script":
                    if (command.ScriptText is null)
                    {
                        return new ControlApiResult(false, "text is required for set-script.", CreateControlApiState());
                    }

                    // Goes through the ScriptText setter, so the current cue number is kept,
                    // clamped to the new script.
                    ScriptText = command.ScriptText;
                    break;
                default:
                    // Actions are matched exactly as written, so "Play" in capitals is reported as
                    // unknown.
                    return new ControlApiResult(false, "Unknown action.", CreateControlApiState());
            }

            return new ControlApiResult(true, null, CreateControlApiState());
        });
    }

    /// <summary>
    /// Builds the anonymous object the control API returns as state. Its property names are the
    /// field names clients see.
    /// </summary>
    private object CreateControlApiState()
    {
        return new
        {
            app = "LorneRia",
            version = AppVersion,
            endpoint = LocalApiEndpoint,
            runState = RunStateText,
            currentSegmentIndex = CurrentSegmentIndex,
            segmentCount = Segments.Count,
            progress = SegmentCountText,
            currentText = CurrentOutputText,
            nextText = NextOutputText,
            previousText = PreviousOutputText,
            promptSpeedWordsPerMinute = PromptSpeedWordsPerMinute,
            speedText = SpeedText,
            licensed = IsLicensed,
            licenseStatus = LicenseStatus,
            autoFollowEnabled = AutoFollowEnabled,
            syncRole = SyncRoleText
        };
    }

    private void SetCurrentSegmentIndex(int index)
    {
        CurrentSegmentIndex = index;
    }

    private void SetCurrentSegmentWordIndex(int wordIndex, bool broadcast = true)
    {
        var prompterLine = PrompterLines.ElementAtOrDefault(CurrentSegmentIndex);
        // The word position can equal WordCount, which means the whole line has been read. With no
        // line at the current cue it becomes 0.
        var clamped = prompterLine is null ? 0 : Math.Clamp(wordIndex, 0, prompterLine.WordCount);
        if (_currentSegmentWordIndex == clamped)
        {
            return;
        }

        _currentSegmentWordIndex = clamped;
        // A positive word position with follow on anchors the follower estimate at this fresh
        // spot. The reset to 0 on a cue change never creates an anchor.
        if (AutoFollowEnabled && clamped > 0)
        {
            UpdateFollowerProgressAnchor();
        }
        OnPropertyChanged(nameof(CurrentSegmentWordIndex));
        OnPropertyChanged(nameof(CurrentReadingProgressFraction));
        OnPropertyChanged(nameof(PrompterLayoutVersionText));
        if (broadcast)
        {
            PersistAndBroadcast();
        }
    }

    /// <summary>
    /// Every 200 ms it stops itself under the same conditions UpdateAutoAdvanceTimer checks.
    /// Otherwise it waits for the deadline. At the deadline on the last cue it pauses instead of
    /// advancing. Advancing goes through the cue setter, which schedules the next cue.
    /// </summary>
    private void OnAutoAdvanceTimerTick(object? sender, EventArgs e)
    {
        if (RunState != PrompterRunState.Running || SyncRole == SyncRole.Backup || (AutoFollowEnabled && HasCurrentFollowerProgressAnchor()) || Segments.Count == 0)
        {
            _autoAdvanceTimer.Stop();
            return;
        }

        if (DateTimeOffset.UtcNow < _nextAutoAdvanceAt)
        {
            return;
        }

        if (CurrentSegmentIndex >= Segments.Count - 1)
        {
            RunState = PrompterRunState.Paused;
            return;
        }

        SetCurrentSegmentIndex(CurrentSegmentIndex + 1);
    }

    private void UpdateAutoAdvanceTimer(bool resetSchedule)
    {
        if (RunState != PrompterRunState.Running || SyncRole == SyncRole.Backup || (AutoFollowEnabled && HasCurrentFollowerProgressAnchor()) || Segments.Count == 0)
        {
            _autoAdvanceTimer.Stop();
            return;
        }

        // A false resetSchedule keeps the running deadline, unless none has been set yet.
        if (resetSchedule || _nextAutoAdvanceAt == DateTimeOffset.MinValue)
        {
            ScheduleNextAutoAdvance();
        }

        // Starts the timer only when it is stopped, so repeated calls never restart its 200 ms
        // interval.
        if (!_autoAdvanceTimer.IsEnabled)
        {
            _autoAdvanceTimer.Start();
        }
    }

    private void ScheduleNextAutoAdvance()
    {
        // Outside Running, or with no segments, every timing value is cleared, so timed progress
        // falls back to word progress.
        if (RunState != PrompterRunState.Running || Segments.Count == 0)
        {
            _nextAutoAdvanceAt = DateTimeOffset.MinValue;
            _currentCueStartedAt = DateTimeOffset.MinValue;
            _currentCueDuration = TimeSpan.Zero;
            OnPropertyChanged(nameof(CurrentReadingProgressFraction));
            return;
        }

        var now = DateTimeOffset.UtcNow;
        _currentCueStartedAt = now;
        _currentCueDuration = GetCurrentCueDuration();
        // A backup or an anchored cue still records start and duration for progress display, but
        // gets no deadline, so the timer never advances it.
        _nextAutoAdvanceAt = SyncRole == SyncRole.Backup || (AutoFollowEnabled && HasCurrentFollowerProgressAnchor())
            ? DateTimeOffset.MinValue
            : now + _currentCueDuration;
        OnPropertyChanged(nameof(CurrentReadingProgressFraction));
    }

    /// <summary>
    /// Keeps the share of the cue already read when speed changes. Example: 12 words at 145 wpm
    /// last 4.97 s, and 40% of that is read. At 200 wpm the cue lasts 3.6 s, its start is moved
    /// 1.44 s into the past, and the deadline becomes now + 2.16 s.
    /// </summary>
    private void RescheduleCurrentCueAfterSpeedChange(double preservedProgress)
    {
        if (RunState != PrompterRunState.Running || Segments.Count == 0)
        {
            ScheduleNextAutoAdvance();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // The ceiling of 0.995 leaves some of the cue to play, and the 0.05 s floor below keeps
        // the deadline in the future.
        var clampedProgress = Math.Clamp(preservedProgress, 0, ProgressSpeedChangeCeiling);
        _currentCueDuration = GetCurrentCueDuration();
        _currentCueStartedAt = now - TimeSpan.FromSeconds(_currentCueDuration.TotalSeconds * clampedProgress);
        _nextAutoAdvanceAt = SyncRole == SyncRole.Backup || (AutoFollowEnabled && HasCurrentFollowerProgressAnchor())
            ? DateTimeOffset.MinValue
            : now + TimeSpan.FromSeconds(Math.Max(0.05, _currentCueDuration.TotalSeconds * (1 - clampedProgress)));
        OnPropertyChanged(nameof(CurrentReadingProgressFraction));
    }

    /// <summary>
    /// Cue length in seconds is words × 60 / wpm. Example: 12 words at 145 wpm gives
    /// 12 × 60 / 145 ≈ 4.97 s. A 2-word cue gives about 0.83 s and is raised to the 1.35 s floor.
    /// Empty text still counts as one word.
    /// </summary>
    private TimeSpan GetCurrentCueDuration()
    {
        var words = Math.Max(1, CountWords(CurrentOutputText));
        var seconds = words * SecondsPerMinute / PromptSpeedWordsPerMinute;
        return TimeSpan.FromSeconds(Math.Max(MinimumCueDuration.TotalSeconds, seconds));
    }

    private double GetCurrentWordProgressFraction()
    {
        // Word 3 of a 12-word line gives 0.25. A missing line or a line without words gives 0.
        var prompterLine = CurrentPrompterLine;
        if (prompterLine is null || prompterLine.WordCount <= 0)
        {
            return 0;
        }

        return Math.Clamp(CurrentSegmentWordIndex / (double)prompterLine.WordCount, 0, 1);
    }

    private double GetTimedReadingProgressFraction(double fallbackProgress)
    {
        if (RunState != PrompterRunState.Running || _currentCueStartedAt == DateTimeOffset.MinValue || _currentCueDuration <= TimeSpan.Zero)
        {
            return fallbackProgress;
        }

        // Example: 2.5 s into a 5 s cue gives 0.5. The value stays at 1 once the cue's time has
        // passed.
        var elapsed = DateTimeOffset.UtcNow - _currentCueStartedAt;
        return Math.Clamp(elapsed.TotalSeconds / _currentCueDuration.TotalSeconds, 0, 1);
    }

    private bool HasCurrentFollowerProgressAnchor()
    {
        // An anchor counts only on the cue where it was taken. Moving to any other cue leaves the
        // current cue unanchored until speech advances a word there.
        return _lastFollowerProgressAt != DateTimeOffset.MinValue
            && _lastFollowerProgressSegmentIndex == CurrentSegmentIndex;
    }

    /// <summary>
    /// Extrapolates from the last heard position at the current speed. The lead over the anchor is
    /// capped at 0.22, and the result is never below word progress.
    /// </summary>
    private double GetFollowerReadingProgressFraction(double wordProgress)
    {
        if (RunState != PrompterRunState.Running
            || _lastFollowerProgressAt == DateTimeOffset.MinValue
            || _lastFollowerProgressSegmentIndex != CurrentSegmentIndex)
        {
            return wordProgress;
        }

        var prompterLine = CurrentPrompterLine;
        if (prompterLine is null || prompterLine.WordCount <= 0)
        {
            return wordProgress;
        }

        // Example: anchor 0.5 on a 20-word cue, 3 s later at 145 wpm. That is 7.25 words, or
        // 0.3625 of the cue, giving 0.8625, which the lead limit cuts to 0.72.
        var elapsed = Math.Max(0, (DateTimeOffset.UtcNow - _lastFollowerProgressAt).TotalSeconds);
        var estimatedWords = elapsed * PromptSpeedWordsPerMinute / SecondsPerMinute;
        var estimatedFraction = _lastFollowerProgressFraction + (estimatedWords / prompterLine.WordCount);
        estimatedFraction = Math.Min(estimatedFraction, _lastFollowerProgressFraction + FollowerProgressLeadLimit);
        return Math.Clamp(Math.Max(wordProgress, estimatedFraction), 0, 1);
    }

    private void UpdateFollowerProgressAnchor()
    {
        _lastFollowerProgressSegmentIndex = CurrentSegmentIndex;
        _lastFollowerProgressFraction = GetCurrentWordProgressFraction();
        _lastFollowerProgressAt = DateTimeOffset.UtcNow;
    }

    private static int CountWords(string text)
    {
        // Splits only on space, tab, CR and LF. Empty or whitespace-only text counts as 0 words.
        return text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static double NormalizePromptSpeed(double wordsPerMinute)
    {
        // NaN, zero, negative and negative infinite values become 145. Positive infinity passes on
        // and is clamped to 260.
        if (double.IsNaN(wordsPerMinute) || wordsPerMinute <= 0)
        {
            return DefaultPromptSpeedWordsPerMinute;
        }

        // Rounds to the nearest 10 and clamps to 60–260. For example, 153 gives 150, 25 gives 30
        // and then 60, and 400 gives 260.
        return Math.Clamp(Math.Round(wordsPerMinute / PromptSpeedStep) * PromptSpeedStep, MinimumPromptSpeedWordsPerMinute, MaximumPromptSpeedWordsPerMinute);
    }

    private static double NormalizeDisplayFontSize(double fontSize, double minimum, double maximum, int fallback)
    {
        if (double.IsNaN(fontSize) || double.IsInfinity(fontSize) || fontSize <= 0)
        {
            return fallback;
        }

        // Rounds to a whole size before clamping, so 80.6 becomes 81 and an output size of 200
        // becomes 168.
        return Math.Clamp(Math.Round(fontSize), minimum, maximum);
    }

    private static double NormalizeScale(double scale, double minimum, double maximum, double fallback)
    {
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
        {
            return fallback;
        }

        // Rounds to two decimals, then clamps. For example, 1.234 becomes 1.23, 2 becomes 1.65 and
        // 0.3 becomes 0.55.
        return Math.Clamp(Math.Round(scale, 2), minimum, maximum);
    }

    private static PrompterReadLinePlacement NormalizeReadLinePlacement(PrompterReadLinePlacement placement)
    {
        // The argument is ignored, so every stored or received placement becomes Center.
        return PrompterReadLinePlacement.Center;
    }

    private static string ResolveAppVersion()
    {
        // Prefers the assembly's informational version string. Otherwise it uses the three-part
        // assembly version, such as 1.2.3, or "dev" when neither exists. The result is computed
        // once into the static AppVersion.
        var informationalVersion = typeof(MainViewModel).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return informationalVersion;
        }

        return typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "dev";
    }

    private double ScaleOutputHeader(double value)
    {
        // Scales and rounds to one decimal. At scale 1.23, a padding of 42 gives 51.66, which
        // rounds to 51.7.
        return Math.Round(value * OutputHeaderScale, 1);
    }

    private void OpenOutput()
    {
        _outputDisplayService.OpenOutput();
        DisplayStatus = "Output window open.";
    }

    private void SendToDisplay()
    {
        // One refresh is tried when nothing is selected. If still no monitor is found, only the
        // status changes.
        if (SelectedMonitor is null)
        {
            RefreshDisplays();
        }

        if (SelectedMonitor is null)
        {
            DisplayStatus = "No output display found.";
            return;
        }

        _outputDisplayService.SendToMonitor(SelectedMonitor);
        DisplayStatus = "Sent to " + SelectedMonitor.DisplayName + ".";
    }

    private void RefreshDisplays(string? preferredId = null)
    {
        // The preferred id is captured before the list is cleared, so it survives the rebuild.
        // Matching ignores case, then falls back to the first non-primary monitor, then to the
        // first monitor.
        var currentId = preferredId ?? SelectedMonitor?.Id;
        Monitors.Clear();
        foreach (var monitor in _outputDisplayService.GetMonitors())
        {
            Monitors.Add(monitor);
        }

        SelectedMonitor = Monitors.FirstOrDefault(monitor => string.Equals(monitor.Id, currentId, StringComparison.OrdinalIgnoreCase))
            ?? Monitors.FirstOrDefault(monitor => !monitor.IsPrimary)
            ?? Monitors.FirstOrDefault();

        DisplayStatus = Monitors.Count == 0
            ? "No displays found."
            : $"Displays refreshed: {Monitors.Count}.";
    }

    private async Task RefreshAudioDevicesAsync(string? preferredId = null)
    {
        var currentId = preferredId ?? SelectedAudioDevice?.Id;
        // Devices are listed asynchronously, and the collection is then rebuilt on the UI thread.
        // The saved id is preferred, and the first device is the fallback.
        var devices = await _audioInputService.GetInputDevicesAsync();
        Dispatch(() =>
        {
            AudioDevices.Clear();
            foreach (var device in devices)
            {
                AudioDevices.Add(device);
            }

            SelectedAudioDevice = AudioDevices.FirstOrDefault(device => string.Equals(device.Id, currentId, StringComparison.OrdinalIgnoreCase))
                ?? AudioDevices.FirstOrDefault();
            AudioStatus = AudioDevices.Count == 0
                ? "No audio inputs found."
                : $"Audio inputs refreshed: {AudioDevices.Count}.";
        });
    }

    private async Task StartAudioAsync()
    {
        if (SelectedAudioDevice is null)
        {
            AudioStatus = "Select an audio input first.";
            return;
        }

        // Starting capture changes the follower's status only when follow is already on.
        await _audioInputService.StartAsync(SelectedAudioDevice);
        if (AutoFollowEnabled)
        {
            AutoFollowStatus = "Local follower armed. Speech recognizer can now feed recognized text.";
        }
    }

    private async Task StopAudioAsync()
    {
        await _audioInputService.StopAsync();
    }

    private async Task SaveScriptAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save LorneRia Script",
            Filter = "Text script (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "LorneRia Script.txt"
        };

        if (dialog.ShowDialog() == true)
        {
            await File.WriteAllTextAsync(dialog.FileName, ScriptText);
        }
    }

    private async Task LoadScriptAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Load LorneRia Script",
            Filter = "Script files (*.txt;*.md)|*.txt;*.md|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            var text = await File.ReadAllTextAsync(dialog.FileName);
            // The setter keeps the old cue number, so the next line moves the prompter to cue 0
            // explicitly. That also happens when the loaded text equals the current script.
            ScriptText = text;
            SetCurrentSegmentIndex(0);
        }
    }

    private void NewScript()
    {
        // Clearing the script and jumping to cue 0 leaves an empty prompter with index 0.
        ScriptText = string.Empty;
        SetCurrentSegmentIndex(0);
    }

    private async Task SaveBrandingFileAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save LorneRia Branding",
            Filter = "LorneRia branding (*.cuelinxbranding)|*.cuelinxbranding|JSON files (*.json)|*.json",
            FileName = AppName + ".cuelinxbranding"
        };

        if (dialog.ShowDialog() == true)
        {
            var branding = CreateBranding();
            // Writes the current branding as indented JSON. LoadBrandingFileAsync reads the same
            // shape.
            await File.WriteAllTextAsync(dialog.FileName, JsonSerializer.Serialize(branding, JsonOptions));
        }
    }

    private async Task LoadBrandingFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Load LorneRia Branding",
            Filter = "LorneRia branding (*.cuelinxbranding;*.elcbranding;*.json)|*.cuelinxbranding;*.elcbranding;*.json|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            var json = await File.ReadAllTextAsync(dialog.FileName);
            var branding = JsonSerializer.Deserialize<BrandingSettings>(json, JsonOptions);
            // A file that deserializes to null changes nothing. Otherwise the branding is applied
            // and then saved and broadcast in one step.
            if (branding is not null)
            {
                AssignBranding(branding);
                PersistAndBroadcast();
            }
        }
    }

    private Task BrowseLogoAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select LorneRia Logo",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            // A path is stored only when the dialog is confirmed, and cancelling leaves the logo
            // unchanged.
            LogoPath = dialog.FileName;
        }

        return Task.CompletedTask;
    }

    private async Task StartPrimaryHostAsync()
    {
        // The role is set before the host starts, so the role check in PersistAndBroadcast passes
        // once the host is running. An initial snapshot is sent right after the start.
        SyncRole = SyncRole.Primary;
        await _syncHost.StartAsync(SyncPort);
        await BroadcastSnapshotAsync();
    }

    private async Task ConnectBackupAsync()
    {
        // The role is set before connecting, so the local timer stops even while the connection is
        // still being made.
        SyncRole = SyncRole.Backup;
        await _syncClient.ConnectAsync(BackupHost, SyncPort);
    }

    private void StopSync()
    {
        // Both directions are shut down whichever role was active, then the machine returns to
        // standalone.
        _syncHost.Stop();
        _syncClient.Disconnect();
        SyncRole = SyncRole.Standalone;
        SyncStatus = "Standalone.";
    }

    private void ProcessRecognizedSpeech()
    {
        ProcessSpeechPosition();
    }

    /// <summary>
    /// Matches heard text against the script from the current cue. A match behind the current cue
    /// is only reported, so speech never moves the prompter backward. A forward match jumps cues,
    /// and the word position never decreases within a cue. Final results always broadcast; interim
    /// ones at most every 240 ms.
    /// </summary>
    private void ProcessSpeechPosition(string? liveText = null, bool isInterim = false)
    {
        if (!AutoFollowEnabled)
        {
            AutoFollowStatus = "Enable local AI follow first.";
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var matchText = BuildRecognitionMatchText(liveText);
        var match = _scriptFollowerService.Match(Segments, CurrentSegmentIndex, matchText);
        if (match is null)
        {
            SetFollowerStatus("Listening. No confident script position yet.", isInterim, now);
            return;
        }

        if (match.SegmentIndex < CurrentSegmentIndex)
        {
            SetFollowerStatus($"Heard previous cue context ({match.Score:P0}).", isInterim, now);
            return;
        }

        if (match.SegmentIndex != CurrentSegmentIndex)
        {
            SetCurrentSegmentIndex(match.SegmentIndex);
        }

        var shouldBroadcast = !isInterim || now - _lastFollowerBroadcastAt >= MinimumFollowerBroadcastInterval;
        // After a cue jump the word position is 0, so it takes the matched word. Within a cue, a
        // lower matched word is ignored.
        SetCurrentSegmentWordIndex(Math.Max(CurrentSegmentWordIndex, match.WordIndex), shouldBroadcast);
        if (shouldBroadcast)
        {
            _lastFollowerBroadcastAt = now;
        }

        SetFollowerStatus(
            $"Live tracking cue {match.SegmentIndex + 1}, word {Math.Min(match.WordIndex, match.WordCount)}/{match.WordCount} ({match.Score:P0}).",
            isInterim,
            now);
    }

    /// <summary>
    /// Joins the buffered final words and any live hypothesis. When both are empty, it falls back
    /// to RecognizedSpeechText, which the manual process command relies on.
    /// </summary>
    private string BuildRecognitionMatchText(string? liveText)
    {
        var parts = new List<string>();
        if (_recognitionBufferWords.Count > 0)
        {
            parts.Add(string.Join(' ', _recognitionBufferWords));
        }

        if (!string.IsNullOrWhiteSpace(liveText))
        {
            parts.Add(liveText);
        }

        return parts.Count == 0 ? RecognizedSpeechText : string.Join(' ', parts);
    }

    private void SetFollowerStatus(string status, bool isInterim, DateTimeOffset now)
    {
        // Interim status updates within 280 ms of the last one are dropped. Final results always
        // update the status.
        if (isInterim && now - _lastFollowerStatusAt < MinimumFollowerStatusInterval)
        {
            return;
        }

        AutoFollowStatus = status;
        _lastFollowerStatusAt = now;
    }

    /// <summary>
    /// Turns follow on and clears buffered speech, so earlier words cannot match the new session.
    /// The throttle times are reset so the first result is handled at once. Whisper is tried first
    /// and Windows speech second; if neither runs, follow is turned off again.
    /// </summary>
    private async Task StartLocalAiAsync()
    {
        AutoFollowEnabled = true;
        _recognitionBufferWords.Clear();
        _liveHypothesisText = string.Empty;
        _lastProcessedHypothesisText = string.Empty;
        _lastHypothesisProcessedAt = DateTimeOffset.MinValue;
        _lastFollowerBroadcastAt = DateTimeOffset.MinValue;
        _lastFollowerStatusAt = DateTimeOffset.MinValue;
        RecognizedSpeechText = string.Empty;

        await _whisperFollowerInput.StartAsync(SelectedAudioDevice);
        if (_whisperFollowerInput.IsRunning)
        {
            return;
        }

        AutoFollowStatus = "Whisper unavailable. Falling back to Windows speech follower.";
        await _speechFollowerInput.StartAsync();
        if (!_speechFollowerInput.IsRunning)
        {
            AutoFollowEnabled = false;
        }
    }

    private void StopLocalAi()
    {
        // Both recognizers are stopped whichever one was active. Follow is turned off last, and
        // its setter sets the idle status.
        _whisperFollowerInput.Stop();
        _speechFollowerInput.Stop();
        _recognitionBufferWords.Clear();
        _liveHypothesisText = string.Empty;
        _lastProcessedHypothesisText = string.Empty;
        AutoFollowEnabled = false;
    }

    private void OnAudioLevelChanged(object? sender, AudioLevelChangedEventArgs e)
    {
        Dispatch(() =>
        {
            AudioPeak = e.Peak;
            AudioRms = e.Rms;
        });
    }

    private void OnLocalSpeechRecognized(object? sender, string text)
    {
        // A final result feeds the word buffer and clears the hypothesis state, so the next
        // hypothesis is never skipped as a repeat of older text.
        Dispatch(() =>
        {
            AppendRecognizedSpeech(text);
            _liveHypothesisText = string.Empty;
            _lastProcessedHypothesisText = string.Empty;
            if (AutoFollowEnabled)
            {
                ProcessSpeechPosition();
            }
            else
            {
                AutoFollowStatus = "Recognized: " + text;
            }
        });
    }

    private void OnLocalSpeechHypothesized(object? sender, string text)
    {
        Dispatch(() =>
        {
            // Hypotheses are dropped while follow is off, or when normalizing leaves no text to
            // match.
            if (!AutoFollowEnabled || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var normalized = ScriptParser.NormalizeForMatching(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // Only the same normalized text arriving within 90 ms is skipped. Changed text, or the
            // same text after 90 ms, is processed.
            if (now - _lastHypothesisProcessedAt < MinimumHypothesisProcessInterval &&
                string.Equals(normalized, _lastProcessedHypothesisText, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _liveHypothesisText = text;
            _lastProcessedHypothesisText = normalized;
            _lastHypothesisProcessedAt = now;
            ProcessSpeechPosition(_liveHypothesisText, isInterim: true);
        });
    }

    private void AppendRecognizedSpeech(string text)
    {
        foreach (var word in ScriptParser.GetNormalizedWords(text))
        {
            _recognitionBufferWords.Add(word);
        }

        // Keeps the newest 80 words. For example, 75 buffered words plus 10 new ones give 85, so
        // the oldest 5 are removed.
        if (_recognitionBufferWords.Count > RecognitionBufferWordLimit)
        {
            _recognitionBufferWords.RemoveRange(0, _recognitionBufferWords.Count - RecognitionBufferWordLimit);
        }

        // The display keeps at most the last 900 characters of earlier text, with each new result
        // on its own line.
        RecognizedSpeechText = string.IsNullOrWhiteSpace(RecognizedSpeechText)
            ? text
            : TrimRecognizedSpeechDisplay(RecognizedSpeechText) + "\r\n" + text;
    }

    private static string TrimRecognizedSpeechDisplay(string text)
    {
        // Text of 1200 characters keeps only its last 900. Shorter text is returned unchanged.
        return text.Length <= 900 ? text : text[^900..];
    }

    private void OnSnapshotReceived(object? sender, PrompterSnapshot snapshot)
    {
        Dispatch(() =>
        {
            // Setters called inside this block still save, but the flag keeps them from
            // rebroadcasting.
            _isApplyingRemoteSnapshot = true;
            try
            {
                // The script is applied first so the received cue index is clamped against the new
                // segments. RunState is set before the index, so the index setter schedules
                // according to the received state.
                ScriptText = snapshot.ScriptText;
                AssignBranding(snapshot.Branding);
                _promptSpeedWordsPerMinute = NormalizePromptSpeed(snapshot.PromptSpeedWordsPerMinute);
                _readLinePlacement = NormalizeReadLinePlacement(snapshot.ReadLinePlacement);
                _outputFontSize = NormalizeDisplayFontSize(snapshot.OutputFontSize, MinimumOutputFontSize, MaximumOutputFontSize, 74);
                _previewFontSize = NormalizeDisplayFontSize(snapshot.PreviewFontSize, MinimumPreviewFontSize, MaximumPreviewFontSize, 46);
                _outputHeaderScale = NormalizeScale(snapshot.OutputHeaderScale, MinimumOutputHeaderScale, MaximumOutputHeaderScale, 1);
                _prompterVisibleLineCount = Math.Clamp(snapshot.PrompterVisibleLineCount, MinimumVisibleLineCount, MaximumVisibleLineCount);
                _mirrorOutput = snapshot.MirrorOutput;
                _showNextLine = snapshot.ShowNextLine;
                RunState = snapshot.RunState;
                SetCurrentSegmentIndex(snapshot.CurrentSegmentIndex);
                // The word position is applied without broadcast, because this state came from the
                // primary.
                SetCurrentSegmentWordIndex(snapshot.CurrentSegmentWordIndex, broadcast: false);
                RaiseAllSettingsProperties();
                SyncStatus = $"Synced from {snapshot.SourceMachine} at {snapshot.UpdatedAtUtc:HH:mm:ss}.";
            }
            finally
            {
                _isApplyingRemoteSnapshot = false;
            }

            // A full save runs after the flag is cleared, because the fields written directly
            // above produced no save of their own.
            _ = SaveSettingsAsync();
        });
    }

    private void PersistAndBroadcast(bool saveOnly = false)
    {
        // Nothing is saved or broadcast until startup settings are applied.
        if (_isInitializing)
        {
            return;
        }

        ScheduleSave();
        // Every other change is saved. Broadcasting also requires a change that is not local-only,
        // not being applied from elsewhere, the primary role and a running host.
        if (saveOnly || _isApplyingRemoteSnapshot || SyncRole != SyncRole.Primary || !_syncHost.IsRunning)
        {
            return;
        }

        _ = BroadcastSnapshotAsync();
    }

    private async Task BroadcastSnapshotAsync()
    {
        if (!_syncHost.IsRunning)
        {
            return;
        }

        await _syncHost.BroadcastAsync(CreateSnapshot());
    }

    private PrompterSnapshot CreateSnapshot()
    {
        // Every snapshot carries the full script and branding as well as position and layout, so a
        // backup can rebuild its whole state from one message.
        return new PrompterSnapshot
        {
            SourceMachine = Environment.MachineName,
            Revision = Interlocked.Increment(ref _revision),
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            ScriptText = ScriptText,
            CurrentSegmentIndex = CurrentSegmentIndex,
            CurrentSegmentWordIndex = CurrentSegmentWordIndex,
            RunState = RunState,
            PromptSpeedWordsPerMinute = PromptSpeedWordsPerMinute,
            ReadLinePlacement = _readLinePlacement,
            OutputFontSize = OutputFontSize,
            PreviewFontSize = PreviewFontSize,
            OutputHeaderScale = OutputHeaderScale,
            PrompterVisibleLineCount = PrompterVisibleLineCount,
            MirrorOutput = MirrorOutput,
            ShowNextLine = ShowNextLine,
            Branding = CreateBranding()
        };
    }

    private BrandingSettings CreateBranding()
    {
        return new BrandingSettings
        {
            AppName = AppName,
            Subtitle = Subtitle,
            LogoPath = LogoPath,
            BackgroundColor = BackgroundColor,
            HeaderColor = HeaderColor,
            PanelColor = PanelColor,
            PanelAltColor = PanelAltColor,
            TextColor = TextColor,
            MutedTextColor = MutedTextColor,
            AccentColor = AccentColor,
            OutputBackgroundColor = OutputBackgroundColor,
            OutputPanelColor = OutputPanelColor,
            OutputTextColor = OutputTextColor
        };
    }

    /// <summary>
    /// Debounces saves to 350 ms after the last change: each call cancels the previous wait. Five
    /// changes within 100 ms produce one save, about 350 ms after the fifth. The wait and the save
    /// run on the thread pool.
    /// </summary>
    private void ScheduleSave()
    {
        _saveDebounce?.Cancel();
        _saveDebounce?.Dispose();
        _saveDebounce = new CancellationTokenSource();
        var token = _saveDebounce.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(350, token);
                await SaveSettingsAsync(token);
            }
            catch (OperationCanceledException)
            {
                // A newer save request replaced this one.
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Copies every current value into the shared settings object before each write, so a save
    /// always reflects the whole present state. The token cancels only the write itself.
    /// </summary>
    private async Task SaveSettingsAsync(CancellationToken cancellationToken = default)
    {
        _settings.Branding = CreateBranding();
        _settings.License = _licenseSettings;
        _settings.ScriptText = ScriptText;
        _settings.CurrentSegmentIndex = CurrentSegmentIndex;
        _settings.PromptSpeedWordsPerMinute = PromptSpeedWordsPerMinute;
        _settings.ReadLinePlacement = ReadLinePlacement;
        _settings.OutputFontSize = OutputFontSize;
        _settings.PreviewFontSize = PreviewFontSize;
        _settings.OutputHeaderScale = OutputHeaderScale;
        _settings.PrompterVisibleLineCount = PrompterVisibleLineCount;
        _settings.MirrorOutput = MirrorOutput;
        _settings.ShowNextLine = ShowNextLine;
        _settings.SelectedAudioDeviceId = SelectedAudioDevice?.Id ?? string.Empty;
        _settings.SelectedOutputMonitorId = SelectedMonitor?.Id ?? string.Empty;
        _settings.LeftPanelCollapsed = LeftPanelCollapsed;
        _settings.RightPanelCollapsed = RightPanelCollapsed;
        _settings.AutoFollowEnabled = AutoFollowEnabled;
        _settings.BackupHost = BackupHost;
        _settings.SyncPort = SyncPort;
        await _settingsService.SaveAsync(_settings, cancellationToken);
    }

    private void RaisePromptProperties()
    {
        // Line flags are updated before any notice is raised, so bindings that react see
        // consistent current and past markers.
        RefreshLineStates();
        OnPropertyChanged(nameof(SelectedSegment));
        OnPropertyChanged(nameof(CurrentOutputText));
        OnPropertyChanged(nameof(NextOutputText));
        OnPropertyChanged(nameof(PreviousOutputText));
        OnPropertyChanged(nameof(CurrentPrompterLine));
        OnPropertyChanged(nameof(CurrentSegmentWordIndex));
        OnPropertyChanged(nameof(CurrentCueDurationSeconds));
        OnPropertyChanged(nameof(CurrentReadingProgressFraction));
        OnPropertyChanged(nameof(SegmentCountText));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(PrompterLayoutVersionText));
    }

    private void RefreshLineStates()
    {
        for (var index = 0; index < PrompterLines.Count; index++)
        {
            PrompterLines[index].IsCurrent = index == CurrentSegmentIndex;
            PrompterLines[index].IsPast = index < CurrentSegmentIndex;
        }
    }

    private void RaiseBrandingProperties()
    {
        OnPropertyChanged(nameof(AppName));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(LogoPath));
        OnPropertyChanged(nameof(BackgroundColor));
        OnPropertyChanged(nameof(HeaderColor));
        OnPropertyChanged(nameof(PanelColor));
        OnPropertyChanged(nameof(PanelAltColor));
        OnPropertyChanged(nameof(TextColor));
        OnPropertyChanged(nameof(MutedTextColor));
        OnPropertyChanged(nameof(AccentColor));
        OnPropertyChanged(nameof(OutputBackgroundColor));
        OnPropertyChanged(nameof(OutputPanelColor));
        OnPropertyChanged(nameof(OutputTextColor));
        OnPropertyChanged(nameof(AppWindowTitle));
        OnPropertyChanged(nameof(LogoVisibility));
        OnPropertyChanged(nameof(LogoFallbackVisibility));
        RaiseBrushProperties();
    }

    private void RaiseBrushProperties()
    {
        OnPropertyChanged(nameof(AppBackgroundBrush));
        OnPropertyChanged(nameof(HeaderBrush));
        OnPropertyChanged(nameof(PanelBrush));
        OnPropertyChanged(nameof(PanelAltBrush));
        OnPropertyChanged(nameof(AppTextBrush));
        OnPropertyChanged(nameof(MutedTextBrush));
        OnPropertyChanged(nameof(AccentBrush));
        OnPropertyChanged(nameof(OutputBackgroundBrush));
        OnPropertyChanged(nameof(OutputPanelBrush));
        OnPropertyChanged(nameof(OutputTextBrush));
    }

    private void RaiseOutputHeaderProperties()
    {
        OnPropertyChanged(nameof(OutputHeaderPadding));
        OnPropertyChanged(nameof(OutputHeaderLogoWidth));
        OnPropertyChanged(nameof(OutputHeaderLogoHeight));
        OnPropertyChanged(nameof(OutputHeaderLogoMargin));
        OnPropertyChanged(nameof(OutputHeaderTitleFontSize));
        OnPropertyChanged(nameof(OutputHeaderSubtitleFontSize));
        OnPropertyChanged(nameof(OutputHeaderCounterFontSize));
    }

    /// <summary>
    /// Used after bulk field writes that bypass setters, so every bound value reads again at once.
    /// </summary>
    private void RaiseAllSettingsProperties()
    {
        OnPropertyChanged(nameof(ScriptText));
        OnPropertyChanged(nameof(PromptSpeedWordsPerMinute));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(CurrentCueDurationSeconds));
        OnPropertyChanged(nameof(CurrentReadingProgressFraction));
        OnPropertyChanged(nameof(ReadLinePlacement));
        OnPropertyChanged(nameof(PrompterReadZoneHeight));
        OnPropertyChanged(nameof(PrompterReadZoneMargin));
        OnPropertyChanged(nameof(PrompterReadZoneVerticalAlignment));
        OnPropertyChanged(nameof(OutputRasterWidth));
        OnPropertyChanged(nameof(OutputRasterHeight));
        OnPropertyChanged(nameof(OutputRasterText));
        OnPropertyChanged(nameof(OutputFontSize));
        OnPropertyChanged(nameof(PreviewFontSize));
        OnPropertyChanged(nameof(OutputHeaderScale));
        OnPropertyChanged(nameof(PrompterVisibleLineCount));
        OnPropertyChanged(nameof(PrompterLineMaxViewportHeightFraction));
        OnPropertyChanged(nameof(MirrorOutput));
        OnPropertyChanged(nameof(OutputScaleX));
        OnPropertyChanged(nameof(ShowNextLine));
        OnPropertyChanged(nameof(LeftPanelCollapsed));
        OnPropertyChanged(nameof(RightPanelCollapsed));
        OnPropertyChanged(nameof(LeftPanelWidth));
        OnPropertyChanged(nameof(RightPanelWidth));
        OnPropertyChanged(nameof(LeftPanelContentVisibility));
        OnPropertyChanged(nameof(RightPanelContentVisibility));
        OnPropertyChanged(nameof(LeftPanelCollapsedVisibility));
        OnPropertyChanged(nameof(RightPanelCollapsedVisibility));
        OnPropertyChanged(nameof(AutoFollowEnabled));
        OnPropertyChanged(nameof(BackupHost));
        OnPropertyChanged(nameof(SyncPort));
        OnPropertyChanged(nameof(RunState));
        OnPropertyChanged(nameof(RunStateText));
        OnPropertyChanged(nameof(PlayPauseButtonText));
        OnPropertyChanged(nameof(AppVersionText));
        OnPropertyChanged(nameof(LocalApiStatus));
        OnPropertyChanged(nameof(LocalApiEndpoint));
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(LicenseKeyInput));
        OnPropertyChanged(nameof(MachineId));
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(LicenseOverlayVisibility));
        OnPropertyChanged(nameof(IsLicenseBusy));
        OnPropertyChanged(nameof(LicenseBusyVisibility));
        RaiseOutputHeaderProperties();
        RaisePromptProperties();
        RaiseBrandingProperties();
    }

    private static Brush BrushFromHex(string hex, string fallback)
    {
        // Any value the converter rejects, including null or malformed strings, falls back to the
        // default color.
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(hex)!;
        }
        catch
        {
            return (Brush)new BrushConverter().ConvertFromString(fallback)!;
        }
    }

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or when the caller is already
    /// on its thread. Otherwise it blocks the caller until the UI thread has run the action.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    /// <summary>
    /// Same routing as Dispatch, but returns the action's result to the calling thread.
    /// </summary>
    private static T Dispatch<T>(Func<T> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(action);
        }

        return action();
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly TimeSpan AutoAdvanceTickInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Floor for a cue's timed length, so very short cues still stay on screen for 1.35 s.
    /// </summary>
    private static readonly TimeSpan MinimumCueDuration = TimeSpan.FromSeconds(1.35);
    private static readonly TimeSpan MinimumHypothesisProcessInterval = TimeSpan.FromMilliseconds(90);
    private static readonly TimeSpan MinimumFollowerBroadcastInterval = TimeSpan.FromMilliseconds(240);
    private static readonly TimeSpan MinimumFollowerStatusInterval = TimeSpan.FromMilliseconds(280);
    private static readonly string AppVersion = ResolveAppVersion();
    private const double DefaultPromptSpeedWordsPerMinute = 145;
    private const double MinimumPromptSpeedWordsPerMinute = 60;
    private const double MaximumPromptSpeedWordsPerMinute = 260;
    private const double PromptSpeedStep = 10;
    private const double SecondsPerMinute = 60;
    private const int DefaultControlApiPort = 52910;
    private const double MinimumOutputFontSize = 36;
    private const double MaximumOutputFontSize = 168;
    private const double MinimumPreviewFontSize = 20;
    private const double MaximumPreviewFontSize = 112;
    private const double MinimumOutputHeaderScale = 0.55;
    private const double MaximumOutputHeaderScale = 1.65;
    private const int MinimumVisibleLineCount = 1;
    private const int MaximumVisibleLineCount = 8;
    private const int RecognitionBufferWordLimit = 80;
    /// <summary>
    /// Most the follower estimate may run ahead of the last heard position, as a share of the cue.
    /// </summary>
    private const double FollowerProgressLeadLimit = 0.22;
    /// <summary>
    /// Highest share of a cue kept across a speed change, so some time always remains before the
    /// next cue.
    /// </summary>
    private const double ProgressSpeedChangeCeiling = 0.995;
}
