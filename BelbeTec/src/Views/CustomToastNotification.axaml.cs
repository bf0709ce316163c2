/*
 * Shows a small text notification window near the bottom-right of the primary screen, which closes
 * after four seconds or when clicked. The constructor places it and starts a dispatcher timer;
 * whichever close path runs, OnClosed stops and detaches the timer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;

namespace BelbeTec.Views;

public partial class CustomToastNotification : Window
{
    private DispatcherTimer? _timer;

    public CustomToastNotification(string text)
    {
        InitializeComponent();

        if (Screens.Primary != null)
        {
            var workingArea = Screens.Primary.WorkingArea;
            double scale = Screens.Primary.Scaling;

            // The window size is converted to physical pixels because Position uses pixels; at
            // scale 1.5 on a 1920-wide area, x = 1920 - 570 - 10 = 1340.
            double width = 380 * scale;
            double height = 122 * scale;

            Position = new Avalonia.PixelPoint(
                (int)(workingArea.Width - width - 10),
                (int)(workingArea.Height - height - 10));
        }

        txtBox_text.Text = text;

        StartCloseTimer();
    }

    private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Close();
    }

    private void StartCloseTimer()
    {
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4.0)
        };

        _timer.Tick += TimerTick;
        _timer.Start();
    }

    private void TimerTick(object? sender, EventArgs e)
    {
        _timer?.Stop();
        if (_timer != null)
        {
            _timer.Tick -= TimerTick; // important
        }

        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        if (_timer != null)
        {
            _timer.Stop();
            _timer.Tick -= TimerTick;
            // Clearing the field makes any later TimerTick skip its timer cleanup.
            _timer = null;
        }
    }
}
