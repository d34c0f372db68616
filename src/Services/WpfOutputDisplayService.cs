using System.Windows;
using System.Windows.Media;
using LorneRia.App.Models;
using LorneRia.App.ViewModels;
using LorneRia.App.Views;

namespace LorneRia.App.Services;

/// <summary>
/// Lists the displays and drives the one output window.
/// </summary>
public sealed class WpfOutputDisplayService
{
    private readonly Func<MainViewModel> _viewModelFactory;
    private PrompterOutputWindow? _window;

    public WpfOutputDisplayService(Func<MainViewModel> viewModelFactory)
    {
        _viewModelFactory = viewModelFactory;
    }

    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        return System.Windows.Forms.Screen.AllScreens
            .Select(screen => new MonitorInfo(
                screen.DeviceName,
                $"{screen.DeviceName.TrimStart('\\', '.')} {screen.Bounds.Width}x{screen.Bounds.Height}{(screen.Primary ? " (primary)" : string.Empty)}",
                screen.Primary,
                screen.Bounds.Left,
                screen.Bounds.Top,
                screen.Bounds.Width,
                screen.Bounds.Height))
            .ToList();
    }

    public void OpenOutput()
    {
        if (_window is null)
        {
            _window = new PrompterOutputWindow { DataContext = _viewModelFactory() };
            _window.Closed += (_, _) => _window = null;
        }

        _window.Show();
        _window.Activate();
    }

    /// <summary>
    /// The window is moved onto the display while normal, then maximized there without a border.
    /// Display bounds are pixels and window positions are device-independent units.
    /// </summary>
    public void SendToMonitor(MonitorInfo monitor)
    {
        OpenOutput();
        var window = _window!;
        var dpi = VisualTreeHelper.GetDpi(window);
        window.WindowState = WindowState.Normal;
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.Left = monitor.Left / dpi.DpiScaleX;
        window.Top = monitor.Top / dpi.DpiScaleY;
        window.WindowState = WindowState.Maximized;
    }
}
