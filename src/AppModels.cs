/*
 * Defines the calendar item that sync stores and sends, plus two sets of helpers. One decides on
 * which days a repeating event appears and turns its rule into Japanese text. The other keeps
 * per-weekday wake and sleep times, with dated overrides, inside AppSettings. Dates are kept as
 * "yyyy-MM-dd" invariant keys, written by RepeatKind.Key and read by RepeatKind.Parse, in Skip,
 * RepeatEnd and the override strings alike. Weekdays are indexed by DayOfWeek (0 = Sunday), both
 * in the seven-slot time arrays and in bit masks where bit n means DayOfWeek n.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

/// <summary>
/// 予定か To Do の1件。同期でもそのまま送る。
/// </summary>
[DataContract]
sealed class Entry
{
    [DataMember] public Guid Id;
    [DataMember] public string Title;
    [DataMember] public string Notes;
    [DataMember] public DateTime? Date;
    /// <summary>
    /// 「HH:mm」の文字。TryMinutes で読む。
    /// </summary>
    [DataMember] public string Time;
    [DataMember] public string EndTime;
    [DataMember] public bool NotInSchedule;
    [DataMember] public bool IsEvent;
    [DataMember] public bool Done;
    [DataMember] public Priority Priority;
    /// <summary>
    /// Palette と EntryIcons のキー。
    /// </summary>
    [DataMember] public string Color;
    [DataMember] public string Icon;
    /// <summary>
    /// RepeatKind の値。RepeatEnd は RepeatKind.Key の形、Skip はとばす日のキー。
    /// </summary>
    [DataMember] public int Repeat;
    [DataMember] public int RepeatDays;
    [DataMember] public string RepeatEnd;
    [DataMember] public List<string> Skip;
    /// <summary>
    /// 起きる・寝る（Routine.Wake / Routine.Sleep）。ふつうの予定は null。
    /// </summary>
    [DataMember] public string Routine;
    /// <summary>
    /// この To Do が属する予定。
    /// </summary>
    [DataMember] public Guid? EventId;

    /// <summary>
    /// EventsOn が返す、くり返す予定のその日の写しにだけつく日付。保存しない。
    /// </summary>
    public DateTime? Occurrence;

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Strings, Guids and nullable dates need no deeper copy,
    /// so Skip is the one reference member that has to be duplicated.
    /// </summary>
    public Entry Copy()
    {
        var copy = (Entry)MemberwiseClone();
        // 写しの Skip を変えても元の予定に響かないようにする。
        if (Skip != null) copy.Skip = new List<string>(Skip);
        return copy;
    }
}

/// <summary>
/// 繰り返しの設定値と、「この日やるか」の計算。
/// </summary>
static class RepeatKind
{
    public const int None = 0;
    public const int Daily = 1;
    public const int Weekly = 2;
    public const int Monthly = 3;
    public const int Days = 4;

    /// <summary>
    /// Bit n stands for DayOfWeek n, so 2+4+8+16+32 = 62 sets bits 1 to 5 (Monday to Friday).
    /// Adding 1 (Sunday) and 64 (Saturday) gives 127, all seven bits.
    /// </summary>
    public const int Weekdays = 2 + 4 + 8 + 16 + 32;          // 月〜金
    public const int AllDays = Weekdays + 1 + 64;             // 毎日

    public static readonly string[] DayNames = { "日", "月", "火", "水", "木", "金", "土" };

    /// <summary>
    /// Invariant culture keeps the keys the same under any user locale, and Parse reads this exact
    /// format back, so Parse(Key(d)) returns d's date.
    /// </summary>
    public static string Key(DateTime day)
    {
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null, empty or differently shaped text gives null, which callers treat as no end date.
    /// </summary>
    public static DateTime? Parse(string text)
    {
        DateTime value;
        return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
            ? (DateTime?)value : null;
    }

    /// <summary>
    /// その日（0=日曜の週）にこの予定は出るか。
    /// </summary>
    public static bool Occurs(Entry entry, DateTime day)
    {
        if (!entry.Date.HasValue) return false;
        DateTime start = entry.Date.Value.Date;
        day = day.Date;
        // To Dos and non-repeating events match only their start day, even if Repeat is set.
        if (entry.Repeat == None || !entry.IsEvent) return start == day;

        if (day < start) return false;
        DateTime? until = Parse(entry.RepeatEnd);
        // The end date is inclusive: only days after it are excluded.
        if (until.HasValue && day > until.Value) return false;
        if (entry.Skip != null && entry.Skip.Contains(Key(day))) return false;

        switch (entry.Repeat)
        {
            case Daily:   return true;
            case Weekly:  return day.DayOfWeek == start.DayOfWeek;
            // Only the day number is compared, so an event starting on the 31st appears only in
            // months that have a 31st.
            case Monthly: return day.Day == start.Day;
            // Shift binds tighter than &, so this tests bit DayOfWeek. Example: RepeatDays = 2|8 =
            // 10 (Mon, Wed); on a Wednesday 10>>3 = 1 gives true, and on a Tuesday 10>>2 = 2, &1 =
            // 0, gives false.
            case Days:    return (entry.RepeatDays >> (int)day.DayOfWeek & 1) == 1;
        }
        // A Repeat value outside the known kinds falls back to the start day only.
        return start == day;
    }

    /// <summary>
    /// 繰り返しの説明（「毎月1日」や「毎週月曜日」。繰り返しでないなら ""）。
    /// </summary>
    public static string Text(Entry entry)
    {
        if (!entry.IsEvent || entry.Repeat == None || !entry.Date.HasValue) return "";
        DateTime d = entry.Date.Value;
        string text;
        if (entry.Repeat == Daily) text = "毎日";
        else if (entry.Repeat == Weekly) text = "毎週" + DayNames[(int)d.DayOfWeek] + "曜日";
        else if (entry.Repeat == Monthly) text = "毎月" + d.Day + "日";
        else if (entry.Repeat == Days) text = DaysText(entry.RepeatDays);
        else text = "繰り返し";

        DateTime? until = Parse(entry.RepeatEnd);
        // The end is shown as month/day with no year.
        if (until.HasValue) text += "（" + until.Value.ToString("M/d", CultureInfo.InvariantCulture) + "まで）";
        return text;
    }

    public static string DaysText(int mask)
    {
        // Bits above 6 are masked off before the named cases are checked. Example: mask 65 (1+64)
        // matches neither of the first two tests and returns 土日.
        if ((mask & AllDays) == AllDays) return "毎日";
        if ((mask & AllDays) == Weekdays) return "平日（月〜金）";
        if ((mask & AllDays) == (1 + 64)) return "土日";

        // Other masks list their days Sunday first, joined with ・.
        var names = Enumerable.Range(0, 7).Where(day => (mask >> day & 1) == 1).Select(day => DayNames[day]);
        return "毎週" + string.Join("・", names) + "曜日";
    }
}

/// <summary>
/// 起きる時刻・寝る時刻（曜日ごと）と、日付つきの変更。
/// </summary>
static class Routine
{
    public const string Wake = "wake";
    public const string Sleep = "sleep";

    public static string Title(string kind)
    {
        // Any kind other than Wake gets the sleep title.
        return kind == Wake ? "起きる" : "寝る";
    }

    static bool IsTime(string text)
    {
        int minutes;
        // Uses the same reader as Entry.Time, so a time that passes here can also be read on
        // entries.
        return Welnelio.TryMinutes(text, out minutes);
    }

    /// <summary>
    /// 曜日ごとの時刻と日付つきの変更（「2026-07-10|wake|6:30」の形）から、読めないものを除く。
    /// </summary>
    public static void Clean(AppSettings settings)
    {
        settings.WakeTimes = CleanWeek(settings.WakeTimes);
        settings.SleepTimes = CleanWeek(settings.SleepTimes);

        if (settings.RoutineDays != null)
        {
            string[] kept = settings.RoutineDays.Where(item => ParseDay(item) != null).ToArray();
            // An empty override list is stored as null, the same as ClearDay does.
            settings.RoutineDays = kept.Length == 0 ? null : kept;
        }
    }

    /// <remarks>
    /// 7つそろわない、または時刻がひとつも無いなら null。
    /// </remarks>
    static string[] CleanWeek(string[] times)
    {
        // Unreadable slots become null rather than being removed, so each remaining time stays at
        // its weekday index.
        if (times == null || times.Length != 7) return null;

        string[] cleaned = times.Select(time => IsTime(time) ? time : null).ToArray();
        return cleaned.All(time => time == null) ? null : cleaned;
    }

    static Tuple<DateTime, string, string> ParseDay(string item)
    {
        if (item == null) return null;
        string[] parts = item.Split('|');
        if (parts.Length != 3) return null;
        // An empty time field is allowed; On reads it as "no time on that day".
        if ((parts[1] != Wake && parts[1] != Sleep) || (parts[2].Length > 0 && !IsTime(parts[2]))) return null;

        DateTime? day = RepeatKind.Parse(parts[0]);
        return day.HasValue ? Tuple.Create(day.Value, parts[1], parts[2]) : null;
    }

    /// <summary>
    /// 曜日ごとの時刻（日〜土の7つ。無ければ空）。
    /// </summary>
    public static string[] Week(AppSettings settings, string kind)
    {
        string[] times = kind == Wake ? settings.WakeTimes : settings.SleepTimes;
        // Returns a copy, so a caller editing the array changes nothing until it passes the array
        // to SetWeek. With no week stored, it gives seven nulls.
        return times != null ? (string[])times.Clone() : new string[7];
    }

    public static void SetWeek(AppSettings settings, string kind, string[] times)
    {
        string[] cleaned = CleanWeek(times);
        if (kind == Wake) settings.WakeTimes = cleaned; else settings.SleepTimes = cleaned;
    }

    public static bool Changed(AppSettings settings, string kind, DateTime day)
    {
        // True even when the override's time is empty.
        return settings.RoutineDays != null && settings.RoutineDays.Select(ParseDay)
            .Any(item => item != null && item.Item1 == day.Date && item.Item2 == kind);
    }

    /// <summary>
    /// その日の時刻（変更があればそれ、無ければ曜日ごとの時刻。どちらも無いなら null）。
    /// </summary>
    public static string On(AppSettings settings, string kind, DateTime day)
    {
        if (settings.RoutineDays != null)
        {
            foreach (Tuple<DateTime, string, string> item in settings.RoutineDays.Select(ParseDay))
            {
                // The first matching override wins.
                if (item == null || item.Item1 != day.Date || item.Item2 != kind) continue;
                // An empty override hides the weekly time. Example: a Saturday sleep override with
                // an empty time returns null even when SleepTimes[6] is set.
                return item.Item3.Length == 0 ? null : item.Item3;
            }
        }
        string[] times = kind == Wake ? settings.WakeTimes : settings.SleepTimes;
        return times != null ? times[(int)day.DayOfWeek] : null;
    }

    /// <summary>
    /// 日付つきの変更をひとつ登録する（60日より前の変更は捨てる）。
    /// </summary>
    public static void SetDay(AppSettings settings, string kind, DateTime day, string time)
    {
        // Rebuilds the list without unreadable items, without any override for the same day and
        // kind, and without overrides dated more than 60 days before today. Survivors are
        // rewritten through Key, so their date format is normalised.
        var kept = (settings.RoutineDays ?? new string[0]).Select(ParseDay)
            .Where(item => item != null && !(item.Item1 == day.Date && item.Item2 == kind) && item.Item1 >= DateTime.Today.AddDays(-60))
            .Select(item => RepeatKind.Key(item.Item1) + "|" + item.Item2 + "|" + item.Item3).ToList();
        // The new override is appended after that filter, so it is kept whatever its date. A null
        // time becomes an empty "no time" override.
        kept.Add(RepeatKind.Key(day) + "|" + kind + "|" + (time ?? ""));
        settings.RoutineDays = kept.ToArray();
    }

    /// <summary>
    /// 日付つきの変更を消す（その日は また 曜日ごとの時刻に戻る）。
    /// </summary>
    public static void ClearDay(AppSettings settings, string kind, DateTime day)
    {
        if (settings.RoutineDays == null) return;
        // Unreadable items are dropped here too.
        string[] kept = settings.RoutineDays.Where(item =>
        {
            Tuple<DateTime, string, string> parsed = ParseDay(item);
            return parsed != null && !(parsed.Item1 == day.Date && parsed.Item2 == kind);
        }).ToArray();
        settings.RoutineDays = kept.Length == 0 ? null : kept;
    }

    public static bool Same(string[] a, string[] b)
    {
        // Null and "" count as equal. Both arrays need at least seven slots.
        for (int i = 0; i < 7; i++) if ((a[i] ?? "") != (b[i] ?? "")) return false;
        return true;
    }

    /// <summary>
    /// 繰り返しの予定から曜日ごとの時刻を写し取る。
    /// 終わっていない予定だけを見て、重なれば日付の後の予定を採る。
    /// </summary>
    public static string[] FromEvents(IEnumerable<Entry> entries, string kind, DateTime today)
    {
        var times = new string[7];
        // A null RepeatEnd passes, because comparing null with a date is false. Ordering by start
        // date means later events are written last and overwrite earlier ones.
        var mine = entries.Where(e => e.Routine == kind && e.IsEvent && e.Repeat != RepeatKind.None
            && e.Date.HasValue && !string.IsNullOrEmpty(e.Time)
            && !(RepeatKind.Parse(e.RepeatEnd) < today)).OrderBy(e => e.Date.Value);
        foreach (Entry entry in mine)
        {
            // Monthly and unknown repeat kinds give 0 and fill no weekday. Example: a Daily 7:00
            // event and a later-starting Weekly Saturday 9:00 event give 7:00 in every slot, then
            // 9:00 in slot 6.
            int bits = entry.Repeat == RepeatKind.Daily ? RepeatKind.AllDays
                : entry.Repeat == RepeatKind.Weekly ? 1 << (int)entry.Date.Value.DayOfWeek
                : entry.Repeat == RepeatKind.Days ? entry.RepeatDays & RepeatKind.AllDays : 0;
            for (int d = 0; d < 7; d++) if ((bits >> d & 1) == 1) times[d] = entry.Time;
        }
        return times;
    }

    /// <summary>
    /// 並べる曜日の順（月〜日）。
    /// </summary>
    public static readonly int[] DayOrder = new[] { 1, 2, 3, 4, 5, 6, 0 };

    /// <summary>
    /// 同じ時刻の曜日をまとめた要約（「毎週月・水曜日 7:00」など）。
    /// </summary>
    public static string Summary(string[] times)
    {
        // Groups days that share a time, in Monday-first order, and turns each group back into a
        // mask for DaysText. Example: Mon–Fri "7:00" and Sat "9:00" give 平日（月〜金） 7:00、毎週土曜日 9:00.
        var groups = DayOrder.Where(day => !string.IsNullOrEmpty(times[day]))
            .GroupBy(day => times[day]).ToList();
        if (groups.Count == 0) return "設定しない";
        return string.Join("、", groups.Select(g => RepeatKind.DaysText(g.Aggregate(0, (sum, day) => sum | (1 << day))) + " " + g.Key));
    }
}
