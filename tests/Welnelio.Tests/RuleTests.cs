/*
 * Checks the repeat, routine, icon and taskbar-gap rules with fixed inputs and expected outputs,
 * one class per rule set, without disk or network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class RepeatKindTests
{
    /// <summary>
    /// 2026-03-02 is a Monday, so offsets from it land on known weekdays.
    /// </summary>
    static readonly DateTime Monday = new DateTime(2026, 3, 2);

    static Entry Event(DateTime date, int repeat, int days = 0)
    {
        return new Entry { Id = Guid.NewGuid(), Title = "x", IsEvent = true, Date = date, Repeat = repeat, RepeatDays = days };
    }

    [Fact]
    public void OccursFollowsEachKind()
    {
        Assert.True(RepeatKind.Occurs(Event(Monday, RepeatKind.Daily), Monday.AddDays(3)));
        // A daily repeat does not reach back before its start date.
        Assert.False(RepeatKind.Occurs(Event(Monday, RepeatKind.Daily), Monday.AddDays(-1)));
        Assert.True(RepeatKind.Occurs(Event(Monday, RepeatKind.Weekly), Monday.AddDays(7)));
        Assert.False(RepeatKind.Occurs(Event(Monday, RepeatKind.Weekly), Monday.AddDays(8)));
        // Starting on the 31st, the monthly repeat skips February and April instead of moving to
        // their last day, and it falls on 31 March.
        var monthly = Event(new DateTime(2026, 1, 31), RepeatKind.Monthly);
        Assert.False(RepeatKind.Occurs(monthly, new DateTime(2026, 2, 28)));
        Assert.True(RepeatKind.Occurs(monthly, new DateTime(2026, 3, 31)));
        Assert.False(RepeatKind.Occurs(monthly, new DateTime(2026, 4, 30)));
        // RepeatDays is a bit mask keyed by DayOfWeek, with Sunday as 1: Monday 2 plus Wednesday 8
        // gives 10, so Monday+2 matches and Thursday does not.
        var mondayWednesday = Event(Monday, RepeatKind.Days, 2 + 8);
        Assert.True(RepeatKind.Occurs(mondayWednesday, Monday.AddDays(2)));
        Assert.False(RepeatKind.Occurs(mondayWednesday, Monday.AddDays(3)));
    }

    [Fact]
    public void EndSkipAndNonRepeatingCases()
    {
        var ending = Event(Monday, RepeatKind.Daily);
        // RepeatEnd is a yyyy-MM-dd string, and the end day itself still counts; Skip removes
        // single dates written in the same format.
        ending.RepeatEnd = "2026-03-10";
        Assert.True(RepeatKind.Occurs(ending, new DateTime(2026, 3, 10)));
        Assert.False(RepeatKind.Occurs(ending, new DateTime(2026, 3, 11)));
        ending.Skip = new List<string> { "2026-03-05" };
        Assert.False(RepeatKind.Occurs(ending, new DateTime(2026, 3, 5)));

        var todo = Event(Monday, RepeatKind.Daily);
        // A to-do ignores Repeat and occurs only on its own date, and so does an event with the
        // unknown kind 9.
        todo.IsEvent = false;
        Assert.True(RepeatKind.Occurs(todo, Monday));
        Assert.False(RepeatKind.Occurs(todo, Monday.AddDays(1)));
        Assert.True(RepeatKind.Occurs(Event(Monday, 9), Monday));
        Assert.False(RepeatKind.Occurs(Event(Monday, 9), Monday.AddDays(7)));
    }

    [Fact]
    public void TextWording()
    {
        var daily = Event(Monday, RepeatKind.Daily);
        daily.RepeatEnd = "2026-03-10";
        Assert.Equal("毎日（3/10まで）", RepeatKind.Text(daily));
        Assert.Equal("毎週月曜日", RepeatKind.Text(Event(Monday, RepeatKind.Weekly)));
        // Monthly wording uses the start date's day, which is the 2nd here; dates in the end text
        // are written as month/day, such as 3/10.
        Assert.Equal("毎月2日", RepeatKind.Text(Event(Monday, RepeatKind.Monthly)));
        Assert.Equal("", RepeatKind.Text(Event(Monday, RepeatKind.None)));
        // 127 sets all seven bits; 1 + 64 is Sunday and Saturday, and 10 is Monday and Wednesday.
        Assert.Equal("毎日", RepeatKind.DaysText(127));
        Assert.Equal("平日（月〜金）", RepeatKind.DaysText(RepeatKind.Weekdays));
        Assert.Equal("土日", RepeatKind.DaysText(1 + 64));
        Assert.Equal("毎週月・水曜日", RepeatKind.DaysText(10));
    }
}

public class RoutineTests
{
    [Fact]
    public void FromEventsTakesLaterStartsAndSkipsEndedOrOtherEntries()
    {
        var today = new DateTime(2026, 3, 20);
        var entries = new List<Entry>
        {
            new Entry { Routine = Routine.Wake, IsEvent = true, Date = new DateTime(2026, 3, 3), Time = "06:00", Repeat = RepeatKind.Weekly },
            new Entry { Routine = Routine.Wake, IsEvent = true, Date = new DateTime(2026, 3, 1), Time = "07:00", Repeat = RepeatKind.Daily },
            new Entry { Routine = Routine.Wake, IsEvent = true, Date = new DateTime(2026, 3, 5), Time = "05:00", Repeat = RepeatKind.Daily, RepeatEnd = "2026-03-19" },
            new Entry { Routine = Routine.Sleep, IsEvent = true, Date = new DateTime(2026, 3, 6), Time = "23:00", Repeat = RepeatKind.Daily },
            new Entry { Routine = Routine.Wake, IsEvent = false, Date = new DateTime(2026, 3, 7), Time = "04:00", Repeat = RepeatKind.Daily },
        };
        // The weekly 06:00 series starts on Tuesday 3 March, later than the daily 07:00 series of
        // 1 March, so 06:00 takes Tuesdays. The 05:00 series ended on 19 March, before today, and
        // the Sleep and non-event rows do not count. The array is indexed by DayOfWeek.
        string[] week = Routine.FromEvents(entries, Routine.Wake, today);
        Assert.Equal("06:00", week[(int)DayOfWeek.Tuesday]);
        Assert.All(week.Where((time, day) => day != (int)DayOfWeek.Tuesday), time => Assert.Equal("07:00", time));
    }

    [Fact]
    public void SummaryGroupsDaysWithTheSameTime()
    {
        // Seven nulls mean no routine is set.
        Assert.Equal("設定しない", Routine.Summary(new string[7]));
        Assert.Equal("毎週月・水曜日 07:00", Routine.Summary(new[] { null, "07:00", null, "07:00", null, null, null }));
        // Index 0 is Sunday, so the 09:00 values at both ends group as 土日 and the five 07:00 days
        // group as 平日.
        Assert.Equal("平日（月〜金） 07:00、土日 09:00",
            Routine.Summary(new[] { "09:00", "07:00", "07:00", "07:00", "07:00", "07:00", "09:00" }));
    }
}

public class EntryIconsTests
{
    [Fact]
    public void AutoPicksTheLongestKeywordAfterFolding()
    {
        Assert.Equal("broadcast", EntryIcons.Auto("今日のゲーム実況").Key);
        // Hiragana, upper-case and full-width input are expected to match the same keys as their
        // folded forms.
        Assert.Equal("game", EntryIcons.Auto("げーむ").Key);
        Assert.Equal("game", EntryIcons.Auto("GAME night").Key);
        Assert.Equal("pc", EntryIcons.Auto("ＰＣ").Key);
        // digital contains the letters git yet gets no icon, while the separate word git does, so
        // Latin keywords are expected to match whole words only.
        Assert.Null(EntryIcons.Auto("digital"));
        Assert.Equal("code", EntryIcons.Auto("digital git").Key);
    }

    [Fact]
    public void ForHonoursNoneHandPickedAndUnknownKeys()
    {
        // NoneKey hides the icon even though 宿題 would match study, and an unknown stored key falls
        // back to the automatic pick from the title.
        Assert.Null(EntryIcons.For(new Entry { Title = "宿題", Icon = EntryIcons.NoneKey }));
        Assert.Equal("pet", EntryIcons.For(new Entry { Title = "宿題", Icon = "pet" }).Key);
        Assert.Equal("study", EntryIcons.For(new Entry { Title = "宿題", Icon = "unknown" }).Key);
    }
}

public class TaskbarSpaceTests
{
    static TaskbarSpace.Span S(int left, int right) { return new TaskbarSpace.Span(left, right); }

    [Fact]
    public void ButtonsWithinTwoPixelsMerge()
    {
        // The arguments are the occupied spans, the area's left and right edges, the side, the
        // needed width and the margin. The 2-pixel gap from 150 to 152 closes, so 100 to 200 is
        // one block and 200 to 400 is what remains.
        var free = TaskbarSpace.Free(new[] { S(100, 150), S(152, 200) }, 100, 400, true, 1, 0);
        Assert.Equal(200, free.Value.Left);
        Assert.Equal(400, free.Value.Right);
    }

    [Fact]
    public void MarginTrimsOnlyButtonEdgesAndPicksBySide()
    {
        // The 10-pixel margin trims only the edges next to the button, giving 0 to 90 on the left
        // and 210 to 400 on the right; the area edges 0 and 400 stay.
        var occupied = new[] { S(100, 200) };
        var left = TaskbarSpace.Free(occupied, 0, 400, true, 50, 10).Value;
        var right = TaskbarSpace.Free(occupied, 0, 400, false, 50, 10).Value;
        Assert.Equal(0, left.Left);
        Assert.Equal(90, left.Right);
        Assert.Equal(210, right.Left);
        Assert.Equal(400, right.Right);
    }

    [Fact]
    public void WidestGapWhenNoneFitsAndNullWhenNothingLeft()
    {
        // No gap reaches 500, so the wider gap, 210 to 400 (190 pixels against 90), is returned; a
        // button that covers the whole area leaves null.
        var widest = TaskbarSpace.Free(new[] { S(100, 200) }, 0, 400, true, 500, 10).Value;
        Assert.Equal(210, widest.Left);
        Assert.Null(TaskbarSpace.Free(new[] { S(0, 400) }, 0, 400, true, 1, 0));
    }
}
