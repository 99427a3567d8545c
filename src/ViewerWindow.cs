using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ixlaren
{
    /// <summary>
    /// 상대 PC의 화면을 보여 주고, 그 위의 마우스 · 키를 상대에게 보내는 창.
    /// 입력은 SendInput으로 한 줄씩 — K/R 키, M 이동, D/U 단추, W/H 바퀴 (좌표는 상대 화면 픽셀).
    /// </summary>
    public sealed class ViewerWindow : Window
    {
        // --- 설정 (IxlarenSettings에 둔다) ---

        /// <summary>중계로 이어질 때도 영상으로 본다.</summary>
        public static bool RelayHigh
        {
            get => DataStore.Load().RelayHigh;
            set => Keep(s => s.RelayHigh = value);
        }

        /// <summary>연결을 끊으면 상대 PC를 잠근다.</summary>
        public static bool AutoLock
        {
            get => DataStore.Load().AutoLock;
            set => Keep(s => s.AutoLock = value);
        }

        // 폴더가 있을 때만 파일에 남긴다 — 휴대용은 주소록을 쓰기 전에는 아무 파일도 만들지 않는다
        static void Keep(Action<IxlarenSettings> set)
        {
            set(DataStore.Load());
            if (DataStore.Exists && !DataStore.Embedded) DataStore.Save();
        }

        // --- 부르는 쪽이 채우는 것 ---

        public Func<long> BytesSource;
        public Action<bool> MuteChanged;
        public Action<string, bool> SendInput;
        public Action<bool> QualityChosen;
        public Action<int, int> SendMoveFast;
        public Action SendRequested;
        public Action<string> AudioChosen;
        public Action AdminRequested;
        public Action<string> KeysRequested;
        public Action BookRequested;
        public Action<string> OptionChanged;
        public Action PullRequested;

        public event Action HangupRequested;
        public event Action<int> MonitorChosen;
        public event Action<string[]> FilesChosen;

        /// <summary>코드가 닫을 때는 끊기를 다시 알리지 않는다.</summary>
        public bool ClosingByCode { set => _byCode = value; }
        /// <summary>닫히는 중에는 Close를 다시 부를 수 없다.</summary>
        public bool IsClosingNow => _closingNow;
        public TransferBox Transfer { get; }
        public bool PeerCanPull { set => _pull.IsEnabled = value; }
        /// <summary>상대 리모 업데이트는 1.3.9부터 된다.</summary>
        public string PeerVersion { set => _update.IsEnabled = Version.TryParse(value, out var v) && v >= new Version(1, 3, 9); }

        bool _byCode, _closingNow;
        string _peerName;
        bool _saved, _control = true, _full, _game, _high, _muted;
        WindowState _stateBeforeFull;

        // 화면: w×h 칸에 그림과 커서를 겹쳐 두고 Viewbox로 창에 맞춘다 — 마우스 좌표가 곧 상대 픽셀
        WriteableBitmap _bmp;
        readonly Grid _screen = new Grid();
        readonly Image _img = new Image { Stretch = Stretch.Fill };
        readonly Image _cursor = new Image { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        readonly Canvas _cursorLayer = new Canvas { IsHitTestVisible = false };
        int _lastX, _lastY;

        // 커서 모양 (40번 조각을 모은다)
        int _shapeId = -1, _hotX, _hotY;
        byte[][] _shapeParts;
        bool _shapeKnown;

        // 숫자
        int _frames, _senderFps, _senderKbps, _quality;
        double _ping;
        long _lastBytes;
        string _mode = "";
        VideoReceiver.Stat _vstat;
        readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };

        // 창의 것들
        readonly StackPanel _topStack = new StackPanel();
        readonly Border _top;
        readonly WrapPanel _tools = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        readonly TextBlock _name = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock _method = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        readonly Border _relayBadge, _tunnelBadge;
        readonly TextBlock _xferText = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        readonly TextBlock _stats = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "-" };
        readonly Button _btnControl = new Button(), _btnFull = new Button(), _btnGame = new Button(), _btnHigh = new Button(),
            _btnSound = new Button(), _btnKeys = new Button(), _btnAdmin = new Button(), _btnFiles = new Button(),
            _btnBook = new Button(), _btnHangup = new Button();
        readonly MenuItem _pull = new MenuItem { Header = "상대 PC에서 가져오기", IsEnabled = false };
        readonly MenuItem _update = new MenuItem { Header = "상대 리모 업데이트", IsEnabled = false };
        readonly List<MenuItem> _soundItems = new List<MenuItem>();
        readonly StackPanel _mons = new StackPanel { Orientation = Orientation.Horizontal };
        readonly Border _toast;
        readonly TextBlock _toastText = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 14 };

        // 전체 화면의 손잡이와 그 아래 판
        readonly Grid _area = new Grid { ClipToBounds = true };
        readonly StackPanel _handleBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
        readonly TranslateTransform _handleShift = new TranslateTransform();
        readonly Border _handle;
        readonly Border _handlePanel;
        readonly Border _toolsHost = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(6) };
        Point _handleDown;
        double _handleStart;
        bool _handleDragged;
        DateTime _topSince = DateTime.MinValue;

        // 키보드 훅 · 게임 모드
        IntPtr _hwnd, _kbHook;
        HookProc _kbProc;
        readonly HashSet<long> _keysDown = new HashSet<long>();
        bool _ctrl, _alt;
        int _swallowUp = -1;
        RawMouse _raw;

        public ViewerWindow(string peerCode, string peerName, string methodLabel)
        {
            Width = 1280; Height = 800;
            Background = Brushes.Black;
            FontFamily = (FontFamily)FindResource("Pret");
            Transfer = new TransferBox { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12) };

            // 위 줄: 이름 · 연결 방법 · 배지 · 송수신 글 · 숫자
            _relayBadge = Badge("중계", "Sub", "서버 중계로 이어져 있습니다");
            _tunnelBadge = Badge("돌아가는 중", "StWarn", "직접 연결이 막혀 밖으로 돌아가는 길로 이어져 있습니다 (조금 느릴 수 있음)");
            _method.Text = methodLabel;
            _method.Foreground = Br("Sub");
            _xferText.Foreground = Br("Sub");
            _stats.Foreground = Br("Sub");
            var info = new DockPanel();
            DockPanel.SetDock(_stats, Dock.Right);
            info.Children.Add(_stats);
            info.Children.Add(Row(_name, _method, _relayBadge, _tunnelBadge, _xferText));

            // 도구 단추
            _btnControl.Click += (s, e) => SetControl(!_control);
            _btnControl.ToolTip = "조작하기 / 보기만 (Ctrl+Alt+C)";
            _btnFull.Click += (s, e) => SetFull(!_full);
            _btnFull.ToolTip = "전체 화면 (Ctrl+Alt+Enter)";
            _btnGame.Click += (s, e) => SetGame(!_game);
            _btnGame.ToolTip = "마우스를 창 안에 가두고 움직인 양만 보냅니다 (Ctrl+Alt+G)";
            _btnHigh.Click += (s, e) => { _high = !_high; QualityChosen?.Invoke(_high); Paint(); };
            _btnHigh.ToolTip = "고화질(영상) / 보통 화질(바뀐 부분만 JPEG)";

            var sound = new ContextMenu();
            foreach (var (code, label) in new[] { ("A", "자동"), ("P", "원음"), ("C", "압축"), ("", "끄기") })
            {
                // "A" (자동) starts checked to match the initial state.
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = code == "A" };
                item.Click += (s, e) => ChooseSound(code, item);
                _soundItems.Add(item);
                sound.Items.Add(item);
            }
            DropDown(_btnSound, sound);
            _btnSound.ToolTip = "상대 PC의 소리 (고화질일 때)";

            var keys = new ContextMenu();
            foreach (var (code, label) in new[] {
                ("CAD", "Ctrl+Alt+Del"), ("LOCK", "잠그기 (Win+L)"), ("TASKMGR", "작업 관리자"), ("WIN", "시작 메뉴"),
                ("WIN_D", "바탕 화면 보기"), ("WIN_E", "탐색기"), ("WIN_R", "실행"), ("ALT_TAB", "Alt+Tab"),
                ("ALT_F4", "Alt+F4"), ("WIN_SHIFT_S", "화면 캡처"), ("HANGUL", "한/영"), ("REBOOT", "PC 다시 시작") })
                keys.Items.Add(Item(label, () => KeysRequested?.Invoke(code)));
            _update.Click += (s, e) => KeysRequested?.Invoke("UPDATE");
            keys.Items.Add(_update);
            keys.Items.Add(new Separator());
            keys.Items.Add(Option("중계 중에도 고화질", RelayHigh, on => { RelayHigh = on; OptionChanged?.Invoke("RELAYHQ " + (on ? "1" : "0")); }));
            keys.Items.Add(Option("연결을 끊으면 상대 PC 잠그기", AutoLock, on => { AutoLock = on; OptionChanged?.Invoke("AUTOLOCK " + (on ? "1" : "0")); }));
            DropDown(_btnKeys, keys);
            _btnKeys.ToolTip = "이 PC가 가로채는 키를 상대 PC에서 누릅니다";

            _btnAdmin.Click += (s, e) => AdminRequested?.Invoke();
            _btnAdmin.ToolTip = "상대 PC의 리모를 관리자 권한으로 다시 켭니다 (그 PC 앞에서 [예])";

            var files = new ContextMenu();
            files.Items.Add(Item("상대 PC로 보내기", () => SendRequested?.Invoke()));
            _pull.Click += (s, e) => PullRequested?.Invoke();
            files.Items.Add(_pull);
            DropDown(_btnFiles, files);

            _btnBook.Click += (s, e) => BookRequested?.Invoke();
            _btnBook.ToolTip = "다음부터 주소록 PIN만으로 연결합니다";
            _btnHangup.Click += (s, e) => Close();

            foreach (var b in new UIElement[] { _btnControl, _btnFull, _btnGame, _btnHigh, _btnSound, _btnKeys, _btnAdmin, _mons, _btnFiles, _btnBook, _btnHangup })
            {
                if (b is Button btn) btn.Margin = new Thickness(0, 0, 6, 0);
                _tools.Children.Add(b);
            }
            _topStack.Children.Add(info);
            _topStack.Children.Add(_tools);
            _top = new Border { Background = Br("Card"), Padding = new Thickness(10, 8, 10, 8), Child = _topStack };

            // 화면
            _screen.Children.Add(_img);
            _cursorLayer.Children.Add(_cursor);
            _screen.Children.Add(_cursorLayer);
            _screen.Background = Brushes.Black;
            _screen.MouseMove += OnMouseMove;
            _screen.MouseDown += OnMouseDown;
            _screen.MouseUp += OnMouseUp;
            _screen.MouseWheel += OnMouseWheel;
            PreviewMouseMove += OnTopEdge;
            var view = new Viewbox { Child = _screen, Stretch = Stretch.Uniform };

            // 알림 글
            _toast = new Border
            {
                Child = _toastText, Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x20, 0x20, 0x20)), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 40), MaxWidth = 640,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed
            };
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };

            // 전체 화면의 손잡이: 누르면 판이 열리고, 옆으로 끌면 옮긴다
            _handle = new Border
            {
                Width = 64, Height = 14, CornerRadius = new CornerRadius(0, 0, 7, 7), Background = Br("Card"), Opacity = 0.85,
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = "도구 · 전체 화면 끝내기 · 연결 끊기 (옆으로 끌어 옮길 수 있음)"
            };
            _handle.MouseLeftButtonDown += OnHandleDown;
            _handle.MouseMove += OnHandleMove;
            _handle.MouseLeftButtonUp += OnHandleUp;
            var toolsBtn = new Button { Content = "도구 ▾", Margin = new Thickness(0, 0, 6, 0) };
            toolsBtn.Click += (s, e) => _toolsHost.Visibility = _toolsHost.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            var endFull = new Button { Content = "전체 화면 끝내기", Margin = new Thickness(0, 0, 6, 0) };
            endFull.Click += (s, e) => SetFull(false);
            var hang = new Button { Content = "연결 끊기" };
            hang.Click += (s, e) => Close();
            _handlePanel = new Border
            {
                Child = Row(toolsBtn, endFull, hang), Background = Br("Card"), Padding = new Thickness(6), CornerRadius = new CornerRadius(0, 0, 8, 8),
                HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed
            };
            _toolsHost.Background = Br("Card");
            _handleBox.Children.Add(_handle);
            _handleBox.Children.Add(_handlePanel);
            _handleBox.Children.Add(_toolsHost);
            _handleBox.RenderTransform = _handleShift;

            _area.Children.Add(view);
            _area.Children.Add(Transfer);
            _area.Children.Add(_toast);
            _area.Children.Add(_handleBox);
            // A size change moves the clip area, so the clip is computed again.
            _area.SizeChanged += (s, e) => { PlaceHandle(); if (_game) ClipToPicture(); };

            var root = new DockPanel();
            DockPanel.SetDock(_top, Dock.Top);
            root.Children.Add(_top);
            root.Children.Add(_area);
            Content = root;

            SetPeerName(peerName, peerCode);
            Paint();

            _tick.Tick += (s, e) => ShowStats();
            _tick.Start();
            SourceInitialized += OnSourceInitialized;
            // The hook is installed only while the window is active and control is on.
            Activated += (s, e) => { if (_control) HookKeys(); };
            // Losing focus also leaves game mode, so the cursor is not kept clipped while another
            // window is in front.
            Deactivated += (s, e) => { UnhookKeys(); SetGame(false); };
            PreviewKeyDown += OnPreviewKeyDown;
        }

        // --- 그림 ---------------------------------------------------------------

        /// <summary>매 장마다 불린다 — 크기가 바뀔 때만 새로 만든다.</summary>
        public void SetSize(int w, int h)
        {
            // Called every frame, so the bitmap is replaced only when the size changes. A new
            // bitmap starts blank until the next full frame arrives.
            if (w <= 0 || h <= 0 || (_bmp != null && _bmp.PixelWidth == w && _bmp.PixelHeight == h)) return;
            _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
            _img.Source = _bmp;
            _screen.Width = w; _screen.Height = h;
        }

        /// <summary>한 장 전체. WritePixels가 복사하므로 돌아간 뒤 버퍼를 다시 써도 된다.</summary>
        public void PutFrame(int w, int h, byte[] bgra)
        {
            // A frame of a size other than the current bitmap is dropped. SetSize must run first.
            if (_bmp == null || _bmp.PixelWidth != w || _bmp.PixelHeight != h) return;
            // Bgr32 uses 4 bytes per pixel, so the buffer must hold at least w*h*4 bytes.
            _bmp.WritePixels(new Int32Rect(0, 0, w, h), bgra, w * 4, 0);
        }

        /// <summary>바뀐 조각 (Bgr32, 한 줄 w*4).</summary>
        public void PutTile(int x, int y, int w, int h, byte[] px)
        {
            // A tile that reaches past the bitmap edge is dropped whole, not clipped.
            if (_bmp == null || x < 0 || y < 0 || x + w > _bmp.PixelWidth || y + h > _bmp.PixelHeight) return;
            _bmp.WritePixels(new Int32Rect(x, y, w, h), px, w * 4, 0);
        }

        public void FrameDone() => _frames++;

        /// <summary>상대 커서 모양: 40번 조각 [종류 · id 2 · 순번 · 개수 · 핫스팟 x 2 · y 2 · 예비] + PNG 조각.</summary>
        public void PutCursorShape(byte[] b)
        {
            // A piece must carry at least one byte past the header.
            if (b.Length <= CursorShare.Header) return;
            // Header fields are little-endian: the id is b[1..2], then index b[3] and count b[4].
            // For example, b[1]=0x34 and b[2]=0x12 give id 0x1234.
            int id = b[1] | (b[2] << 8), idx = b[3], cnt = b[4];
            if (cnt == 0 || idx >= cnt) return;
            if (id != _shapeId || _shapeParts == null || _shapeParts.Length != cnt)
            {
                // A finished shape leaves _shapeParts null. Further pieces with the same id are
                // dropped, so a new shape needs a new id.
                if (id == _shapeId && _shapeParts == null) return;   // 이미 다 모은 모양을 다시 보냈다
                _shapeId = id; _shapeParts = new byte[cnt][];
            }
            // A repeated index overwrites the earlier piece. The PNG is built only once every slot
            // is filled.
            _shapeParts[idx] = b;
            foreach (var p in _shapeParts) if (p == null) return;
            var png = new MemoryStream();
            foreach (var p in _shapeParts) png.Write(p, CursorShare.Header, p.Length - CursorShare.Header);
            // Cleared before decoding, so a later piece of the same id is treated as already
            // assembled.
            _shapeParts = null;
            try
            {
                png.Position = 0;
                var img = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                _cursor.Source = img;
                _cursor.Width = img.PixelWidth; _cursor.Height = img.PixelHeight;
                // The hotspot is read from whichever piece arrived last.
                _hotX = b[5] | (b[6] << 8); _hotY = b[7] | (b[8] << 8);
                _shapeKnown = true;
                Paint();
            }
            catch (Exception ex) { Log.Write("커서 모양을 풀지 못함 " + ex.Message); }
        }

        /// <summary>상대 커서 자리. -1, -1이면 숨김.</summary>
        public void SetCursor(int x, int y)
        {
            if (x < 0 || y < 0) { _cursor.Visibility = Visibility.Collapsed; return; }
            _lastX = x; _lastY = y;
            Canvas.SetLeft(_cursor, x - _hotX);
            Canvas.SetTop(_cursor, y - _hotY);
            _cursor.Visibility = _shapeKnown ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- 숫자 · 표시 ----------------------------------------------------------

        public void SetVideoStats(VideoReceiver.Stat st) => _vstat = st;

        public void SetSenderStats(int fps, int kbps) { _senderFps = fps; _senderKbps = kbps; }

        public void SetQuality(int q) => _quality = q;

        public void SetPing(double ms) => _ping = ms;

        public void SetMethod(string text) => _method.Text = text;

        /// <summary>
        /// JPEG quality is cleared until the next SetQuality after a mode change.
        /// </summary>
        public void SetMode(string mode) { _mode = mode ?? ""; _quality = 0; ShowStats(); }

        void ShowStats()
        {
            long bytes = BytesSource != null ? BytesSource() : 0;
            // Runs once a second, so the byte difference is per second. For example, 1,250,000
            // bytes gives 10.0 Mbps. Max(0, …) keeps a counter reset from showing a negative rate.
            double mbps = Math.Max(0, bytes - _lastBytes) * 8 / 1e6;
            _lastBytes = bytes;
            _stats.Text = $"{_frames}장/초 · {mbps:0.0}Mbps · 핑 {Math.Round(_ping)}ms · {_mode}" + (_quality > 0 ? $" · JPEG {_quality}" : "");
            _frames = 0;
            // _senderKbps is in kbit/s. For example, 8500 shows as 8.5Mbps.
            var tip = $"보낸 장 수 {_senderFps}장/초 · 목표 속도 {_senderKbps / 1000.0:0.0}Mbps";
            if (_vstat != null)
                tip += $"\n끊김 {_vstat.Lost} · 복구 {_vstat.Fixed} · 풀기 평균 {_vstat.DecAvg}ms 최대 {_vstat.DecMax}ms";
            _stats.ToolTip = tip;
        }

        /// <summary>중계 · 돌아가는 길 배지.</summary>
        public void SetRelay(bool relay, bool tunnel)
        {
            // The detour badge takes the place of the relay badge when both apply.
            _relayBadge.Visibility = relay && !tunnel ? Visibility.Visible : Visibility.Collapsed;
            _tunnelBadge.Visibility = tunnel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>영상을 받을 수 없으면 고화질 · 소리를 누를 수 없게.</summary>
        public void SetHighAvailable(bool ok)
        {
            // This also turns high quality on or off to match what is available.
            _high = ok;
            _btnHigh.IsEnabled = ok;
            _btnSound.IsEnabled = ok;
            Paint();
        }

        public void SetMonitors(int count, int index)
        {
            _mons.Children.Clear();
            // With one monitor no choice buttons are shown.
            if (count < 2) return;
            for (int i = 0; i < count; i++)
            {
                // A copy per loop pass, so each button reports its own index.
                int n = i;
                var b = new Button { Style = (Style)FindResource("ChoiceButton"), Content = "화면 " + (i + 1), Tag = i == index ? "on" : null, Margin = new Thickness(0, 0, 6, 0), ToolTip = "상대 PC의 이 모니터를 봅니다" };
                b.Click += (s, e) => MonitorChosen?.Invoke(n);
                _mons.Children.Add(b);
            }
        }

        public void SetPeerName(string name, string code)
        {
            _peerName = name;
            Title = name + " — " + AppInfo.Title;
            _name.Text = (_saved ? "★ " : "") + name;
            _name.ToolTip = code;
        }

        /// <summary>저장했으면 ★, 저장 단추는 저장하지 않았을 때만.</summary>
        public void SetBookSaved(bool saved)
        {
            _saved = saved;
            _btnBook.Visibility = saved ? Visibility.Collapsed : Visibility.Visible;
            _name.Text = (_saved ? "★ " : "") + _peerName;
        }

        /// <summary>상대 리모가 이미 관리자면 다시 켜기를 감춘다.</summary>
        public void SetPeerAdmin(bool admin) => _btnAdmin.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;

        public void Notice(string title, string body) => MessageDialog.Show(this, title, body);

        public void Toast(string text)
        {
            _toastText.Text = AppInfo.KeepWords(text);
            _toast.Visibility = Visibility.Visible;
            // Restarting gives every new toast the full 6 seconds.
            _toastTimer.Stop(); _toastTimer.Start();
        }

        public void SetTransfer(string text)
        {
            _xferText.Text = text;
            _xferText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // 단추 그림을 지금 상태로
        void Paint()
        {
            Icons.Set(_btnControl, _control ? Icons.Control : Icons.NoControl, _control ? Icons.ControlAccent : Icons.NoControlAccent, "조작", _control);
            Icons.Set(_btnFull, Icons.Full, Icons.FullAccent, "전체 화면", _full);
            Icons.Set(_btnGame, Icons.Game, Icons.GameAccent, "게임 모드", _game);
            Icons.Set(_btnHigh, Icons.HighQ, Icons.HighQAccent, _high ? "고화질 끄기" : "고화질 켜기", _high);
            Icons.Set(_btnSound, _muted ? Icons.Mute : Icons.Sound, _muted ? Icons.MuteAccent : Icons.SoundAccent, "소리 ▾", !_muted);
            Icons.Set(_btnKeys, Icons.Keyboard, Icons.KeyboardAccent, "단축키 전송 ▾", false);
            Icons.Set(_btnAdmin, Icons.Admin, Icons.AdminAccent, "관리자로 다시 켜기", false);
            Icons.Set(_btnFiles, Icons.FileUp, Icons.FileUpAccent, "파일 ▾", false);
            Icons.Set(_btnBook, Icons.Book, Icons.BookAccent, "주소록에 저장", false);
            Icons.Set(_btnHangup, Icons.Unplug, Icons.UnplugAccent, "연결 끊기", false);
            // 조작하는 동안은 상대 커서만 보인다 (게임 모드에서는 그것도 상대가 정한다)
            _screen.Cursor = _control && (_shapeKnown || _game) ? Cursors.None : null;
        }

        void ChooseSound(string code, MenuItem chosen)
        {
            foreach (var i in _soundItems) i.IsChecked = i == chosen;
            // An empty code means off. AudioChosen is raised only for a real choice.
            _muted = code == "";
            MuteChanged?.Invoke(_muted);
            if (!_muted) AudioChosen?.Invoke(code);
            Paint();
        }

        // --- 조작 · 전체 화면 · 게임 모드 ---------------------------------------------

        void SetControl(bool on)
        {
            _control = on;
            if (on) { if (IsActive) HookKeys(); }
            else { UnhookKeys(); SetGame(false); }
            Paint();
        }

        void SetFull(bool on)
        {
            if (_full == on) return;
            _full = on;
            if (on)
            {
                // Remembers whether the window was maximized, so leaving full screen restores it.
                _stateBeforeFull = WindowState;
                WindowState = WindowState.Normal;   // 테두리를 없앤 뒤 다시 키워야 작업 표시줄까지 덮는다
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                _top.Visibility = Visibility.Collapsed;
                // An element can have only one parent. The tool row must leave _topStack before it
                // becomes _toolsHost's child.
                _topStack.Children.Remove(_tools);
                _toolsHost.Child = _tools;
                _handleBox.Visibility = Visibility.Visible;
            }
            else
            {
                _handleBox.Visibility = Visibility.Collapsed;
                _handlePanel.Visibility = Visibility.Collapsed;
                _toolsHost.Visibility = Visibility.Collapsed;
                // The reverse order holds on the way back: detach from _toolsHost before adding to
                // _topStack again.
                _toolsHost.Child = null;
                _topStack.Children.Add(_tools);
                _top.Visibility = Visibility.Visible;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = _stateBeforeFull;
            }
            Paint();
        }

        void SetGame(bool on)
        {
            // Deactivated and OnClosed call this repeatedly. The guard keeps RawMouse from being
            // disposed twice or opened again.
            if (_game == on) return;
            // Game mode needs control. SetControl(true) never calls SetGame, so this does not
            // loop.
            if (on && !_control) SetControl(true);
            _game = on;
            if (on)
            {
                _raw = new RawMouse((dx, dy) => SendMoveFast?.Invoke(dx, dy));
                ClipToPicture();
            }
            else
            {
                _raw?.Dispose(); _raw = null;
                ClipCursor(IntPtr.Zero);
            }
            Paint();
        }

        // 마우스를 그림 안에 가둔다
        void ClipToPicture()
        {
            // Without a bitmap, or while the picture is hidden, the cursor is left free. The
            // SizeChanged handler clips again later.
            if (_bmp == null || !_screen.IsVisible) return;
            // PointToScreen includes the Viewbox scaling, so the rectangle is the picture as
            // drawn, in screen pixels.
            var a = _screen.PointToScreen(new Point(0, 0));
            var b = _screen.PointToScreen(new Point(_screen.Width, _screen.Height));
            var r = new RECT { Left = (int)a.X, Top = (int)a.Y, Right = (int)b.X, Bottom = (int)b.Y };
            ClipCursor(ref r);
        }

        /// <summary>
        /// HandlePos is the offset from center as a share of the area width. For example, 0.25 on a
        /// 1920-wide area moves the handle 480 px right.
        /// </summary>
        void PlaceHandle() => _handleShift.X = DataStore.Load().HandlePos * _area.ActualWidth;

        void OnHandleDown(object sender, MouseButtonEventArgs e)
        {
            _handleDown = e.GetPosition(this);
            _handleStart = _handleShift.X;
            _handleDragged = false;
            _handle.CaptureMouse();
            e.Handled = true;
        }

        void OnHandleMove(object sender, MouseEventArgs e)
        {
            if (!_handle.IsMouseCaptured) return;
            double dx = e.GetPosition(this).X - _handleDown.X;
            // Movement of 4 px or less still counts as a click, which opens or closes the panel.
            if (Math.Abs(dx) > 4) _handleDragged = true;
            if (!_handleDragged) return;
            // Keeps the handle inside the area. For example, with a 1920 width and a 64 handle it
            // can move ±928 px.
            double half = Math.Max(0, (_area.ActualWidth - _handle.Width) / 2);
            _handleShift.X = Math.Max(-half, Math.Min(half, _handleStart + dx));
        }

        void OnHandleUp(object sender, MouseButtonEventArgs e)
        {
            if (!_handle.IsMouseCaptured) return;
            _handle.ReleaseMouseCapture();
            e.Handled = true;
            if (_handleDragged)
            {
                // 가운데에서 떨어진 만큼을 너비에 대한 비로 남긴다 (0이면 가운데)
                double x = _handleShift.X, w = Math.Max(1, _area.ActualWidth);
                Keep(s => s.HandlePos = x / w);
            }
            else _handlePanel.Visibility = _handlePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        // 보기만일 때의 단축키 (조작 중에는 키보드 훅이 받는다)
        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            // These shortcuts reach WPF only when the keyboard hook is not swallowing keys, for
            // example in view-only mode.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Alt))
            {
                if (k == Key.C) { Shortcut(0x43); e.Handled = true; }
                else if (k == Key.Enter) { Shortcut(0x0D); e.Handled = true; }
                else if (k == Key.G) { Shortcut(0x47); e.Handled = true; }
            }
            else if (k == Key.Escape && _full && !_control) { SetFull(false); e.Handled = true; }
        }

        void Shortcut(int vk)
        {
            // Uses the same virtual-key codes as the hook, so both paths share one switch: C,
            // Enter and G.
            if (vk == 0x43) SetControl(!_control);
            else if (vk == 0x0D) SetFull(!_full);
            else if (vk == 0x47) SetGame(!_game);
        }

        // --- 마우스 ---------------------------------------------------------------

        // 그림 위 자리 = 상대 화면 픽셀 (Viewbox 안의 w×h 칸)
        bool Pos(MouseEventArgs e, out int x, out int y)
        {
            // Defaults to the last position. In game mode that is the cursor position the peer
            // reported through SetCursor.
            x = _lastX; y = _lastY;
            if (_bmp == null || !_control) return false;
            if (_game) return true;   // 게임 모드에서는 상대가 알려 준 커서 자리에서 누른다
            var p = e.GetPosition(_screen);
            x = Math.Max(0, Math.Min(_bmp.PixelWidth - 1, (int)p.X));
            y = Math.Max(0, Math.Min(_bmp.PixelHeight - 1, (int)p.Y));
            return true;
        }

        static string ButtonName(MouseButton b) =>
            b == MouseButton.Left ? "L" : b == MouseButton.Right ? "R" : b == MouseButton.Middle ? "M" : b == MouseButton.XButton1 ? "X1" : "X2";

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Game mode sends moves as raw deltas instead. An unchanged pixel sends nothing.
            if (_game || !Pos(e, out int x, out int y) || (x == _lastX && y == _lastY)) return;
            _lastX = x; _lastY = y;
            SendInput?.Invoke($"M {x} {y}", false);
        }

        // 전체 화면에서 맨 위에 잠깐 멈췄다가 한 번 더 밀면 손잡이 판을 연다
        void OnTopEdge(object sender, MouseEventArgs e)
        {
            // Y below 1 means the top pixel row. The timer restarts whenever the pointer leaves
            // it.
            if (!_full || e.GetPosition(this).Y >= 1) { _topSince = DateTime.MinValue; return; }
            // The panel opens on the first move at least 400 ms after reaching the edge. Resting
            // still never opens it.
            if (_topSince == DateTime.MinValue) _topSince = DateTime.UtcNow;
            else if ((DateTime.UtcNow - _topSince).TotalMilliseconds >= 400) { _handlePanel.Visibility = Visibility.Visible; _topSince = DateTime.MinValue; }
        }

        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!Pos(e, out int x, out int y)) return;
            _screen.CaptureMouse();   // 창 밖에서 떼도 떼기가 온다
            SendInput?.Invoke($"D {ButtonName(e.ChangedButton)} {x} {y}", true);
            e.Handled = true;
        }

        void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!Pos(e, out int x, out int y)) return;
            SendInput?.Invoke($"U {ButtonName(e.ChangedButton)} {x} {y}", true);
            // Capture ends only when left, right and middle are all up.
            if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released)
                _screen.ReleaseMouseCapture();
            e.Handled = true;
        }

        void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!Pos(e, out int x, out int y)) return;
            SendInput?.Invoke($"W {e.Delta} {x} {y}", false);
            e.Handled = true;
        }

        void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            ShellDrop.Attach(this, f => FilesChosen?.Invoke(f));
            // 가로 바퀴는 WPF가 알려 주지 않는다
            HwndSource.FromHwnd(_hwnd)?.AddHook((IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled) =>
            {
                // Only acts while the pointer is over the picture and control is on. Otherwise the
                // message goes on to WPF.
                if (msg == WM_MOUSEHWHEEL && _screen.IsMouseOver && _bmp != null && _control)
                {
                    // The high word of wParam is a signed delta. Casting to short keeps the sign,
                    // so 0xFF88 becomes -120.
                    int d = (short)((wp.ToInt64() >> 16) & 0xFFFF);
                    var p = Mouse.GetPosition(_screen);
                    int x = _game ? _lastX : Math.Max(0, Math.Min(_bmp.PixelWidth - 1, (int)p.X));
                    int y = _game ? _lastY : Math.Max(0, Math.Min(_bmp.PixelHeight - 1, (int)p.Y));
                    SendInput?.Invoke($"H {d} {x} {y}", false);
                    handled = true;
                }
                return IntPtr.Zero;
            });
        }

        // --- 키보드: 창이 맨 앞이면 Win · Alt+Tab · 한/영까지 모두 상대에게 ----------------------

        void HookKeys()
        {
            // Activated fires again each time the window is focused, so a second hook is never
            // installed.
            if (_kbHook != IntPtr.Zero) return;
            // Keeps the delegate in a field so it stays alive while the native hook holds a
            // pointer to it. A delegate that is only a temporary could be collected and the hook
            // would call freed code.
            _kbProc = OnKey;
            _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbProc, GetModuleHandle(null), 0);
            // Keys pressed while unhooked were never seen, so the modifier state starts over as
            // not held.
            _ctrl = _alt = false;
        }

        void UnhookKeys()
        {
            if (_kbHook != IntPtr.Zero) { UnhookWindowsHookEx(_kbHook); _kbHook = IntPtr.Zero; }
            // 누른 채 나간 키는 상대에서도 뗀다
            foreach (var k in _keysDown) SendInput?.Invoke($"R {k >> 1} {k & 1}", true);
            _keysDown.Clear();
        }

        /// <summary>
        /// Runs for every key press in the system while installed. It acts only when this window is
        /// in front and control is on; otherwise the key goes to the next hook. Returning 1 keeps
        /// the key from reaching the local system, so Win, Alt+Tab and 한/영 act on the peer only.
        /// </summary>
        IntPtr OnKey(int code, IntPtr wp, ref KBDLLHOOKSTRUCT k)
        {
            if (code < 0 || !_control || GetForegroundWindow() != _hwnd) return CallNextHookEx(IntPtr.Zero, code, wp, ref k);
            int msg = wp.ToInt32();
            bool down = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
            int vk = (int)k.vkCode, ext = (int)(k.flags & 1);
            // Left, right and generic Ctrl all set one flag. Releasing any of them clears it, even
            // if the other is still held.
            if (vk == 0xA2 || vk == 0xA3 || vk == 0x11) _ctrl = down;
            if (vk == 0xA4 || vk == 0xA5 || vk == 0x12) _alt = down;
            // 이 창의 단축키는 보내지 않는다
            if (down && _ctrl && _alt && (vk == 0x43 || vk == 0x0D || vk == 0x47))
            {
                // Remembers the shortcut key so its key-up is swallowed too. Ctrl and Alt
                // themselves were already sent down to the peer, and their ups still go through.
                _swallowUp = vk;
                // The shortcut runs later on the dispatcher, so the hook callback returns at once.
                Dispatcher.BeginInvoke(new Action(() => Shortcut(vk)));
                return (IntPtr)1;
            }
            if (!down && vk == _swallowUp) { _swallowUp = -1; return (IntPtr)1; }
            // Packs the key as vk shifted left one bit, plus the extended flag. For example, vk
            // 0x25 with ext 1 becomes 75. UnhookKeys splits it back with k >> 1 and k & 1.
            long key = ((long)vk << 1) | (long)ext;
            if (down) _keysDown.Add(key); else _keysDown.Remove(key);
            SendInput?.Invoke($"{(down ? "K" : "R")} {vk} {ext}", true);
            return (IntPtr)1;
        }

        // --- 닫기 ---------------------------------------------------------------

        protected override void OnClosing(CancelEventArgs e)
        {
            // Set before the handlers run, so IsClosingNow is already true inside them.
            _closingNow = true;
            base.OnClosing(e);
            // Hangup is raised only for a close from the user. A close from code sets
            // ClosingByCode first.
            if (!_byCode) HangupRequested?.Invoke();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Both timers stop, the global hook is removed and any cursor clip is released.
            // Otherwise they would outlive the window.
            _tick.Stop();
            _toastTimer.Stop();
            UnhookKeys();
            SetGame(false);
            base.OnClosed(e);
        }

        // --- 짜기 도우미 ----------------------------------------------------------

        Brush Br(string key) => (Brush)FindResource(key);

        static StackPanel Row(params UIElement[] items)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var i in items) p.Children.Add(i);
            return p;
        }

        Border Badge(string text, string colorKey, string tip) => new Border
        {
            Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 12 },
            Background = Br(colorKey), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, ToolTip = tip
        };

        static MenuItem Item(string header, Action click)
        {
            var i = new MenuItem { Header = header };
            i.Click += (s, e) => click();
            return i;
        }

        static MenuItem Option(string header, bool on, Action<bool> changed)
        {
            var i = new MenuItem { Header = header, IsCheckable = true, IsChecked = on };
            i.Click += (s, e) => changed(i.IsChecked);
            return i;
        }

        // ▾ 단추: 누르면 아래로 메뉴
        static void DropDown(Button b, ContextMenu menu)
        {
            b.ContextMenu = menu;
            b.Click += (s, e) => { menu.PlacementTarget = b; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; };
        }

        // --- Win32 ---------------------------------------------------------------

        const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_MOUSEHWHEEL = 0x020E;

        [StructLayout(LayoutKind.Sequential)]
        struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        delegate IntPtr HookProc(int code, IntPtr wp, ref KBDLLHOOKSTRUCT k);

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr mod, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wp, ref KBDLLHOOKSTRUCT k);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool ClipCursor(ref RECT r);
        [DllImport("user32.dll")] static extern bool ClipCursor(IntPtr none);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
    }
}
