/*
 * Drives a teleprompter preview list from a MainViewModel: view-model property changes, keyboard
 * shortcuts and mouse drags all end up scrolling PrompterPreviewList through PrompterScrollHelper.
 * A 16 ms dispatcher timer moves the list continuously while rolling is active, meaning running,
 * or auto-follow on and not paused. Manual scrolls from the arrow keys or a drag go to the view
 * model first. They come back as a ManualScrollRequestId change, which scrolls by pixels and then
 * queues one background rebase that picks the segment nearest the read zone. On close the view
 * model is flushed synchronously and then disposed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorneRia.App.Models;
using LorneRia.App.ViewModels;
using LorneRia.App.Views;

namespace LorneRia.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serves as the DataContext and is owned by the window, which disposes it on close.
        /// </summary>
        private readonly MainViewModel _viewModel = new MainViewModel();
        /// <summary>
        /// Ticks about once per 60 Hz frame, and runs only while rolling is active.
        /// </summary>
        private readonly DispatcherTimer _rollingScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        /// <summary>
        /// Null means the next tick only records the time, so a gap spent stopped or paused is
        /// never counted as scroll time.
        /// </summary>
        private DateTimeOffset? _lastScrollTickAt;
        private bool _isPrompterDragActive;
        /// <summary>
        /// Folds a burst of manual scroll requests, such as a drag's many moves, into a single
        /// queued rebase.
        /// </summary>
        private bool _isManualScrollRebaseScheduled;
        private Point _lastPrompterDragPoint;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            PreviewKeyDown += OnPreviewKeyDown;
            PrompterPreviewList.PreviewMouseLeftButtonDown += OnPrompterPreviewMouseLeftButtonDown;
            PrompterPreviewList.PreviewMouseMove += OnPrompterPreviewMouseMove;
            PrompterPreviewList.PreviewMouseLeftButtonUp += OnPrompterPreviewMouseLeftButtonUp;
            PrompterPreviewList.LostMouseCapture += OnPrompterPreviewLostMouseCapture;
            _rollingScrollTimer.Tick += OnRollingScrollTimerTick;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// The flush runs on the pool, as the debounced save does, so waiting for it here cannot
        /// deadlock the UI thread.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            Task.Run(_viewModel.FlushAsync).GetAwaiter().GetResult();
            // Runs only after the blocking flush has returned, so the flush never works on a
            // disposed view model.
            _viewModel.Dispose();
        }

        /// <summary>
        /// The order of checks matters. Run-state and auto-follow changes restart the timer, and a
        /// manual scroll request does the real pixel scroll. Anchor changes are dropped during a
        /// rebase and while rolling, when the timer moves the list. By the last line rolling is
        /// known to be inactive, so its final argument is always true.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RunState")
            {
                _lastScrollTickAt = null;
                UpdateRollingScrollTimer();
                return;
            }

            if (e.PropertyName == "AutoFollowEnabled")
            {
                _lastScrollTickAt = null;
                UpdateRollingScrollTimer();
                // When auto-follow has just made rolling active, the list is placed once at the
                // reading position before the timer takes over.
                if (IsRollingPrompterActive())
                {
                    PrompterScrollHelper.ScrollReadingPositionIntoReadZone(PrompterPreviewList, _viewModel.CurrentReadingProgressFraction, false);
                }

                return;
            }

            if (e.PropertyName == "ManualScrollRequestId")
            {
                // The delta is read from the view model, which publishes it alongside the request
                // id.
                PrompterScrollHelper.ScrollByPixels(PrompterPreviewList, _viewModel.ManualScrollDeltaPixels);
                ScheduleManualScrollRebase();
                return;
            }

            // While the view model rebases from a manual scroll, its anchor changes follow where
            // the user scrolled, and snapping here would pull the list away from that place.
            if (_viewModel.IsManualScrollRebasing && IsPrompterAnchorProperty(e.PropertyName))
            {
                return;
            }

            if (IsRollingPrompterActive() && IsPrompterAnchorProperty(e.PropertyName))
            {
                return;
            }

            if (!IsPrompterAnchorProperty(e.PropertyName))
            {
                return;
            }

            PrompterScrollHelper.ScrollReadingPositionIntoReadZone(PrompterPreviewList, _viewModel.CurrentReadingProgressFraction, !IsRollingPrompterActive());
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Placement waits for Loaded because the list has no layout to scroll before then.
            PrompterScrollHelper.ScrollReadingPositionIntoReadZone(PrompterPreviewList, _viewModel.CurrentReadingProgressFraction, false);
            UpdateRollingScrollTimer();
        }

        private void OnRollingScrollTimerTick(object sender, EventArgs e)
        {
            if (!IsRollingPrompterActive())
            {
                _lastScrollTickAt = null;
                _rollingScrollTimer.Stop();
                return;
            }

            var now = DateTimeOffset.UtcNow;
            if (!_lastScrollTickAt.HasValue)
            {
                _lastScrollTickAt = now;
                return;
            }

            // Caps a tick at 0.12 s. If the UI thread stalls for 0.5 s, the list advances as if
            // 0.12 s passed, and a clock step backwards yields 0.
            var elapsedSeconds = Math.Clamp((now - _lastScrollTickAt.Value).TotalSeconds, 0d, 0.12);
            _lastScrollTickAt = now;

            // Timed mode advances from words per minute and cue duration, while the other mode
            // eases the list toward the reading position.
            if (_viewModel.UseTimedRollingScroll)
            {
                PrompterScrollHelper.ScrollAtReadingSpeed(PrompterPreviewList, _viewModel.CurrentReadingProgressFraction, _viewModel.PromptSpeedWordsPerMinute, _viewModel.CurrentCueDurationSeconds, elapsedSeconds);
                return;
            }

            PrompterScrollHelper.ScrollTowardReadingPosition(PrompterPreviewList, _viewModel.CurrentReadingProgressFraction, elapsedSeconds);
        }

        private void UpdateRollingScrollTimer()
        {
            if (IsRollingPrompterActive())
            {
                // Start is skipped when the timer is already running.
                if (!_rollingScrollTimer.IsEnabled)
                {
                    _rollingScrollTimer.Start();
                }
            }
            else
            {
                _rollingScrollTimer.Stop();
                _lastScrollTickAt = null;
            }
        }

        /// <summary>
        /// For example, auto-follow on with any run state other than Paused counts as rolling, even
        /// when not running.
        /// </summary>
        private bool IsRollingPrompterActive()
        {
            return _viewModel.RunState == PrompterRunState.Running
                || (_viewModel.AutoFollowEnabled && _viewModel.RunState != PrompterRunState.Paused);
        }

        /// <summary>
        /// The names are matched as plain strings, so renaming a view-model property silently stops
        /// these triggers.
        /// </summary>
        private static bool IsPrompterAnchorProperty(string propertyName)
        {
            return propertyName == "CurrentPrompterLine"
                || propertyName == "CurrentReadingProgressFraction"
                || propertyName == "PrompterLayoutVersionText";
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Leaves keys alone while focus is inside a text box or combo box, so typing a space
            // or an arrow edits text instead of steering playback.
            if (IsTextEditingContext())
            {
                return;
            }

            if (!_viewModel.IsLicensed)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
            // combinations map to the same actions. Keys not listed here stay unhandled.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.Space:
                    _viewModel.TogglePlayPauseCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Up:
                    _viewModel.RequestManualScroll(-_viewModel.ManualScrollStepPixels);
                    e.Handled = true;
                    break;
                case Key.Down:
                    _viewModel.RequestManualScroll(_viewModel.ManualScrollStepPixels);
                    e.Handled = true;
                    break;
                case Key.Right:
                    _viewModel.SpeedUpPromptCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Left:
                    _viewModel.SlowDownPromptCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F5:
                    _viewModel.SendToDisplayCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// While running, playback decides the current segment, so a manual scroll does not rebase
        /// it. A negative index means no segment was found, and the segment is left unchanged.
        /// </summary>
        private void RebaseCurrentSegmentFromManualScroll()
        {
            if (_viewModel.RunState == PrompterRunState.Running)
            {
                return;
            }

            var segmentIndex = PrompterScrollHelper.FindSegmentIndexNearestReadZone(PrompterPreviewList);
            if (segmentIndex >= 0)
            {
                _viewModel.SetCurrentSegmentFromManualScroll(segmentIndex);
            }
        }

        private void ScheduleManualScrollRebase()
        {
            // Running is checked again in the rebase itself, because playback may start before the
            // queued action runs.
            if (_viewModel.RunState == PrompterRunState.Running || _isManualScrollRebaseScheduled)
            {
                return;
            }

            _isManualScrollRebaseScheduled = true;
            // Background priority runs after layout and render, so the segment search sees the
            // list already scrolled to its new offset.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _isManualScrollRebaseScheduled = false;
                RebaseCurrentSegmentFromManualScroll();
            }), DispatcherPriority.Background);
        }

        private void OnPrompterPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isPrompterDragActive = true;
            _lastPrompterDragPoint = e.GetPosition(PrompterPreviewList);
            // Capture keeps move and button-up events coming when the pointer leaves the list, and
            // Handled stops the list's own click handling.
            PrompterPreviewList.CaptureMouse();
            e.Handled = true;
        }

        private void OnPrompterPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPrompterDragActive || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = e.GetPosition(PrompterPreviewList);
            // Dragging upward gives a positive delta. For example, moving from Y 200 to Y 180
            // requests a 20-pixel scroll forward, like pushing a page up.
            var deltaPixels = _lastPrompterDragPoint.Y - position.Y;
            _lastPrompterDragPoint = position;
            _viewModel.RequestManualScroll(deltaPixels);
            e.Handled = true;
        }

        private void OnPrompterPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndPrompterDrag();
            e.Handled = true;
        }

        private void OnPrompterPreviewLostMouseCapture(object sender, MouseEventArgs e)
        {
            EndPrompterDrag();
        }

        /// <summary>
        /// Button-up and lost capture both end here. The flag is cleared before
        /// ReleaseMouseCapture, so the LostMouseCapture it raises returns at the first check.
        /// </summary>
        private void EndPrompterDrag()
        {
            if (!_isPrompterDragActive)
            {
                return;
            }

            _isPrompterDragActive = false;
            if (PrompterPreviewList.IsMouseCaptured)
            {
                PrompterPreviewList.ReleaseMouseCapture();
            }
        }

        private static bool IsTextEditingContext()
        {
            // Walks the visual tree up from the focused element, so focus on any descendant of a
            // text box or combo box, such as an editable combo's inner text box, also counts.
            for (var element = Keyboard.FocusedElement as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (element is TextBoxBase || element is ComboBox)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
