namespace Zaldelin.Shared.Helpers;

public static class DateTimeHelper
{
    /// <summary>
    /// Local time to the second, in a sortable text form.
    /// </summary>
    public static string GetDateTime()
    {
        // Generar un string con el formato "2023-08-31 12:00:00"
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Same format as GetDateTime but in UTC; the string carries no zone marker.
    /// </summary>
    public static string GetUTCDateTime()
    {
        // Generar un string con el formato "2023-08-31 12:00:00"
        return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public static string GetDate()
    {
        // Generar un string con el formato "2023-08-31"
        return DateTime.Now.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Parses with the current culture and drops fractions: "2023-08-31 12:00:00.750" gives
    /// 12:00:00. Unparseable text throws.
    /// </summary>
    public static DateTime GetDateTimeWithoutMs(string dateTime)
    {
        var year = DateTime.Parse(dateTime).Year;
        var month = DateTime.Parse(dateTime).Month;
        var day = DateTime.Parse(dateTime).Day;
        var hour = DateTime.Parse(dateTime).Hour;
        var minute = DateTime.Parse(dateTime).Minute;
        var second = DateTime.Parse(dateTime).Second;

        return new DateTime(year, month, day, hour, minute, second);
    }

    /// <summary>
    /// Last whole second of the parsed day: "2023-08-31 08:15" gives 2023-08-31 23:59:59.
    /// </summary>
    public static DateTime GetDateTimeEndDayLimit(string dateTime)
    {
        var year = DateTime.Parse(dateTime).Year;
        var month = DateTime.Parse(dateTime).Month;
        var day = DateTime.Parse(dateTime).Day;
        var hour = 23;
        var minute = 59;
        var second = 59;
        return new DateTime(year, month, day, hour, minute, second);
    }
}
