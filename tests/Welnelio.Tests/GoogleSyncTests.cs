using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Google の代わり（stubs/GoogleStandIn）を相手に、二台の PC が同期する。
public sealed class GoogleSyncTests : IDisposable
{
    static readonly GoogleClient Client = new GoogleClient { Id = "test-client", Secret = "test-secret" };
    readonly GoogleStandIn google = new GoogleStandIn(Client.Id, Client.Secret);
    readonly List<TempFolder> folders = new List<TempFolder>();

    public GoogleSyncTests()
    {
        GoogleDrive.AuthUrl = google.AuthUrl;
        GoogleDrive.TokenUrl = google.TokenUrl;
        GoogleDrive.ApiUrl = google.BaseUrl;
        GoogleDrive.OpenBrowser = google.Browse;
    }

    public void Dispose()
    {
        google.Dispose();
        foreach (var folder in folders) folder.Dispose();
    }

    // 一台の PC：台帳と同期の状態を自分のフォルダに持つ。
    sealed class Pc
    {
        public Ledger Store;
        public SyncStore SyncStore;
        public GoogleLogin Login;
        public GoogleDrive Drive;
        public List<Entry> Entries = new List<Entry>();

        // Welnelio.SyncOnce と同じ順につなぐ。
        public void Sync()
        {
            List<SyncRecord> remote = Drive.Download();
            SyncState state = SyncStore.LoadState();
            // Saved state that belongs to another account is thrown away, so records from a
            // different Google login never reach Detect.
            if (state.Account != Login.AccountId) state = new SyncState { Account = Login.AccountId };
            Dictionary<Guid, SyncRecord> records = SyncMerge.Detect(state.Records, Entries);
            SyncMerge.Merge(records, remote);
            List<Entry> merged = SyncMerge.Apply(records, Entries);
            // Apply gives null when nothing differs, and then the ledger is not rewritten.
            if (merged != null)
            {
                Store.Save(merged);
                Entries = merged;
            }
            state.Records = new List<SyncRecord>(records.Values);
            SyncStore.SaveState(state);
            Drive.Upload(state.Device, SyncMerge.Pack(records));
        }
    }

    Pc SignedIn()
    {
        var folder = new TempFolder();
        folders.Add(folder);
        var drive = new GoogleDrive(Client, null);
        GoogleLogin login = drive.SignIn(CancellationToken.None);
        var pc = new Pc { Store = new Ledger(folder.Path), SyncStore = new SyncStore(folder.Path), Login = login, Drive = drive };
        pc.SyncStore.SaveLogin(login);
        return pc;
    }

    static Entry Find(Pc pc, Guid id)
    {
        return pc.Entries.FirstOrDefault(e => e.Id == id);
    }

    [Fact]
    public void TwoPcsShareAddsEditsAndDeletes()
    {
        Pc home = SignedIn(), school = SignedIn();
        Assert.Equal(home.Login.AccountId, school.Login.AccountId);

        var entry = new Entry { Id = Guid.NewGuid(), Title = "数学の宿題", IsEvent = true, Date = new DateTime(2026, 3, 2), Time = "17:00" };
        home.Entries.Add(entry);
        home.Sync();
        school.Sync();
        Assert.Equal("数学の宿題", Find(school, entry.Id).Title);
        Assert.Equal("数学の宿題", school.Store.Load().Single().Title);

        var early = Find(home, entry.Id).Copy();
        early.Title = "先に変えた";
        home.Entries = new List<Entry> { early };
        home.Sync();
        // School edits without having synced home's change, so the two PCs hold conflicting
        // records for one id; the test expects the later edit to win once both have synced.
        var late = Find(school, entry.Id).Copy();
        late.Title = "あとで変えた";
        school.Entries = new List<Entry> { late };
        school.Sync();
        home.Sync();
        Assert.Equal("あとで変えた", Find(home, entry.Id).Title);

        // Emptying the list turns the entry into a deletion that reaches home on its next sync and
        // clears its ledger too.
        school.Entries = new List<Entry>();
        school.Sync();
        home.Sync();
        Assert.Empty(home.Entries);
        Assert.Empty(home.Store.Load());
    }

    [Fact]
    public void ErrorPathsAreExplained()
    {
        Pc pc = SignedIn();
        pc.Sync();

        // 期限の切れたアクセストークンは、一度だけ更新して呼び直す。
        int refreshes = google.Refreshes;
        google.ExpireAccessTokens();
        pc.Drive.Download();
        Assert.Equal(refreshes + 1, google.Refreshes);

        // 別の PC が新しい形式で書いた。
        google.Put(google.Account, "daybook-sync-other.json", Encoding.UTF8.GetBytes("{\"Version\":2,\"Records\":[]}"));
        // Download throws instead of merging the Version 2 file, and Explain turns the error into
        // the update message.
        var newer = Assert.Throws<SyncException>(() => pc.Drive.Download());
        Assert.Equal("別の PC で新しいバージョンの Welnelio が使われています。この PC の Welnelio も更新してください。", GoogleDrive.Explain(newer));

        // 取り消された refresh token は、もう一度の連携が要る。
        google.Revoke(google.Account);
        var expired = Assert.Throws<SyncException>(() => new GoogleDrive(Client, pc.Login.RefreshToken).Download());
        Assert.True(expired.LoginExpired);
        Assert.Equal("Google のログイン期限が切れました。もう一度連携してください。", GoogleDrive.Explain(expired));

        // An unknown client id gets invalid_client, which must not count as an expired login.
        var wrongClient = Assert.Throws<SyncException>(() => new GoogleDrive(new GoogleClient { Id = "other" }, "r").Download());
        Assert.False(wrongClient.LoginExpired);

        google.Decline = true;
        var declined = Assert.Throws<SyncException>(() => new GoogleDrive(Client, null).SignIn(CancellationToken.None));
        Assert.Equal("Google との連携がキャンセルされました。", GoogleDrive.Explain(declined));
    }

    [Fact]
    public void ExplainWordsEachKindOfFailure()
    {
        // The probe releases its port, so nothing is expected to listen there and the request
        // fails with WebException.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var unreachable = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:" + closed + "/"));
        Assert.Equal("Google に接続できません。インターネット接続を確認してください。", GoogleDrive.Explain(unreachable));

        var missing = Assert.Throws<WebException>(() => new WebClient().DownloadString(google.BaseUrl + "/nothing"));
        Assert.Equal("Google でエラーが発生しました（404）。", GoogleDrive.Explain(missing));

        // Errors that are neither web nor sync failures get a fixed prefix ahead of their own
        // message.
        Assert.Equal("同期できませんでした。壊れた", GoogleDrive.Explain(new InvalidOperationException("壊れた")));
    }
}
