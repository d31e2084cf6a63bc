/*
 * Keeps the local schedule and To Do entries in step with Google Drive, and also defines the label
 * palette and the icon type. SyncAsync lets only one SyncOnce run at a time and runs it again when
 * changes arrive during a run. SyncOnce downloads the remote records, merges them with the saved
 * state and the local entries through SyncMerge, saves and redraws, then uploads the packed
 * records. ConnectAsync signs in off the UI thread, asks the user to confirm, stores the login and
 * starts a first sync. They share syncing, syncDirty, login and drive, and after each await they
 * compare login with the captured account to drop results for a replaced account.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;

sealed partial class Welnelio : Window
{
    // 同期を一回ずつ走らせる（走っている間に変更があれば、済んでからもう一度）
    async Task<bool> SyncAsync()
    {
        // Waits for the run in progress; if it failed, or nothing changed meanwhile (syncDirty
        // false), its result is returned as is; otherwise the loop checks again, waiting on any
        // run another caller started, or falls through to start a new one.
        while (syncing != null)
        {
            bool done = await syncing;
            if (!syncDirty || !done) return done;
        }
        if (!GoogleReady) return false;
        // The task is stored before the page refresh so the page can show the running state, and
        // the finally clears it even when SyncOnce throws.
        syncing = SyncOnce();
        RefreshGooglePage();
        try
        {
            return await syncing;
        }
        finally
        {
            syncing = null;
            RefreshGooglePage();
        }
    }

    // Google のデータと手元の予定・To Do をまとめ、結果を送り返す
    async Task<bool> SyncOnce()
    {
        // The account is captured so that a disconnect or a new connection during the awaits can
        // be detected by reference comparison, making the run return false without touching state.
        GoogleLogin account = login;
        lastAttempt = DateTime.UtcNow;
        try
        {
            // The Drive client is created once and reused; ConnectAsync may already have supplied
            // it.
            if (drive == null) drive = new GoogleDrive(googleClient, account.RefreshToken);
            GoogleDrive service = drive;
            List<SyncRecord> remote = await Task.Run(() => service.Download());
            if (login != account) return false;

            SyncState state = syncStore.LoadState();
            // State saved under another account is discarded, so its records are not used as the
            // merge baseline.
            if (state.Account != account.AccountId)
                state = new SyncState { Account = account.AccountId };

            Dictionary<Guid, SyncRecord> records = SyncMerge.Detect(state.Records, entries);
            SyncMerge.Merge(records, remote);
            List<Entry> merged = SyncMerge.Apply(records, entries);
            // A null result from Apply leaves the entries untouched and skips the save and redraw.
            if (merged != null)
            {
                store.Save(merged);
                entries = merged;
            }
            state.Records = new List<SyncRecord>(records.Values);
            // State is saved and syncDirty cleared before the upload, so local data reflects the
            // merge even if the upload then fails.
            syncStore.SaveState(state);
            syncDirty = false;
            if (merged != null)
            {
                Draw();
                // The mini view is only redrawn while its popup is closed.
                if (mini != null && !miniPopup.IsOpen) DrawMini();
            }

            byte[] data = SyncMerge.Pack(records);
            bool uploaded = false;
            try
            {
                await Task.Run(() => service.Upload(state.Device, data));
                uploaded = true;
            }
            finally
            {
                // A failed upload marks the data dirty so a waiting SyncAsync runs again; the
                // exception still reaches the outer catch.
                if (!uploaded) syncDirty = true;
            }

            if (login != account) return false;
            lastSync = DateTime.Now;
            syncError = null;
            return true;
        }
        catch (Exception error)
        {
            if (login != account) return false;
            syncError = GoogleDrive.Explain(error);
            SyncException sync = error as SyncException;
            // An expired login disconnects the account, passing along the explained message.
            if (sync != null && sync.LoginExpired) Disconnect(syncError);
            return false;
        }
    }

    // Google アカウントと連携する（確認してから保存し、すぐに同期する）
    async Task ConnectAsync()
    {
        // Returns at once while a sign-in is pending or an account is already connected.
        if (signingIn != null || login != null) return;
        CancellationTokenSource cancel = signingIn = new CancellationTokenSource();
        syncError = null;
        Draw();

        GoogleLogin account = null;
        GoogleDrive service = new GoogleDrive(googleClient, null);
        try
        {
            account = await Task.Run(() => service.SignIn(cancel.Token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            syncError = GoogleDrive.Explain(error);
        }
        signingIn = null;

        // Cancellation is checked again because it may be requested after SignIn has already
        // returned an account.
        if (account != null && !cancel.IsCancellationRequested)
        {
            try
            {
                OpenFromTray();
                SyncState state = syncStore.LoadState();
                string message = (account.Email ?? "選択したアカウント") + " と連携します。\n\nこの PC の予定・To Do（" + entries.Count + "件）を、Google に保存されている Welnelio のデータと一つにまとめます。";
                if (state.Account != null && state.Account != account.AccountId)
                    message += "\n\n※前回とは別のアカウントです。この PC にある前のアカウントの予定・To Do も、新しいアカウントに保存されます。";
                if (confirmGoogle(message + "\n\nよろしいですか？"))
                {
                    // The login is persisted before the fields are set; if saving throws, login
                    // stays null and no sync starts.
                    syncStore.SaveLogin(account);
                    login = account;
                    drive = service;
                }
            }
            catch (Exception error)
            {
                syncError = "連携の情報を保存できませんでした。" + error.Message;
            }
        }
        Draw();
        if (login != null) await SyncAsync();
    }

    async void StartConnect()
    {
        await ConnectAsync();
    }

    struct ScreenRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    enum DragKind
    {
        None,
        Waiting,
        Top,
        Bottom,
        Move
    }

    delegate bool EnumWindowsProc(IntPtr window, IntPtr data);

    struct MonitorInfo
    {
        public int Size;
        public ScreenRect Monitor;
        public ScreenRect Work;
        public int Flags;
    }

    delegate void WinEventProc(IntPtr hook, uint kind, IntPtr window, int objectId, int child, uint thread, uint time);
}

// ============================================================
// Palette : ラベルの色（10 色）
// ============================================================

// 色名・表示色
sealed class Hue
{
    public readonly string Key;                  // 保存値（英語）
    public readonly string Name;                 // 日本語名
    public readonly Color Light, Dark;           // ライト/ダークモード用の表示色

    public Hue(string key, string name, string light, string dark)
    {
        Key   = key;
        Name  = name;
        // Throws if a color string cannot be parsed.
        Light = (Color)ColorConverter.ConvertFromString(light);
        Dark  = (Color)ColorConverter.ConvertFromString(dark);
    }
}

// ラベルの色（ピッカーに並ぶ順・10 色）
static class Palette
{
    /// <summary>
    /// Array order is the order in the picker; Key is the stored value, and Name is what is shown.
    /// </summary>
    static public readonly Hue[] Hues = new Hue[]
    {
        new Hue("red",    "赤",         "#B42335", "#FFADB5"),
        new Hue("orange", "オレンジ",   "#A94A0B", "#FFBE8F"),
        new Hue("yellow", "黄",         "#866200", "#F2D46B"),
        new Hue("lime",   "黄緑",       "#4C7612", "#C2E58C"),
        new Hue("green",  "緑",         "#1C7742", "#8FDDAE"),
        new Hue("teal",   "水色",       "#0B6E80", "#8ED8E8"),
        new Hue("blue",   "青",         "#1C53B9", "#9DC1FB"),
        new Hue("purple", "紫",         "#6B3FB5", "#CDB4FF"),
        new Hue("pink",   "ピンク",     "#AE2D6C", "#FFB0D5"),
        new Hue("brown",  "茶",         "#7A5230", "#DDBE9C")
    };

    // 既定の色
    public const string DefaultKey = "blue";

    // 色を探す（無ければ null）
    static public Hue Find(string key)
    {
        return Hues.FirstOrDefault(hue => hue.Key == key);
    }

    // 色を返す（無ければ既定の色）
    static public Hue Theme(string key)
    {
        // An unknown or null key falls back to blue, which is in Hues, so this returns a color.
        return Find(key) ?? Find(DefaultKey);
    }
}

// ============================================================
// Icons : 予定/タスクに添えるアイコン
// ============================================================

// 1 個のアイコン（キー=保存値, 絵文字, 名前, キーワード）
sealed class EntryIcon
{
    public readonly string Key;
    public readonly string Glyph;
    public readonly string Name;
    public readonly string[] Words;

    public EntryIcon(string key, string glyph, string name, params string[] words)
    {
        Key = key;
        Glyph = glyph;
        Name = name;
        Words = words;
    }
}
