using System;
using System.Globalization;
using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>相対日付の表示。卓上 GitHub クライアント流 — リストは一行に収める短い形、
/// 詳細は絶対日時で出す。文言の形・言語はローカライザーに置き、ここでは日付の分解だけ行う。</summary>
public static class RelativeDate
{
    /// <summary>
    /// Today and yesterday show only the time. Older dates show day and month, plus the year when
    /// it differs from now's year, e.g. "3 Jan 2025 09:15". Both sides are compared in local time.
    /// </summary>
    public static string ForList(DateTimeOffset date, DateTimeOffset now)
    {
        var local = date.ToLocalTime();
        var clock = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (local.Date == now.ToLocalTime().Date)
            return Localizer.Current.Format("Date.Today", clock);
        if (local.Date == now.ToLocalTime().Date.AddDays(-1))
            return Localizer.Current.Format("Date.YesterdayAt", clock);
        return Day(local, now.ToLocalTime()) + " " + clock;
    }

    /// <summary>課題の詳細行 — 「25 5月 2026, 10:00:00」。</summary>
    public static string ForDetails(DateTimeOffset date, DateTimeOffset now)
    {
        // Day is given the same date twice, so it never appends the year. The year is always
        // written here instead.
        var local = date.ToLocalTime();
        return $"{Day(local, local)} {local.Year.ToString(CultureInfo.InvariantCulture)}, {local.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}";
    }

    private static string Day(DateTimeOffset local, DateTimeOffset current)
    {
        // Date.Months holds twelve comma-separated names in calendar order; month 1 maps to index
        // 0. Without such a table the key itself comes back, and the invariant short name is used.
        var months = Localizer.Current["Date.Months"].Split(',');
        var month = months.Length == 12
            ? months[local.Month - 1]
            : CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(local.Month);
        var day = local.Day.ToString(CultureInfo.InvariantCulture) + " " + month;
        return local.Year != current.Year ? day + " " + local.Year.ToString(CultureInfo.InvariantCulture) : day;
    }
}
