/*
 * Keeps the user's display and routine settings and stores them as JSON in settings.json inside a
 * given folder, using DataContractJsonSerializer. Load reads that file and resets any out-of-range
 * choice to its default. If the file is missing, unreadable or has an unknown TaskbarMode, Load
 * returns a new default instance instead. Save writes the settings to a uniquely named temporary
 * file and then puts that file in place of settings.json. Copy gives an instance whose arrays are
 * independent of the original's.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

[DataContract]
internal sealed class AppSettings
{
    /// <summary>
    /// These are the values for TaskbarMode. Load accepts only 0 through 2 and discards the whole
    /// file for any other value.
    /// </summary>
    public const int TaskbarWhenMinimized = 0;
    public const int TaskbarAlways = 1;
    public const int TaskbarNever = 2;

    /// <summary>
    /// StripWidth, StripInterval and StripFontSize hold indexes into these tables, not the values
    /// themselves. Load resets an out-of-range index to 0, so element 0 is the default. For
    /// example, StripInterval 2 selects 10.
    /// </summary>
    public static readonly int[] StripWidths = new int[] { 0, 250, 400, 600 };
    public static readonly int[] StripIntervals = new int[] { 5, 3, 10, 20 };
    public static readonly double[] StripFontSizes = new double[] { 13, 12, 15 };
    /// <summary>
    /// These are the values for StripRange. Load turns anything outside 0 to 2 into RangeAll.
    /// </summary>
    public const int RangeAll = 0;
    public const int RangeNowAndNext = 1;
    public const int RangeNow = 2;
    /// <summary>
    /// These are the values for StripOverlap. Load turns anything outside 0 to 3 into OverlapAll.
    /// </summary>
    public const int OverlapAll = 0;
    public const int OverlapLatest = 1;
    public const int OverlapEarliest = 2;
    public const int OverlapCombine = 3;

    [DataMember] public int TaskbarMode;
    [DataMember] public bool KeepOnFullscreen;
    [DataMember] public bool QuitOnClose;
    [DataMember] public int StripWidth;
    [DataMember] public bool StripNoMark;
    [DataMember] public bool StripNoToday;
    [DataMember] public bool StripNoEvents;
    [DataMember] public bool StripNoTimes;
    [DataMember] public bool StripNoTodos;
    [DataMember] public bool StripNoPriority;
    [DataMember] public bool StripSideBySide;
    [DataMember] public bool StripDate;
    [DataMember] public bool StripCount;
    [DataMember] public bool StripCountdown;
    [DataMember] public bool StripTomorrow;
    [DataMember] public bool StripNoPast;

    [DataMember] public string ThemeColor;

    [DataMember] public int StripRange;
    [DataMember] public int StripOverlap;
    [DataMember] public int StripInterval;
    [DataMember] public int StripFontSize;
    [DataMember] public bool StripBold;
    [DataMember] public bool StripNoAllDay;
    [DataMember] public bool StripNotes;
    [DataMember] public bool StripIcon;
    [DataMember] public bool StripColorMark;
    [DataMember] public bool StripClock;
    /// <summary>
    /// 帯で「いま」とする時刻を、この時間だけ前へずらす（0 はずらさない）。
    /// </summary>
    [DataMember] public int DayStartHour;

    /// <summary>
    /// While these arrays are null they are left out of the written JSON.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public string[] WakeTimes;
    [DataMember(EmitDefaultValue = false)] public string[] SleepTimes;
    [DataMember(EmitDefaultValue = false)] public string[] RoutineDays;

    /// <summary>
    /// Deserialization does not run this constructor, so a file that lacks TaskbarMode loads as 0,
    /// which is TaskbarWhenMinimized.
    /// </summary>
    public AppSettings()
    {
        TaskbarMode = TaskbarAlways;
    }

    public static string PathIn(string folder)
    {
        return Path.Combine(folder, "settings.json");
    }

    public static AppSettings Load(string folder)
    {
        try
        {
            using (var stream = File.OpenRead(PathIn(folder)))
            {
                var s = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
                // A null result or a TaskbarMode outside the three known values drops the file,
                // and the defaults below are returned.
                if (s != null && s.TaskbarMode >= TaskbarWhenMinimized && s.TaskbarMode <= TaskbarNever)
                {
                    // 設定ファイルは利用者がテキストエディターで触れる。範囲外や対象なしで表示が隠れないようにする。
                    if (s.StripWidth < 0 || s.StripWidth >= StripWidths.Length) s.StripWidth = 0;
                    if (s.StripNoEvents && s.StripNoTodos) s.StripNoEvents = s.StripNoTodos = false;
                    if (s.StripRange < RangeAll || s.StripRange > RangeNow) s.StripRange = RangeAll;
                    if (s.StripOverlap < OverlapAll || s.StripOverlap > OverlapCombine) s.StripOverlap = OverlapAll;
                    if (s.StripInterval < 0 || s.StripInterval >= StripIntervals.Length) s.StripInterval = 0;
                    if (s.StripFontSize < 0 || s.StripFontSize >= StripFontSizes.Length) s.StripFontSize = 0;
                    // When Palette.Find does not know the stored color name, ThemeColor is cleared
                    // to null.
                    if (Palette.Find(s.ThemeColor) == null) s.ThemeColor = null;
                    Routine.Clean(s);
                    return s;
                }
            }
        }
        catch (Exception) {}
        // Any exception, such as a missing file, bad JSON or an I/O error, is swallowed, so
        // callers always get an instance and never null.
        return new AppSettings();
    }

    /// <summary>一時ファイルへ書いてから置き換え、途中で失われても前回の設定が残るようにする。</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = PathIn(folder);
        // 保存が重なっても一時ファイルの名前がかぶらないようにする。
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws rather than overwrite if a file with that name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(stream, this);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>配列は共有参照なので別物にする。</summary>
    public AppSettings Copy()
    {
        var c = (AppSettings)MemberwiseClone();
        if (WakeTimes != null) c.WakeTimes = (string[])WakeTimes.Clone();
        if (SleepTimes != null) c.SleepTimes = (string[])SleepTimes.Clone();
        if (RoutineDays != null) c.RoutineDays = (string[])RoutineDays.Clone();
        return c;
    }
}
