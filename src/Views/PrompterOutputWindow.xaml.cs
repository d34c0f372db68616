/*
 * Keeps the output prompter list scrolled to the view model's reading position. The window
 * subscribes to the view model's PropertyChanged whenever its DataContext changes and snaps to the
 * current progress fraction. While rolling is active, a timer of about 16 ms moves the list on
 * each tick by the measured elapsed time. Anchor changes are then ignored, and they animate a
 * scroll only while rolling is off. Manual scroll requests move by a pixel delta, and closing
 * stops the timer and unhooks the handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorneRia.App.Models;
using LorneRia.App.ViewModels;

namespace LorneRia.App.Views;

public partial class PrompterOutputWindow : Window
{
    /// <summary>
    /// This interval gives roughly 60 ticks a second, but the scroll distance comes from the
    /// measured elapsed time, so late ticks don't slow the scroll.
    /// </summary>
    private readonly DispatcherTimer _rollingScrollTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(16)
    };
    private MainViewModel? _viewModel;
    /// <summary>
    /// A null value makes the next tick only record a baseline. It is cleared on every run-state or
    /// auto-follow change, so time spent stopped never counts as scroll time.
    /// </summary>
    private DateTimeOffset? _lastScrollTickAt;

    public PrompterOutputWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        _rollingScrollTimer.Tick += OnRollingScrollTimerTick;
        Closed += OnClosed;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking first stops a replaced view model from calling into this window and avoids a
        // double subscription.
        DetachViewModel();
        _viewModel = e.NewValue as MainViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Layout may not exist yet at this point, so OnLoaded repeats the snap and also starts
            // the timer.
            PrompterScrollHelper.ScrollReadingPositionIntoReadZone(
                OutputPrompterList,
                _viewModel.CurrentReadingProgressFraction,
                animate: false);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Loaded -= OnLoaded;
        _rollingScrollTimer.Stop();
        _rollingScrollTimer.Tick -= OnRollingScrollTimerTick;
        DetachViewModel();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.RunState))
        {
            _lastScrollTickAt = null;
            UpdateRollingScrollTimer();
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.AutoFollowEnabled))
        {
            _lastScrollTickAt = null;
            UpdateRollingScrollTimer();
            if (IsRollingPrompterActive())
            {
                PrompterScrollHelper.ScrollReadingPositionIntoReadZone(
                    OutputPrompterList,
                    _viewModel.CurrentReadingProgressFraction,
                    animate: false);
            }

            return;
        }

        if (e.PropertyName == nameof(MainViewModel.ManualScrollRequestId))
        {
            PrompterScrollHelper.ScrollByPixels(OutputPrompterList, _viewModel.ManualScrollDeltaPixels);
            return;
        }

        // While the view model is rebasing after a manual scroll, anchor updates are not followed,
        // so the offset set by ScrollByPixels stays.
        if (_viewModel.IsManualScrollRebasing && IsPrompterAnchorProperty(e.PropertyName))
        {
            return;
        }

        // The timer drives the scroll while rolling is active, so reacting here as well would
        // compete with it.
        if (IsRollingPrompterActive() && IsPrompterAnchorProperty(e.PropertyName))
        {
            return;
        }

        if (!IsPrompterAnchorProperty(e.PropertyName))
        {
            return;
        }

        // This line runs only when rolling is inactive, so animate is always true here.
        PrompterScrollHelper.ScrollReadingPositionIntoReadZone(
            OutputPrompterList,
            _viewModel.CurrentReadingProgressFraction,
            animate: !IsRollingPrompterActive());
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            PrompterScrollHelper.ScrollReadingPositionIntoReadZone(
                OutputPrompterList,
                _viewModel.CurrentReadingProgressFraction,
                animate: false);
            UpdateRollingScrollTimer();
        }
    }

    private void OnRollingScrollTimerTick(object? sender, EventArgs e)
    {
        // The timer stops itself if rolling ended without a property notice reaching
        // UpdateRollingScrollTimer.
        if (_viewModel is not { } viewModel || !IsRollingPrompterActive())
        {
            _lastScrollTickAt = null;
            _rollingScrollTimer.Stop();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // The first tick after a reset has no earlier time to measure from, so it moves nothing.
        if (_lastScrollTickAt is null)
        {
            _lastScrollTickAt = now;
            return;
        }

        // For example, a 500 ms stall of the UI thread applies only 0.12 s of motion. A clock step
        // backwards gives 0.
        var elapsedSeconds = Math.Clamp((now - _lastScrollTickAt.Value).TotalSeconds, 0, 0.12);
        _lastScrollTickAt = now;

        // The timed path derives speed from words per minute and the cue duration, while the other
        // path eases toward the progress fraction.
        if (viewModel.UseTimedRollingScroll)
        {
            PrompterScrollHelper.ScrollAtReadingSpeed(
                OutputPrompterList,
                viewModel.CurrentReadingProgressFraction,
                viewModel.PromptSpeedWordsPerMinute,
                viewModel.CurrentCueDurationSeconds,
                elapsedSeconds);
        }
        else
        {
            PrompterScrollHelper.ScrollTowardReadingPosition(
                OutputPrompterList,
                viewModel.CurrentReadingProgressFraction,
                elapsedSeconds);
        }
    }

    private void UpdateRollingScrollTimer()
    {
        if (IsRollingPrompterActive())
        {
            // Only a stopped timer is started, so a running one is left as it is.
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

    private bool IsRollingPrompterActive()
    {
        // Running rolls whatever AutoFollowEnabled is, and Paused never rolls. Any other state
        // rolls only when AutoFollowEnabled is set.
        return _viewModel is not null &&
               (_viewModel.RunState == PrompterRunState.Running ||
                (_viewModel.AutoFollowEnabled && _viewModel.RunState != PrompterRunState.Paused));
    }

    private static bool IsPrompterAnchorProperty(string? propertyName)
    {
        // These are the only properties that move the reading anchor and so call for a scroll.
        return propertyName is nameof(MainViewModel.CurrentPrompterLine) or
            nameof(MainViewModel.CurrentReadingProgressFraction) or
            nameof(MainViewModel.PrompterLayoutVersionText);
    }

    /// <summary>
    /// Setting the field to null lets the tick handler and IsRollingPrompterActive treat the window
    /// as having no view model.
    /// </summary>
    private void DetachViewModel()
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = null;
        }
    }
}
