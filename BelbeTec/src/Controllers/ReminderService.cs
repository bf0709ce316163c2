using System;
using Avalonia.Threading;
using BelbeTec.Helpers;
using BelbeTec.Views;

namespace BelbeTec.Controllers;

/// <summary>
/// Every hour a toast with today's tracked time (ShowNotificationToday) and, while nothing is
/// recorded today, a reminder to enter data (ShowNotificationNotEnteredData).
/// </summary>
public static class ReminderService
{
    public static TimeSpan Interval { get; set; } = TimeSpan.FromHours(1);

    private static DispatcherTimer? _timer;

    public static void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = Interval };
        _timer.Tick += (_, _) => Remind();
        _timer.Start();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    internal static void Remind()
    {
        var dashboard = ViewModelHelper.ViewModel;
        if (ConfigController.ShowNotificationToday)
            new CustomToastNotification(LanguageHelper.Get("ReminderToday", "{duration}")
                .Replace("{duration}", dashboard?.Duration ?? "00:00")).Show();
        if (ConfigController.ShowNotificationNotEnteredData && (dashboard?.DailyListOfEvents?.Count ?? 0) == 0)
            new CustomToastNotification(LanguageHelper.Get("ReminderNoData", "")).Show();
    }
}
