/*
 * Handles the main window's account features. It logs a user in through a dialog or from
 * remembered credentials, draws the account's PC list with status dots, connect buttons and per-PC
 * menus, and registers or unregisters this PC by changing a trusted key in the settings and the
 * server's PC list. It also covers both sides of a key being removed: the host sends KEYGONE and
 * drops the session, and the viewer marks the key and disconnects. It loads the fixed code and
 * key, and runs address-book pairing: SaveToBook sends a PAIR line with a fresh key id and
 * verifier, and OnPairOk stores the entry once the peer's code arrives. State is shared through
 * _account, the settings from DataStore.Load, which are written back by DataStore.Save, and the
 * session fields _session, _role and _authed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Ixlaren
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Null means logged out. EnsureLogin, AutoLoginAsync and the menu actions set it or clear it,
    /// and most account code returns early while it is null.
    /// </summary>
    private Account _account;
    /// <summary>
    /// Time of the last background refresh. RefreshAccountQuietly skips refreshes within 30 seconds
    /// of it, and OnKeyGone sets it to MinValue to force the next one.
    /// </summary>
    private DateTime _acctFetched;

    private bool _helper;           // 셔틀로 띄워진 창 — 트레이·계정·업데이트를 만들지 않는다
    private bool _helperConnected;  // 셔틀 창이 연결에 쓰임 (끊기면 이 창도 닫는다)
    private string _connectKid;     // 다음 연결 시도에서 계정·주소록 대신 쓸 열쇠 (셔틀 전용)
    private string _connectKidRejected; // 이 셔틀 프로세스에서 대상이 거부한 셔틀 열쇠 (재등록 무한 루프 방지)
    private string _spawnCode;      // 밀지 못해 셔틀로 넘긴 참조 ID — 셔틀이 시작하면 연다
    private DateTime _spawnAt;      // 위 지문이 유효한 시각
    /// <summary>
    /// Address-book PIN cached for the rest of this run. AskPin and SaveToBook set it.
    /// </summary>
    private string _pin;
    /// <summary>
    /// Pairing in flight. SaveToBook fills these three fields and OnPairOk consumes and clears
    /// them, so a null _pairKid means no pairing is pending.
    /// </summary>
    private string _pairName;
    private string _pairKid, _pairKey;
    const int OnlineSec = 660;
    readonly List<KeyValuePair<string, Ellipse>> _bookDots = new List<KeyValuePair<string, Ellipse>>();
    /// <summary>
    /// Cleared together with AcctList on every rebuild in RefreshAccount, so it only refers to rows
    /// that are currently shown.
    /// </summary>
    readonly List<KeyValuePair<string, Ellipse>> _acctDots = new List<KeyValuePair<string, Ellipse>>();
    Dictionary<string, int> _ages;
    DispatcherTimer _onlineTimer;
    bool _onlineBusy;

    private string _helperCode;
    private string _helperPass;
    private string _helperKid;
    const int MaxFails = 5;
    const int DeadSec = 8;
    private volatile Role _roleV;
    private volatile bool _authedV;
    private LocalInfo _me;
    private readonly string _myId;
    private readonly bool _startTray;
    private readonly bool _system;
    private bool _restarting;
    private bool _restartArgs;
    private bool _quitting;
    private bool _userHidden;
    private bool _trayTold;
    private DateTime _lastBlockedNote;
    private int _maxRetries;
    private string _myCode;
    private string _myPass;
    private bool _preparing;
    private bool _closed;
    private bool _pollStarted;
    private long _lastMsg;
    private DateTime _lastRegister;
    private int _fails;
    private Session _session;
    private Role _role;
    private string _peerCode;
    private string _nonce;
    private string _peerPub;
    private string _okReply;
    private string _connectPass;
    private KeyExchange _kx;
    private string _savedCode;
    private string _savedPass;
    private int _retries;
    private bool _rejected;
    const int MaxRetries = 3;
    private bool _authed;
    private DateTime _lastSeen;
    private double _rtt;
    private ScreenSource _sender;
    private InputInjector _input;
    private long _inputSeq;
    private readonly object _moveLock;
    private int _mdx;
    private int _mdy;
    private long _lastMoveSent;
    private readonly Stopwatch _moveClock;
    private System.Threading.Timer _moveTimer;
    private ScreenReceiver _receiver;
    private VideoReceiver _video;
    private AudioSender _audio;
    private AudioPlayer _player;
    private ViewerWindow _viewer;
    private readonly ClipboardWatcher _clip;
    private bool _gotScreen;
    private readonly DispatcherTimer _tick;
    private TextBlock _valPublic;
    private TextBlock _valNat;
    private TextBlock _valPort;
    private TextBlock _valServer;
    private bool _adminAsking;
    private Tray _tray;
    private Hub _hub;
    private volatile bool _hubCatchup;
    private DateTime _lastRecv;
    private HashSet<string> _live;
    private string _savedKid;
    private DateTime _waitUntil;
    private EventWaitHandle _viewSignal;
    private RegisteredWaitHandle _viewWait;
    private string _viewCode;
    private bool _viewerWantsVideo;
    private bool _videoBroken;
    private int _audioMode;
    private DateTime _directSince;
    private int _viewerHz;
    private int _probeKbps;
    private bool _viewerProbe;
    private bool _probeTried;
    private bool _relayVideoOk;
    private bool _autoLock;
    private bool _peerImg;
    private bool _noLock;
    private bool _rebootAsked;
    private long _keySeq;
    private LatestInfo _selfUpdate;
    private readonly object _inputLock;
    private PullDialog _pull;
    private bool _powerDown;
    private bool _retrying;
    private bool _noBye;

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int pid);

    [DllImport("user32.dll")]
    static extern bool LockWorkStation();

    /// <summary>
    /// True only when a real settings file exists, is not embedded, and holds an account uid.
    /// OnRegister writes that uid and OnAcctUnregister clears it.
    /// </summary>
    bool AcctRegistered => DataStore.Exists && !DataStore.Embedded && DataStore.Load().AcctUid != null;

    // 계정이 없으면 로그인창을 먼저 띄운다. 연결 시도 직전에도 재확인 — 설정 로드 사이의 레이스 방지.
    async Task<bool> EnsureLogin(string body)
    {
        if (_account != null) return true;
        var d = new AccountDialog(this, AccountDialog.Mode.Login, null, body);
        // A cancelled dialog, or one closed without an account, returns false so the caller
        // abandons its action.
        if (d.ShowDialog() != true || d.Result == null) return false;
        _account = d.Result;
        // Keep decides whether the id and protected password are remembered for the next start or
        // any remembered pair is cleared.
        SaveLogin(d.Keep);
        RefreshAccount();
        await Task.Yield();
        return true;
    }

    async void OnAccount(object sender, RoutedEventArgs e)
    {
        // With no account, the button only offers login. Otherwise it opens a menu anchored under
        // the button.
        if (_account == null) { await EnsureLogin(null); return; }
        var m = new ContextMenu { PlacementTarget = BtnAccount, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        Add(m, "목록 새로 받기", async () =>
        {
            var err = await _account.RefreshAsync();
            if (err != null) MessageDialog.Show(this, "목록을 받지 못했습니다", err);
            RefreshAccount();
        });
        Add(m, "아이디 · 암호 바꾸기", () =>
        {
            var d = new AccountDialog(this, AccountDialog.Mode.Change, _account, null);
            if (d.ShowDialog() != true) return Task.FromResult(0);
            var s = DataStore.Load();
            // Stored registration credentials are rewritten only when this PC is registered to
            // this same account (matching uid). A registration under another account is left
            // alone.
            if (AcctRegistered && s.AcctUid == _account.Uid) { s.AcctId = _account.Id; s.AcctPass = DataStore.Protect(_account.Password); DataStore.Save(); }
            if (s.LoginId != null) SaveLogin(true); // 기억해 둔 로그인 정보도 새 아이디 · 암호로
            RefreshAccount();
            MessageDialog.Show(this, "바꿨습니다", "새 아이디: " + _account.Id + "\n계정에 등록한 PC들은 그대로 연결됩니다.");
            return Task.FromResult(0);
        });
        m.Items.Add(new Separator());
        Add(m, "로그아웃", () =>
        {
            // Logging out also forgets the remembered login, so AutoLoginAsync will not sign back
            // in on the next start.
            _account = null;
            SaveLogin(false);
            RefreshAccount();
            return Task.FromResult(0);
        });
        Add(m, "계정 지우기", async () =>
        {
            if (!MessageDialog.Ask(this, "계정을 지울까요?",
                "계정 " + _account.Id + "과(와) PC 목록이 서버에서 지워집니다. 되돌릴 수 없습니다.\n등록한 PC에서는 각각 [등록 풀기]를 눌러 정리하세요.",
                "계정 지우기", "취소")) return;
            var err = await _account.DeleteAsync();
            // If the server refuses, the user stays logged in. On success only the local login is
            // dropped, and this PC's own registration fields are not touched here.
            if (err != null) { MessageDialog.Show(this, "지우지 못했습니다", err); return; }
            _account = null;
            SaveLogin(false);
            RefreshAccount();
        });
        m.IsOpen = true;
    }

    void SaveLogin(bool keep)
    {
        // Three outcomes: keep with an account stores the id and protected password; otherwise an
        // existing remembered pair is cleared; if nothing was stored there is nothing to change
        // and the save is skipped.
        if (DataStore.Embedded || _helper) return; // 셔틀은 로그인 정보를 건드리지 않는다
        var s = DataStore.Load();
        if (keep && _account != null)
        {
            s.LoginId = _account.Id;
            s.LoginPass = DataStore.Protect(_account.Password);
        }
        else if (s.LoginId != null) { s.LoginId = null; s.LoginPass = null; }
        else return;
        DataStore.Save();
    }

    // 로그인창에서 [다음에도 이 아이디] 체크로 저장해 둔 로그인 정보 — 연결할 때마다 묻지 않는다.
    async Task AutoLoginAsync()
    {
        // Returns early when already logged in, or when the store is embedded or absent.
        if (_account != null || DataStore.Embedded || !DataStore.Exists) return;
        var s = DataStore.Load();
        if (s.LoginId == null) return;
        var pass = DataStore.Unprotect(s.LoginPass ?? "");
        if (pass == null) return; // 다른 계정으로 만든 파일 — 조용히 버티고, 로그인창으로 정상 입력하면 덮어쓴다
        var r = await Account.LoginAsync(s.LoginId, pass);
        // Checked again after the await because a manual login may have finished while this one
        // was in flight. In that case the manual login wins and this result is dropped.
        if (r.Item1 == null || _account != null) return;
        _account = r.Item1;
        RefreshAccount();
    }

    static void Add(ContextMenu m, string text, Func<Task> act)
    {
        var it = new MenuItem { Header = text };
        it.Click += async (s, e) => { await act(); };
        m.Items.Add(it);
    }

    /// <summary>
    /// Rebuilds the whole account section from _account.Pcs on every call. It is called after each
    /// login, rename, removal and refresh.
    /// </summary>
    void RefreshAccount()
    {
        AcctList.Children.Clear();
        _acctDots.Clear();
        Icons.Set(BtnAccount, "M 16 7 A 4 4 0 1 1 8 7 A 4 4 0 1 1 16 7 Z", "M 19 21 v -2 a 4 4 0 0 0 -4 -4 H 9 a 4 4 0 0 0 -4 4 v 2",
            _account != null ? _account.Id + " ▾" : "내 계정", _account != null);
        AcctTitle.Visibility = _account != null ? Visibility.Visible : Visibility.Collapsed;
        if (_account == null) { RefreshAcctPanel(); return; }
        // 계정 목록에 있는 PC는 최근 목록에서 뺀다.
        // 네트워크 왕복 없이 이미 받아 둔 목록만 보고 판단하도록 제한한다.
        if (DataStore.Exists && !DataStore.Embedded)
        {
            var s = DataStore.Load();
            // RemoveAll returns the number removed. The settings are saved and the address book
            // redrawn only when at least one recent entry duplicated an account PC.
            if (s.Recent.RemoveAll(r => _account.Pcs.Any(p => p.Code == r.Code)) > 0) { DataStore.Save(); RefreshBook(); }
        }
        AcctTitle.Text = "내 계정 " + _account.Id + "의 PC" + (_account.Pcs.Count == 0 ? " — 아직 없음 (받을 PC의 리모에서 [내 계정에 등록])" : "");
        foreach (var pc in _account.Pcs)
        {
            var g = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            bool me = pc.Code == _myCode;
            txt.Children.Add(new TextBlock { Text = pc.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Br("Ink"), TextTrimming = TextTrimming.CharacterEllipsis });
            // Codes are shown as their first three characters, then the rest, so abcdef is
            // displayed as "abc def". This needs a code of at least three characters.
            txt.Children.Add(new TextBlock { Text = pc.Code.Substring(0, 3) + " " + pc.Code.Substring(3) + (me ? " · 이 PC" : ""), FontSize = 12, Foreground = Br("Sub") });
            var row = new DockPanel(); // ● 상태를 제목 좌측에
            // This PC gets a fixed status dot and no connect button. Other PCs get their dot from
            // OnlineDot.
            UIElement dotE = me ? new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 9, 0), Fill = Br("StOk"), ToolTip = "이 PC" }
                : OnlineDot(pc.Code, true);
            DockPanel.SetDock(dotE, Dock.Left); row.Children.Add(dotE);
            row.Children.Add(txt);
            g.Children.Add(row);
            if (!me)
            {
                var b = new Button { Style = (Style)FindResource("SmallButton"), Content = "연결", Height = 36, ToolTip = "계정으로 연결합니다. 이미 연결 중이면 새 창으로 하나 더 엽니다" };
                Grid.SetColumn(b, 1);
                string code = pc.Code;
                b.Click += (s, e) => ConnectAccountPc(code);
                g.Children.Add(b);
            }
            var pcMenu = new ContextMenu();
            // 깨울 수 있는 PC면 켜기 메뉴를 먼저 단다.
            var wake = me ? null : WakeFor(pc.Code);
            if (wake != null)
            {
                AddWolItems(pcMenu, wake);
                pcMenu.Items.Add(new Separator());
                g.ToolTip = "오른쪽 클릭: 켜기 · 이름 바꾸기 · 목록에서 빼기";
            }
            var ren = new MenuItem { Header = "이름 바꾸기" };
            // 계정에 직접 등록한 이름 — 모든 로그인 중인 PC가 같이 쓴다 (주소록 별명은 이 PC에만 적용).
            ren.Click += async (s, e) =>
            {
                // AskText returns null on cancel.
                var nm = AskText("이름 바꾸기", "계정 PC 목록과 화면 창 왼쪽 위에 보일 이름입니다. 이 계정으로 로그인한 모든 PC에 같이 바뀝니다.", pc.Name, "바꾸기");
                if (nm == null) return;
                // Renaming goes through AddPcAsync with the existing code and the new name. The
                // list is redrawn either way, so a failed rename shows the old name again.
                var renErr = await _account.AddPcAsync(pc.Code, nm);
                if (renErr != null) MessageDialog.Show(this, "바꾸지 못했습니다", renErr);
                RefreshAccount();
                // 지금 연결 중인 PC면 화면 창의 이름도 바로 바꾼다.
                if (_viewer != null && _peerCode == pc.Code) _viewer.SetPeerName(PeerName(pc.Code), pc.Code);
            };
            pcMenu.Items.Add(ren);
            var rem = new MenuItem { Header = "계정 목록에서 빼기" };
            rem.Click += async (s, e) =>
            {
                if (!MessageDialog.Ask(this, "목록에서 뺄까요?", pc.Name + "\n그 PC에도 계정 열쇠가 남아 있으니, 완전히 막으려면 그 PC의 리모에서 [등록 풀기]를 누르세요.", "빼기", "취소")) return;
                // This only removes the PC from the server list. The other PC keeps its trusted
                // account key until it unregisters itself.
                var rErr = await _account.RemovePcAsync(pc.Code);
                if (rErr != null) MessageDialog.Show(this, "빼지 못했습니다", rErr);
                RefreshAccount();
            };
            pcMenu.Items.Add(rem);
            g.ContextMenu = pcMenu;
            g.Background = Brushes.Transparent; // 우클릭을 받으려면 빈 곳도 눌림
            AcctList.Children.Add(g);
        }
        RefreshAcctPanel();
        // The watch runs on a timer. The call after it is not awaited, so dots update whenever the
        // first check returns.
        StartOnlineWatch();
        RefreshOnlineAsync();    // 첫 확인은 기다리지 않고 바로
    }

    void ConnectAccountPc(string code)
    {
        if (_account == null) return;
        // A new connection resets the retry count and limit and uses the account's verifier and
        // key id instead of a number and password.
        if (_session == null) { TxtPeer.Text = code; _retries = 0; _maxRetries = MaxRetries; ConnectTo(code, _account.Verifier, _account.Kid); }
        else SpawnHelper(code, _account.Verifier, _account.Kid); // 이미 연결 중이면 새 창으로
    }

    void RefreshAcctPanel()
    {
        var s = DataStore.Load();
        bool reg = AcctRegistered;
        // The account row is hidden in helper windows and with an embedded store. The register
        // button and the show and unregister buttons are mutually exclusive, depending on
        // AcctRegistered.
        AcctRow.Visibility = !_helper && !DataStore.Embedded ? Visibility.Visible : Visibility.Collapsed;
        BtnRegister.Visibility = !reg ? Visibility.Visible : Visibility.Collapsed;
        BtnAcctShow.Visibility = BtnAcctOff.Visibility = reg ? Visibility.Visible : Visibility.Collapsed;
        AcctInfo.Text = reg ? "계정 " + s.AcctId + "에 등록됨" : "내 계정에 등록하면 어느 PC에서나 로그인만으로 이 PC에 연결합니다.";
        AcctInfo.FontWeight = reg ? FontWeights.SemiBold : FontWeights.Normal;
        Icons.Set(BtnRegister, "M 16 7 A 4 4 0 1 1 8 7 A 4 4 0 1 1 16 7 Z", "M 19 21 v -2 a 4 4 0 0 0 -4 -4 H 9 a 4 4 0 0 0 -4 4 v 2",
            "내 계정에 등록", false);
        UpdateSpoiler();
    }

    async void RefreshAccountQuietly()
    {
        // The timestamp is set before the await, so calls made during the request are also
        // throttled. A failed refresh is silent and leaves the drawn list unchanged.
        if (_account == null || (DateTime.UtcNow - _acctFetched).TotalSeconds < 30) return;
        _acctFetched = DateTime.UtcNow;
        if (await _account.RefreshAsync() == null) RefreshAccount();
    }

    async void OnRegister(object sender, RoutedEventArgs e)
    {
        // Order matters: login first, then the name, then EnsureFixedAsync must succeed so a fixed
        // code exists for the server entry.
        if (!await EnsureLogin("이 PC를 등록할 계정으로 로그인하세요. 계정이 없으면 아래에서 만들 수 있습니다.")) return;
        var name = AskText("이 PC 이름", "계정 PC 목록과 연결했을 때 화면 창 왼쪽 위에 보일 이름입니다.", Environment.MachineName, "등록하기");
        if (name == null) return;
        var err = await EnsureFixedAsync();
        if (err != null) { MessageDialog.Show(this, "등록하지 못했습니다", err); return; }
        var s = DataStore.Load();
        // 같은 계정 열쇠가 이미 있으면 교체한다.
        s.Trusted.RemoveAll(t => t.Kid == _account.Kid);
        // The account's verifier becomes a trusted key, so that account's credentials are then
        // accepted by this PC as host.
        s.Trusted.Add(new TrustedKey { Kid = _account.Kid, Verifier = _account.Verifier, Name = "계정 " + _account.Id, Created = DateTime.UtcNow.Ticks });
        s.AcctId = _account.Id; s.AcctUid = _account.Uid; s.AcctPass = DataStore.Protect(_account.Password);
        // The local registration is saved before the server call. If AddPcAsync then fails, this
        // PC stays registered but is not yet listed, as the message says.
        err = DataStore.Save();
        if (err != null) { MessageDialog.Show(this, "저장하지 못했습니다", err); return; }
        err = await _account.AddPcAsync(s.FixedCode, name);
        if (err != null) MessageDialog.Show(this, "계정 목록에 올리지 못했습니다", err + "\n이 PC에는 등록됐으니 잠시 뒤 [등록 풀기] 후 다시 해 보세요.");
        RefreshAccount();
        RefreshTrusted();
        SetStatus("StOk", "이 PC를 계정 " + _account.Id + "에 등록했습니다");
    }

    async void OnAcctShow(object sender, RoutedEventArgs e)
    {
        // Refused while this PC is an authenticated host, so the password is never put on a screen
        // that is being shared.
        if (_role == Role.Host && _authed)
        {
            MessageDialog.Show(this, "지금은 볼 수 없습니다", "다른 PC가 원격으로 연결돼 있는 동안에는 계정 정보를 보여 주지 않습니다.");
            return;
        }
        var s = DataStore.Load();
        // A Windows verification prompt owned by this window must succeed first. Any non-null
        // error aborts.
        var err = await WinVerify.VerifyAsync(new WindowInteropHelper(this).Handle, "리모 계정 " + s.AcctId + "의 암호를 보려고 합니다");
        if (err != null) { MessageDialog.Show(this, "확인하지 못했습니다", err); return; }
        // Unprotect returns null when the stored password cannot be decrypted, and the message
        // shows a fallback instead.
        var pass = DataStore.Unprotect(s.AcctPass ?? "");
        MessageDialog.Show(this, "계정 정보", "아이디: " + s.AcctId + "\n암호: " + (pass ?? "(풀 수 없음 — 이 PC에서 다시 로그인해 등록하세요)") + "\n\n※ 다른 사람이 보지 않게 하세요.");
    }

    async void OnAcctUnregister(object sender, RoutedEventArgs e)
    {
        var s = DataStore.Load();
        if (!MessageDialog.Ask(this, "등록을 풀까요?", "계정 " + s.AcctId + "으로는 더 이상 이 PC에 연결할 수 없습니다. 번호 · 암호로는 연결할 수 있습니다.", "등록 풀기", "취소")) return;
        // The logged-in account is reused only if its uid matches the registration. Otherwise the
        // stored credentials are used to log in.
        var acct = _account != null && _account.Uid == s.AcctUid ? _account : null;
        if (acct == null)
        {
            var pass = DataStore.Unprotect(s.AcctPass ?? "");
            if (pass != null) acct = (await Account.LoginAsync(s.AcctId, pass)).Item1;
        }
        // If neither login works, the server list is left as it is but the local unregistration
        // still goes ahead.
        if (acct != null && s.FixedCode != null) await acct.RemovePcAsync(s.FixedCode); // 계정 목록에서도 뺀다 — 끊기만 하면 다시 등록할 때까지 목록에 남아 오해를 부른다
        // 계정으로 통하던 현재 연결도 끊고 열쇠를 지운다.
        var kid = "acct:" + s.AcctUid;
        // Kicks before the key is deleted, so a viewer that connected with this key is told
        // KEYGONE and dropped.
        KickKey(kid);
        s.Trusted.RemoveAll(t => t.Kid == kid);
        s.AcctId = null; s.AcctUid = null; s.AcctPass = null;
        DataStore.Save();
        RefreshAccount();
        RefreshTrusted();
        SetStatus("StOk", "계정 등록을 풀었습니다");
    }

    void UpdateSpoiler()
    {
        // Masking is on only while this PC hosts an authenticated session. The account line is
        // masked only if it is also registered and visible.
        bool host = _role == Role.Host && _authed && _session != null;
        Spoiler.Set(host, MyCode, MyPass);
        Spoiler.Set(host && AcctRegistered && AcctRow.IsVisible, AcctInfo);
    }

    // 받아 주는 쪽 — 지금 연결에 쓰인 열쇠나 계정이 지워지면 그 연결을 정리.
    void KickKey(string kid)
    {
        var s = _session;
        // Acts only when this window is the authenticated host and the current session was
        // authorized with exactly this key id (_hostKid).
        if (s == null || _role != Role.Host || !_authed || _hostKid != kid) return;
        s.Send("KEYGONE " + kid);
        DropLater(s, kid.StartsWith("acct:") ? "계정 등록을 풀어 연결을 끊었습니다" : "열쇠를 지워 연결을 끊었습니다");
    }

    async void DropLater(Session s0, string why)
    {
        await Task.Delay(800); // 통지가 나간 뒤에 끊는다 (TCP는 순서대로 간다)
        // Ends only if the same session is still current, so a session started during the delay is
        // not ended.
        if (_session == s0) EndSession("StIdle", why);
    }

    // 상대 쪽 — 이 주소록 열쇠가 지워졌다. 다시 붙지 않게 표시하고 연결을 끊는다.
    async void OnKeyGone(string kid)
    {
        // Address-book keys mark their entry Stale, saving only on the first change. Account keys
        // have no address-book entry and instead force an account refresh below.
        bool acct = kid.StartsWith("acct:");
        var peer = _peerCode;
        if (!acct)
        {
            var e = DataStore.Load().Book.FirstOrDefault(x => x.Kid == kid);
            if (e != null && !e.Stale) { e.Stale = true; DataStore.Save(); }
        }
        _savedCode = null; // 끊긴 뒤 지워진 열쇠로 다시 붙지 않도록
        // The helper flag is read before EndSession, and the window is closed at the end after the
        // message has been shown.
        bool helper = _helper; _helperConnected = false; EndSession("StWarn", acct ? "상대 PC가 계정 등록을 풀어 연결이 끊겼습니다" : "상대 PC가 주소록 열쇠를 지워 연결이 끊겼습니다");
        RefreshBook();
        if (acct && _account != null) { _acctFetched = DateTime.MinValue; RefreshAccountQuietly(); }
        await Task.Yield();
        MessageDialog.Show(IsVisible ? this : null,
            acct ? "계정에서 빠졌습니다" : "열쇠가 지워졌습니다",
            (peer != null ? peer.Substring(0, 3) + " " + peer.Substring(3) + " PC" : "상대 PC")
            + (acct ? "에서 [등록 풀기]를 눌러 연결이 끊겼습니다. 계정 목록에서도 빠집니다.\n다시 쓰려면 그 PC에서 [내 계정에 등록]을 누르세요."
                    : "에서 이 주소록 열쇠를 지워 연결이 끊겼습니다.\n다시 쓰려면 번호 · 암호로 연결한 뒤 [주소록에 저장]을 누르세요."));
        if (helper && !_closed) { _quitting = true; Close(); } // 도우미 창은 연결이 끊기면 닫는다
    }

    /// <summary>
    /// _key is this PC's fixed key loaded by LoadFixed. _hostKid is the key id that KickKey
    /// compares against the removed one.
    /// </summary>
    string _key;
    string _hostKid;

    bool FixedOn => DataStore.Exists && !DataStore.Embedded && DataStore.Load().FixedOn;

    void LoadFixed()
    {
        // Helper windows and missing or embedded stores keep whatever code and key they already
        // have.
        if (_helper || !DataStore.Exists || DataStore.Embedded) return;
        var s = DataStore.Load();
        if (!s.FixedOn || string.IsNullOrEmpty(s.FixedKey)) return;
        // The stored code is adopted only when no code is known yet and it is exactly six
        // characters.
        if (_myCode == null && s.FixedCode != null && s.FixedCode.Length == 6) _myCode = s.FixedCode;
        // 재시작 인자로 받은 열쇠가 있으면 그대로 둔다.
        if (!_restartArgs) _key = s.FixedKey;
    }

    static string NewId(int bytes)
    {
        var b = new byte[bytes];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        // URL-safe base64 without padding: 6 bytes become 8 characters, and 32 bytes become 44
        // characters with one '=' trimmed to 43.
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static string Verifier(string key, string pin)
    {
        // HMAC-SHA256 keyed by the random pairing key over "ixlaren-pin|" plus the PIN. The PIN
        // alone does not reproduce the verifier without the key, and the result is 44 base64
        // characters.
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? ""))) // 무작위 비밀이 열쇠
            return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes("ixlaren-pin|" + pin)));
    }

    // forceAsk가 아니면 이번 실행에서 이미 받은 PIN을 다시 쓴다. 취소하면 null.
    string AskPin(Window owner, bool forceAsk)
    {
        if (_pin != null && !forceAsk) return _pin; // 이번 실행에서 묻는 건 한 번
        var dlg = new PinDialog(owner, "주소록 PIN", "주소록에 저장할 때 정한 PIN 6자리를 넣으세요. 리모를 끌 때까지 다시 묻지 않습니다.", "확인", null, false);
        // Cancel returns null and leaves any earlier cached PIN in place.
        if (dlg.ShowDialog() != true) return null;
        _pin = dlg.Pin;
        return _pin;
    }

    // 지금 연결한 피어를 주소록에 저장 (버튼이 보일 때만).
    void SaveToBook(Window owner)
    {
        // Only the viewer side of an authenticated session can pair.
        if (_session == null || !_authed || _role != Role.Viewer) return;
        var exist = DataStore.Load().Book.FirstOrDefault(b => b.Code == _peerCode && b.Kid != null);
        // When no address-book entry has a key yet, the dialog asks for a new PIN. Later saves
        // must repeat the same one.
        bool first = !DataStore.Load().Book.Any(b => b.Kid != null);
        var dlg = new PinDialog(owner, "주소록에 저장",
            "저장하면 다음부터 이 PC의 번호·암호를 몰라도 주소록 PIN만으로 연결합니다. 상대 PC의 번호는 고정됩니다." +
            (first ? "\nPIN은 숫자 6자리이고 어디에도 저장하지 않으니 잊지 마세요." : "\n주소록 PIN을 넣으세요 (처음 정한 것과 같게)."),
            "저장하기", exist != null ? exist.Name : _peerCode + " PC", first);
        if (dlg.ShowDialog() != true) return;
        _pin = dlg.Pin;
        _pairName = dlg.EntryName.Length > 0 ? dlg.EntryName : _peerCode + " PC";
        // Every save creates a fresh key id and key. Only the verifier goes to the peer, and the
        // key stays here until OnPairOk stores it.
        _pairKid = NewId(6);
        _pairKey = NewId(32);
        var vhash = Verifier(_pairKey, _pin);
        // Base64 keeps the machine name as a single token in the space-separated PAIR line.
        var name64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName));
        _session.Send("PAIR " + _pairKid + " " + vhash + " " + name64);
    }

    void OnPairOk(string code)
    {
        if (_pairKid == null || code == null || code.Length != 6) return; // 결과가 아직 없음 — 계속 대기
        var s = DataStore.Load();
        // Entries under the current peer code and under the returned code are both removed, so one
        // PC never has two address-book or recent entries.
        s.Book.RemoveAll(b => b.Code == _peerCode || b.Code == code);
        s.Recent.RemoveAll(r => r.Code == _peerCode || r.Code == code); // 지금 연결로 쓰던 임시 항목 정리
        s.Book.Add(new BookEntry { Name = _pairName, Code = code, Kid = _pairKid, Key = DataStore.Hide(_pairKey), Last = DateTime.UtcNow.Ticks });
        // An embedded store keeps no recent list.
        if (DataStore.Embedded) s.Recent.Clear();
        var err = DataStore.Save();
        // The pending pairing is cleared even when the save failed, so a repeated PAIR-OK cannot
        // store stale keys.
        _pairKid = null; _pairKey = null;
        RefreshBook();
        if (_viewer != null && err == null) { _viewer.SetBookSaved(true); _viewer.SetPeerName(PeerName(code), code); } // 저장되면 배너의 ★도 바로
        if (_viewer != null) _viewer.Notice(err == null ? "주소록에 저장했습니다" : "저장하지 못했습니다",
            err == null ? "다음부터 주소록 [연결] + PIN으로 연결합니다" : err);
    }
}
}
