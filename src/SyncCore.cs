/*
 * Keeps a per-item sync log and reconciles it with a remote copy. SyncMerge.Detect compares the
 * current entries with the saved records and stamps edits and deletions; Merge folds in remote
 * records by stamp; Apply turns the merged records back into entries; Pack serializes them for
 * upload. Apply looks up each entry's Id in the records, which Detect run on the same list
 * guarantees. SyncStore keeps the records and device id in a JSON state file, and the login in a
 * DPAPI-encrypted file, both written through Json.Save. The remaining contract classes map JSON
 * members named as in Google's OAuth and Drive replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 同期で保存する1件ぶんの記録。
/// </summary>
[DataContract]
sealed class SyncRecord
{
    [DataMember] public Guid Id;
    /// <summary>
    /// Stamp holds UTC ticks from Detect, or 1 for items first seen. Deleted records carry no
    /// Entry.
    /// </summary>
    [DataMember] public long Stamp;
    [DataMember] public bool Deleted;
    [DataMember] public Entry Entry;
}

[DataContract]
sealed class SyncState
{
    [DataMember] public int Version = 1;
    [DataMember] public string Account;
    /// <summary>
    /// A fresh random device id is created with every new state, including when LoadState gives up
    /// on the file.
    /// </summary>
    [DataMember] public string Device = Guid.NewGuid().ToString("N");
    [DataMember] public List<SyncRecord> Records = new List<SyncRecord>();
}

[DataContract]
sealed class SyncFile
{
    /// <summary>
    /// This is the shape Pack writes.
    /// </summary>
    [DataMember] public int Version;
    [DataMember] public List<SyncRecord> Records;
}

[DataContract]
sealed class GoogleLogin
{
    [DataMember] public string RefreshToken;
    [DataMember] public string AccountId;
    [DataMember] public string Email;
}

[DataContract]
sealed class GoogleClientFile
{
    [DataMember(Name = "installed")] public GoogleClient Installed;
}

[DataContract]
sealed class GoogleClient
{
    [DataMember(Name = "client_id")] public string Id;
    [DataMember(Name = "client_secret")] public string Secret;
}

[DataContract]
sealed class TokenReply
{
    [DataMember(Name = "access_token")] public string AccessToken;
    [DataMember(Name = "refresh_token")] public string RefreshToken;
    [DataMember(Name = "scope")] public string Scope;
    [DataMember(Name = "expires_in")] public int ExpiresIn;
}

[DataContract]
sealed class TokenError
{
    [DataMember(Name = "error")] public string Error;
}

[DataContract]
sealed class AboutReply
{
    [DataMember(Name = "user")] public AboutUser User;
}

[DataContract]
sealed class AboutUser
{
    [DataMember(Name = "permissionId")] public string Id;
    [DataMember(Name = "emailAddress")] public string Email;
}

[DataContract]
sealed class DriveList
{
    [DataMember(Name = "nextPageToken")] public string Next;
    [DataMember(Name = "files")] public List<DriveFile> Files;
}

[DataContract]
sealed class DriveFile
{
    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "name")] public string Name;
    [DataMember(Name = "md5Checksum")] public string Hash;
}

sealed class SyncException : Exception
{
    public readonly bool LoginExpired;
    public SyncException(string message, bool loginExpired = false) : base(message) { LoginExpired = loginExpired; }
}

static class Json
{
    public static byte[] Write<T>(T value)
    {
        using (var stream = new MemoryStream())
        {
            // The serializer is built for the static type T, not the runtime type.
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            return stream.ToArray();
        }
    }

    public static T Read<T>(byte[] bytes)
    {
        using (var stream = new MemoryStream(bytes))
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    /// <summary>
    /// 一時ファイルへ書いてから差し替える。
    /// </summary>
    public static void Save(string path, byte[] bytes)
    {
        // Writes to a uniquely named temp file with CreateNew, and flushes to disk before swapping
        // it in, so the target never holds a half-written file.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                writer.Write(bytes, 0, bytes.Length);
                writer.Flush(true);
            }
            // File.Replace needs an existing target, and File.Move needs the target to be absent,
            // hence the branch.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // After a successful swap the temp file is gone; this removes it only when a step
            // failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

/// <summary>
/// 前回の状態と比べて更新・削除に印をつけ、相手の記録と合わせる。
/// </summary>
static class SyncMerge
{
    static bool Same(Entry a, Entry b)
    {
        // Null and "" count as equal for most strings, but Title, Color and Icon are compared
        // exactly. Occurrence is not compared.
        return a.Title == b.Title && (a.Notes ?? "") == (b.Notes ?? "") && a.Date == b.Date
            && (a.Time ?? "") == (b.Time ?? "") && (a.EndTime ?? "") == (b.EndTime ?? "") && a.NotInSchedule == b.NotInSchedule
            && a.IsEvent == b.IsEvent && a.Done == b.Done && a.Priority == b.Priority && a.Color == b.Color && a.Icon == b.Icon
            && a.Repeat == b.Repeat && a.RepeatDays == b.RepeatDays && (a.RepeatEnd ?? "") == (b.RepeatEnd ?? "") && SkipText(a) == SkipText(b)
            && (a.Routine ?? "") == (b.Routine ?? "") && a.EventId == b.EventId;
    }

    static string SkipText(Entry entry)
    {
        // Sorting ordinally makes the comparison order-insensitive: ["b","a"] and ["a","b"] both
        // give "a,b". A null list and an empty list both give "".
        return entry.Skip == null ? "" : string.Join(",", entry.Skip.OrderBy(key => key, StringComparer.Ordinal));
    }

    /// <summary>
    /// 新しい項目（終了時刻・色・アイコン・繰り返しなど）を除いて同じか。
    /// </summary>
    static bool SameBefore21(Entry a, Entry b)
    {
        return a.Title == b.Title && (a.Notes ?? "") == (b.Notes ?? "") && a.Date == b.Date
            && (a.Time ?? "") == (b.Time ?? "") && a.IsEvent == b.IsEvent
            && a.Done == b.Done && a.Priority == b.Priority;
    }

    /// <summary>
    /// 新しい項目のうち、入っているものの数。
    /// </summary>
    static int Newer(Entry entry)
    {
        // Counts ten fields. Example: Color set, Repeat Weekly and RepeatDays 0 give 2.
        return (string.IsNullOrEmpty(entry.EndTime) ? 0 : 1) + (entry.NotInSchedule ? 1 : 0)
            + (entry.Color == null ? 0 : 1) + (entry.Icon == null ? 0 : 1) + (entry.Repeat == RepeatKind.None ? 0 : 1)
            + (entry.RepeatDays == 0 ? 0 : 1) + (entry.RepeatEnd == null ? 0 : 1)
            + (entry.Skip == null || entry.Skip.Count == 0 ? 0 : 1) + (entry.Routine == null ? 0 : 1)
            + (entry.EventId == null ? 0 : 1);
    }

    public static Dictionary<Guid, SyncRecord> Detect(IEnumerable<SyncRecord> known, List<Entry> entries)
    {
        var records = known.ToDictionary(r => r.Id);
        long now = DateTime.UtcNow.Ticks;
        // Puts now at least one tick past every known stamp, so a change always outranks saved
        // stamps even if the clock went back. Example: now 100, largest stamp 150, gives 151.
        foreach (SyncRecord old in records.Values) now = Math.Max(now, old.Stamp + 1);

        var present = new HashSet<Guid>();
        foreach (Entry entry in entries)
        {
            if (!present.Add(entry.Id)) throw new SyncException("このPCのデータに重複した項目があるため、同期できません。");
            SyncRecord old;
            // Stamp 1 loses to any stamped remote version in Merge.
            if (!records.TryGetValue(entry.Id, out old))
            {
                // 初めて見る項目には最も古い印をつける。
                records[entry.Id] = new SyncRecord { Id = entry.Id, Stamp = 1, Entry = entry };
            }
            else if (old.Deleted || !Same(old.Entry, entry))
            {
                // An item edited, or re-added after deletion, takes the new stamp.
                records[entry.Id] = new SyncRecord { Id = entry.Id, Stamp = now, Entry = entry };
            }
        }
        // ToList materialises the list first because the loop assigns into the dictionary.
        // Existing tombstones keep their old stamps.
        foreach (SyncRecord gone in records.Values.Where(record => !record.Deleted && !present.Contains(record.Id)).ToList())
        {
            records[gone.Id] = new SyncRecord { Id = gone.Id, Stamp = now, Deleted = true };
        }
        return records;
    }

    public static void Merge(Dictionary<Guid, SyncRecord> records, IEnumerable<SyncRecord> remote)
    {
        foreach (SyncRecord item in remote)
        {
            SyncRecord old;
            // On equal stamps, when both live records agree on the core fields but fill in
            // different numbers of the newer fields, the one with more of them is kept, and the
            // else branch is not tried.
            if (records.TryGetValue(item.Id, out old) && item.Stamp == old.Stamp && !item.Deleted && !old.Deleted
                && SameBefore21(item.Entry, old.Entry) && Newer(item.Entry) != Newer(old.Entry))
            {
                // 印が同じなら、新しい項目を多く持つ方を採る。
                if (Newer(item.Entry) > Newer(old.Entry)) records[item.Id] = item;
            }
            else if (old == null || item.Stamp > old.Stamp || (item.Stamp == old.Stamp
                && string.CompareOrdinal(Encoding.UTF8.GetString(Json.Write(item)), Encoding.UTF8.GetString(Json.Write(old))) > 0))
            {
                records[item.Id] = item;
            }
        }
    }

    /// <summary>
    /// 記録を手元の項目へ反映し、変わっていなければnullを返す。
    /// </summary>
    public static List<Entry> Apply(Dictionary<Guid, SyncRecord> records, List<Entry> entries)
    {
        // Surviving entries keep their local order. Remote-only entries are appended in dictionary
        // order. A null result tells the caller that nothing differs.
        var after = new List<Entry>();
        bool changed = false;
        var present = new HashSet<Guid>();
        foreach (Entry entry in entries)
        {
            present.Add(entry.Id);
            SyncRecord record = records[entry.Id];
            if (record.Deleted) changed = true;
            else
            {
                if (!Same(record.Entry, entry)) changed = true;
                after.Add(record.Entry);
            }
        }
        foreach (SyncRecord record in records.Values.Where(record => !record.Deleted && !present.Contains(record.Id)))
        {
            after.Add(record.Entry);
            changed = true;
        }
        return changed ? after : null;
    }

    public static bool Valid(IEnumerable<SyncRecord> records)
    {
        var ids = new HashSet<Guid>();
        // ids.Add rejects duplicate Ids as a side effect. The stamp bound keeps stamp + 1 in
        // Detect within DateTime ticks. Tombstones need nothing more, while live records need a
        // matching Entry, a non-blank title, and a date if they are events.
        return records != null && records.All(record =>
            record != null && ids.Add(record.Id) && record.Stamp > 0 && record.Stamp < DateTime.MaxValue.Ticks
            && (record.Deleted || (record.Entry != null && record.Entry.Id == record.Id
                && !string.IsNullOrWhiteSpace(record.Entry.Title) && (!record.Entry.IsEvent || record.Entry.Date.HasValue))));
    }

    public static byte[] Pack(Dictionary<Guid, SyncRecord> records)
    {
        return Json.Write(new SyncFile
        {
            Version = 1,
            Records = records.Values.OrderBy(record => record.Id).ToList()
        });
    }
}

sealed class SyncStore
{
    readonly string statePath, loginPath;

    public SyncStore(string directory)
    {
        statePath = Path.Combine(directory, "google-sync.json");
        loginPath = Path.Combine(directory, "google-login.dat");
    }

    public SyncState LoadState()
    {
        // A missing file, or one with the wrong version, no device id or invalid records, gives a
        // fresh state. Only SerializationException is caught, so file access errors reach the
        // caller.
        if (!File.Exists(statePath)) return new SyncState();
        try
        {
            SyncState state = Json.Read<SyncState>(File.ReadAllBytes(statePath));
            if (state != null && state.Version == 1 && !string.IsNullOrEmpty(state.Device) && SyncMerge.Valid(state.Records)) return state;
        }
        catch (SerializationException) { }
        // 読めなければ新しい状態から始める。
        return new SyncState();
    }

    public void SaveState(SyncState state)
    {
        Json.Save(statePath, Json.Write(state));
    }

    /// <summary>
    /// Checks only that the file exists, even if LoadState would reject its contents.
    /// </summary>
    public bool HasState { get { return File.Exists(statePath); } }

    public GoogleLogin LoadLogin()
    {
        if (!File.Exists(loginPath)) return null;
        try
        {
            byte[] protectedBytes = File.ReadAllBytes(loginPath);
            // CurrentUser scope means only the same Windows user can decrypt the file. A decrypt
            // or parse failure gives null, the same as a missing file.
            byte[] clear = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            GoogleLogin login = Json.Read<GoogleLogin>(clear);
            return login != null && !string.IsNullOrEmpty(login.RefreshToken) && !string.IsNullOrEmpty(login.AccountId) ? login : null;
        }
        catch (CryptographicException) { return null; }
        catch (SerializationException) { return null; }
    }

    public void SaveLogin(GoogleLogin login)
    {
        byte[] clear = Json.Write(login);
        // Encrypts, then saves through Json.Save's temp-file swap.
        byte[] protectedBytes = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
        Json.Save(loginPath, protectedBytes);
    }

    public void DeleteLogin()
    {
        if (File.Exists(loginPath)) File.Delete(loginPath);
    }
}
