/*
 * Checks that the ledger and the sync store survive a save and a load in a throwaway temp folder.
 * It also pins the rules SyncMerge uses to stamp, merge, apply and validate records, so that two
 * devices end up with the same entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Gives a unique folder path under the temp directory without creating it, and on Dispose deletes
/// the folder with all its contents if something created it.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welnelio-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}

public class LedgerTests
{
    [Fact]
    public void KeepsEveryFieldOverSaveAndLoad()
    {
        using (var folder = new TempFolder())
        {
            // Every field holds a non-default value so that a dropped field shows up; RepeatDays
            // 42 is Monday 2 + Wednesday 8 + Friday 32.
            var ev = new Entry
            {
                Id = Guid.NewGuid(), Title = "部活", Notes = "体育館", Date = new DateTime(2026, 3, 2), Time = "16:00", EndTime = "18:00",
                NotInSchedule = true, IsEvent = true, Color = "green", Icon = "sports", Repeat = RepeatKind.Days, RepeatDays = 42,
                RepeatEnd = "2026-07-31", Skip = new List<string> { "2026-03-04" }, Routine = Routine.Wake,
            };
            var todo = new Entry { Id = Guid.NewGuid(), Title = "ユニフォーム", Date = ev.Date, Done = true, Priority = Priority.High, EventId = ev.Id };
            // Saving into the missing folder is expected to create it.
            new Ledger(folder.Path).Save(new List<Entry> { ev, todo });

            var again = new Ledger(folder.Path);
            Assert.True(again.Exists);
            List<Entry> loaded = again.Load();
            Assert.Equal(2, loaded.Count);
            // Comparing the serialized JSON checks all fields at once, and indexing loaded[0] and
            // loaded[1] expects the saved order to be kept.
            Assert.Equal(Encoding.UTF8.GetString(Json.Write(ev)), Encoding.UTF8.GetString(Json.Write(loaded[0])));
            Assert.Equal(Encoding.UTF8.GetString(Json.Write(todo)), Encoding.UTF8.GetString(Json.Write(loaded[1])));
            Assert.Equal(new[] { "2026-03-04" }, loaded[0].Skip);
            Assert.Equal(ev.Id, loaded[1].EventId);
        }
    }

    [Fact]
    public void MissingGivesEmptyAndUnreadableThrows()
    {
        using (var folder = new TempFolder())
        {
            // A missing file reads as an empty list, not as an error.
            var ledger = new Ledger(folder.Path);
            Assert.False(ledger.Exists);
            Assert.Empty(ledger.Load());
            Directory.CreateDirectory(folder.Path);
            // A corrupt entries.json must throw rather than read as an empty ledger.
            File.WriteAllText(Path.Combine(folder.Path, "entries.json"), "{ not json");
            Assert.ThrowsAny<Exception>(() => ledger.Load());
        }
    }

    [Fact]
    public void CopySharesNoSkipList()
    {
        // Copy gives the copy its own Skip list, so editing one list leaves the other alone.
        var entry = new Entry { Skip = new List<string> { "2026-03-04" } };
        Entry copy = entry.Copy();
        copy.Skip.Add("2026-03-05");
        Assert.Single(entry.Skip);
    }
}

public class SyncMergeTests
{
    static Entry Item(string title)
    {
        return new Entry { Id = Guid.NewGuid(), Title = title, Date = new DateTime(2026, 3, 2), IsEvent = true };
    }

    [Fact]
    public void DetectStampsNewChangedAndDeletedEntries()
    {
        var kept = Item("a");
        var changed = Item("b");
        var gone = Item("c");
        // A stamp a year ahead shows that a changed entry is stamped past its previous stamp, not
        // just from the clock.
        long future = DateTime.UtcNow.AddYears(1).Ticks;
        var known = new[]
        {
            new SyncRecord { Id = kept.Id, Stamp = 5, Entry = kept.Copy() },
            new SyncRecord { Id = changed.Id, Stamp = future, Entry = changed.Copy() },
            new SyncRecord { Id = gone.Id, Stamp = 7, Entry = gone.Copy() },
        };
        changed.Title = "b2";
        var fresh = Item("d");
        var records = SyncMerge.Detect(known, new List<Entry> { kept, changed, fresh });

        // The unchanged entry keeps 5, the new entry starts at 1, and the vanished entry becomes a
        // tombstone: Deleted with no Entry.
        Assert.Equal(5, records[kept.Id].Stamp);
        Assert.Equal(1, records[fresh.Id].Stamp);
        Assert.True(records[changed.Id].Stamp > future);
        Assert.True(records[gone.Id].Deleted);
        Assert.Null(records[gone.Id].Entry);

        // Running Detect again over the tombstone keeps its stamp, so a deletion is not re-stamped
        // on every sync.
        long tombstone = records[gone.Id].Stamp;
        var again = SyncMerge.Detect(records.Values, new List<Entry> { kept, changed, fresh });
        Assert.Equal(tombstone, again[gone.Id].Stamp);

        // Two entries with the same Id are refused.
        Assert.Throws<SyncException>(() => SyncMerge.Detect(new SyncRecord[0], new List<Entry> { kept, kept.Copy() }));
    }

    [Fact]
    public void MergeKeepsTheHigherStampThenTheRicherRecordThenTheOrdinalOrder()
    {
        var local = Item("a");
        var records = new Dictionary<Guid, SyncRecord> { { local.Id, new SyncRecord { Id = local.Id, Stamp = 10, Entry = local } } };
        var newer = local.Copy();
        newer.Title = "newer";
        // Stamp 11 beats 10, and a later stamp of 9 loses to the stored 11.
        SyncMerge.Merge(records, new[] { new SyncRecord { Id = local.Id, Stamp = 11, Entry = newer } });
        Assert.Equal("newer", records[local.Id].Entry.Title);
        var older = local.Copy();
        older.Title = "older";
        SyncMerge.Merge(records, new[] { new SyncRecord { Id = local.Id, Stamp = 9, Entry = older } });
        Assert.Equal("newer", records[local.Id].Entry.Title);

        var plain = new SyncRecord { Id = local.Id, Stamp = 20, Entry = newer.Copy() };
        var coloured = newer.Copy();
        coloured.Color = "red";
        var rich = new SyncRecord { Id = local.Id, Stamp = 20, Entry = coloured };
        // At an equal stamp of 20, the record with more filled fields wins whichever side holds
        // it.
        foreach (var pair in new[] { new[] { plain, rich }, new[] { rich, plain } })
        {
            var both = new Dictionary<Guid, SyncRecord> { { local.Id, pair[0] } };
            SyncMerge.Merge(both, new[] { pair[1] });
            Assert.Equal("red", both[local.Id].Entry.Color);
        }

        var x = newer.Copy();
        x.Title = "x";
        var y = newer.Copy();
        y.Title = "y";
        // At stamp 30 with equally rich entries, both orders must choose the same title, so two
        // devices settle on the same result.
        var first = new SyncRecord { Id = local.Id, Stamp = 30, Entry = x };
        var second = new SyncRecord { Id = local.Id, Stamp = 30, Entry = y };
        var one = new Dictionary<Guid, SyncRecord> { { local.Id, first } };
        SyncMerge.Merge(one, new[] { second });
        var other = new Dictionary<Guid, SyncRecord> { { local.Id, second } };
        SyncMerge.Merge(other, new[] { first });
        Assert.Equal(one[local.Id].Entry.Title, other[local.Id].Entry.Title);
    }

    [Fact]
    public void ApplyKeepsLocalOrderAndAppendsRemoteAdditions()
    {
        var a = Item("a");
        var b = Item("b");
        var entries = new List<Entry> { a, b };
        var records = SyncMerge.Detect(new SyncRecord[0], entries);
        // With records just derived from the entries, nothing differs and Apply gives null.
        Assert.Null(SyncMerge.Apply(records, entries));

        var added = Item("remote");
        records[added.Id] = new SyncRecord { Id = added.Id, Stamp = 3, Entry = added };
        records[a.Id] = new SyncRecord { Id = a.Id, Stamp = 4, Deleted = true };
        var renamed = b.Copy();
        renamed.Title = "b2";
        records[b.Id] = new SyncRecord { Id = b.Id, Stamp = 4, Entry = renamed };
        // a is dropped, b keeps its place with its new title, and the remote-only entry goes last.
        var after = SyncMerge.Apply(records, entries);
        Assert.Equal(new[] { "b2", "remote" }, after.Select(e => e.Title));
    }

    [Fact]
    public void ValidRefusesBrokenRecords()
    {
        var good = Item("a");
        // A deletion needs no Entry, but a blank title, a missing date or one Id used twice makes
        // the whole set invalid.
        Assert.True(SyncMerge.Valid(new[]
        {
            new SyncRecord { Id = good.Id, Stamp = 1, Entry = good },
            new SyncRecord { Id = Guid.NewGuid(), Stamp = 2, Deleted = true },
        }));
        var blank = Item(" ");
        Assert.False(SyncMerge.Valid(new[] { new SyncRecord { Id = blank.Id, Stamp = 1, Entry = blank } }));
        var undated = Item("a");
        undated.Date = null;
        Assert.False(SyncMerge.Valid(new[] { new SyncRecord { Id = undated.Id, Stamp = 1, Entry = undated } }));
        Assert.False(SyncMerge.Valid(new[]
        {
            new SyncRecord { Id = good.Id, Stamp = 1, Entry = good },
            new SyncRecord { Id = good.Id, Stamp = 2, Deleted = true },
        }));
    }
}

public class SyncStoreTests
{
    [Fact]
    public void StateOfAnotherVersionOrWithoutDeviceStartsFresh()
    {
        using (var folder = new TempFolder())
        {
            var store = new SyncStore(folder.Path);
            var state = new SyncState { Account = "a" };
            state.Records.Add(new SyncRecord { Id = Guid.NewGuid(), Stamp = 1, Deleted = true });
            store.SaveState(state);
            // An unchanged state keeps its Device id over a save and a load.
            Assert.Equal(state.Device, store.LoadState().Device);

            // A state saved with Version 2 is not read back: LoadState starts afresh with a new
            // Device and no records.
            state.Version = 2;
            store.SaveState(state);
            Assert.NotEqual(state.Device, store.LoadState().Device);
            Assert.Empty(store.LoadState().Records);

            state.Version = 1;
            // An empty Device also makes LoadState start afresh, which drops the Account.
            state.Device = "";
            store.SaveState(state);
            Assert.Null(store.LoadState().Account);
        }
    }

    [Fact]
    public void LoginRoundTripsAndADamagedFileReadsAsNone()
    {
        using (var folder = new TempFolder())
        {
            new SyncStore(folder.Path).SaveLogin(new GoogleLogin { RefreshToken = "r", AccountId = "id", Email = "a@example.com" });
            // The email does not appear as plain UTF-8 text in google-login.dat.
            Assert.DoesNotContain("a@example.com", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder.Path, "google-login.dat"))));
            GoogleLogin login = new SyncStore(folder.Path).LoadLogin();
            Assert.Equal("r", login.RefreshToken);
            Assert.Equal("id", login.AccountId);
            Assert.Equal("a@example.com", login.Email);

            // Damaged login bytes read as null instead of throwing.
            File.WriteAllBytes(Path.Combine(folder.Path, "google-login.dat"), new byte[] { 1, 2, 3, 4, 5 });
            Assert.Null(new SyncStore(folder.Path).LoadLogin());
        }
    }
}
