/*
 * Builds the home window, where this PC's own number and password are shown and the number of
 * another PC is entered, and wires up everything that runs for the life of the process. The
 * constructor first sets per-instance state, then reads command-line arguments that may replace
 * the freshly generated key, password and number, then hooks the load sequence, the Windows
 * session end, wake from sleep and closing. When loading finishes, the window prepares itself and
 * then branches by mode: helper, system, or normal, where the normal mode also checks for updates.
 * Other members build small modal dialogs, create a dedicated executable holding chosen
 * address-book entries, relaunch elevated through "runas" with arguments that ReadRestartArgs
 * reads back, handle the tray, and send batched mouse movement.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Ixlaren
{
    // 기본 화면. 이 PC의 번호와 연결할 PC 입력.
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            _acctFetched = DateTime.MinValue;
            _bookDots = new List<KeyValuePair<string, System.Windows.Shapes.Ellipse>>();
            _acctDots = new List<KeyValuePair<string, System.Windows.Shapes.Ellipse>>();
            // The "N" format gives 32 hex digits with no dashes, so _myId is the first 8 of them
            // and _key is the full 32.
            _myId = Guid.NewGuid().ToString("N").Substring(0, 8);
            _key = Guid.NewGuid().ToString("N");
            // Index 0 of the argument array is the executable path, so "> 0" counts the flag only
            // as a real argument; a missing flag gives -1.
            _startTray = Array.IndexOf(Environment.GetCommandLineArgs(), "--tray") > 0;
            _system = Array.IndexOf(Environment.GetCommandLineArgs(), "--system") > 0;
            _maxRetries = MaxRetries;
            _moveLock = new object();
            _moveClock = Stopwatch.StartNew();
            _clip = new ClipboardWatcher();
            _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _lastRecv = DateTime.MinValue;
            _live = new HashSet<string>();
            _waitUntil = DateTime.MinValue;
            _directSince = DateTime.MaxValue;
            _viewerHz = 60;
            _probeKbps = -1;
            _keySeq = 1099511627776L;
            _inputLock = new object();

            InitializeComponent();
            Title = "리모 v" + AppInfo.Version;
            ChipVersion.Text = "v" + AppInfo.Version;
            ChipPc.Text = Environment.MachineName;
            var ips = AppInfo.LocalIPv4();
            ChipIp.Text = ips.Count > 0 ? ips[0] : "IP 없음";
            // The generated password is set before ReadRestartArgs runs, so a "--pass" given on a
            // relaunch replaces it; "--key" replaces _key from the constructor in the same way,
            // and MyPass.Text is filled only afterwards so it shows the final value.
            _myPass = Auth.NewPassword();
            DataStore.CleanEmbeddedLeftovers();
            ReadHelperArgs();
            ReadRestartArgs();
            LoadFixed();
            RefreshBook();
            RefreshTrusted();
            RefreshAccount();
            // ApplyDedicatedLayout must come before FitToScreen, because it can switch
            // SizeToContent to Height, and that decides which branch FitToScreen takes.
            ApplyDedicatedLayout();
            FitToScreen();
            MyPass.Text = _myPass;
            if (Uipi.IsAdmin)
            {
                BtnAdmin.Visibility = Visibility.Collapsed;
                ChipPc.Text = Environment.MachineName + " · 관리자";
            }

            _valPublic = AddRow(InfoGrid, "공인 주소", "밖에서 보이는 이 PC의 IP");
            _valNat = AddRow(InfoGrid, "직접 연결", "밖에서 보이는 포트가 그대로인지 (그대로면 직접 연결이 쉬움)");
            _valPort = AddRow(InfoGrid, "공유기 포트", "공유기에 포트를 자동으로 열 수 있는지 (UPnP · NAT-PMP)");
            _valServer = AddRow(InfoGrid, "서버", "번호 찾기와 중계에 쓰는 서버에 닿는지");

            // OnTick runs once a second for the life of the window.
            _tick.Tick += OnTick;
            _tick.Start();

            SecureDesk.Start();
            // The Changed handler is marshalled onto the UI thread with BeginInvoke before
            // OnSecureDesk runs.
            SecureDesk.Changed += s => Dispatcher.BeginInvoke(new Action(() => OnSecureDesk(s)));

            // In tray start, the window begins minimized, off the taskbar and not activated, so
            // nothing flashes up before Loaded hides it.
            if (_startTray)
            {
                ShowInTaskbar = false;
                ShowActivated = false;
                WindowState = WindowState.Minimized;
            }

            // The single-instance listener is attached when the window handle has been created,
            // and a second launch brings this window back through RestoreFromTray.
            SourceInitialized += (s, e) => SingleInstance.Listen(this, RestoreFromTray);
            Activated += (s, e) => RefreshAccountQuietly();

            Loaded += async (s, e) =>
            {
                if (_startTray)
                {
                    _userHidden = true;
                    HideToTray();
                    // Once hidden, the normal window settings are put back, so a later
                    // RestoreFromTray shows an ordinary activated window in the taskbar.
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                    ShowActivated = true;
                }

                _clip.Attach(this);
                _clip.TextCopied += t =>
                {
                    // _xfer is read once into a local, so the null check and the send use the same
                    // object even if the field changes in between.
                    var x = _xfer;
                    if (x != null && _authed)
                    {
                        x.SendClip(t);
                        Log.Write("클립보드 보냄 " + t.Length + "자");
                    }
                };
                _clip.ImageCopied += png =>
                {
                    var x = _xfer;
                    // Images are sent only when _peerImg is set as well, while text needs only a
                    // transfer and an authenticated session.
                    if (x != null && _authed && _peerImg)
                    {
                        x.SendImage(png);
                        Log.Write("클립보드 그림 보냄 " + (png.Length / 1024) + "KB");
                    }
                };

                // The order matters: preparation, then StartHelper, then auto-login only outside
                // helper and system modes; helper mode stops here, and system mode only watches
                // for a quit request.
                await PrepareAsync();
                StartHelper();
                if (!_helper && !_system) await AutoLoginAsync();
                if (_helper) return;
                if (_system)
                {
                    WatchSystemQuit();
                    return;
                }
                if (AppInfo.IsInstalled)
                    Task.Run(() => { IxlarenService.EnsureRunning(); });
                // The update check gets this window as owner only while it is visible, and the
                // lambda reports whether a session is open.
                if (App.JustUpdated)
                    UpdateService.AfterUpdate(this);
                else
                    await UpdateService.AutoCheckAsync(IsVisible ? this : null, () => _session != null);
            };

            Closing += OnClosingWindow;

            Application.Current.SessionEnding += (s, e) =>
            {
                var sess = _session;
                // Only a logoff skips SayBye; for a shutdown or restart the server is told first.
                // The message to the viewer goes out only from an authenticated host session:
                // "RESTART" on logoff, "REBOOTING" if a reboot was asked for, otherwise
                // "POWERDOWN".
                bool logoff = e.ReasonSessionEnding == ReasonSessionEnding.Logoff;
                Log.Write("Windows " + (logoff ? "로그아웃" : "끄기 · 다시 시작") + " — 연결 "
                    + (sess != null && _authed && _role == Role.Host));
                if (!logoff) SayBye();
                if (sess == null || !_authed || _role != Role.Host) return;

                // 보는 쪽이 놓치지 않도록 세 번 보냄
                string msg = logoff ? "RESTART" : _rebootAsked ? "REBOOTING" : "POWERDOWN";
                // Three sends 150 ms apart hold this handler for about 300 ms; a failed send is
                // ignored, so the session end continues.
                try
                {
                    sess.Send(msg);
                    Thread.Sleep(150);
                    sess.Send(msg);
                    Thread.Sleep(150);
                    sess.Send(msg);
                }
                catch { }
                Log.Write("보는 쪽에 " + msg + " 보냄");
            };

            SystemEvents.PowerModeChanged += (s, e) =>
            {
                if (e.Mode != PowerModes.Resume) return;
                // Power events are marshalled onto the UI thread. _hub is set to null before
                // Dispose, so other code reads null rather than a disposed hub, and _live is
                // emptied with it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log.Write("절전에서 깨어남 → 대기실 다시");
                    var hub = _hub;
                    _hub = null;
                    if (hub != null) hub.Dispose();
                    _live.Clear();
                }));
            };

            // Closing the window ends the whole application through Shutdown.
            Closed += (s, e) => Shutdown();

            // 영상 받기 준비를 미리 해 둠
            Task.Run(() => { _ = VideoReceiver.Available; });
        }

        void StartHelper()
        {
            // Does nothing unless the process is a helper and a peer code was given.
            if (!_helper || _helperCode == null) return;
            Title = "리모 — " + _helperCode + " 연결";
            TxtPeer.Text = _helperCode;
            // With both a password and a Kid, it connects at once with the retry count reset;
            // otherwise it waits for the user to type the password.
            if (!string.IsNullOrEmpty(_helperPass) && _helperKid != null)
            {
                _retries = 0;
                _maxRetries = MaxRetries;
                ConnectTo(_helperCode, _helperPass, _helperKid);
                return;
            }
            TxtPass.Focus();
            SetStatus("StWarn", "암호를 넣고 [연결하기]를 누르세요");
        }

        // 고른 PC만 주소록에 든 전용 리모 파일을 만듦
        private void OnDedicated(object sender, RoutedEventArgs e)
        {
            // Only address-book entries with a Kid can go into the file; if there are none, the
            // command does nothing.
            var entries = DataStore.Load().Book.Where(b => b.Kid != null).ToList();
            if (entries.Count == 0) return;
            var chosen = ChooseEntries(entries);
            // A null result means the dialog was cancelled; an empty list means every box was
            // unchecked.
            if (chosen == null || chosen.Count == 0) return;

            // The name uses the entry name for one PC and the count otherwise, for example 3 PCs
            // give "Ixlaren_3대.exe". Any character not allowed in a file name is then replaced with
            // '_'.
            string name = "Ixlaren_" + (chosen.Count == 1 ? chosen[0].Name : chosen.Count + "대") + ".exe";
            foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            var dlg = new SaveFileDialog { Title = "전용 리모 저장", Filter = "실행 파일 (*.exe)|*.exe", FileName = name };
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return;

            try
            {
                // The target is compared with the running executable after both paths are made
                // full and case is ignored, so a relative path or a different letter case still
                // counts as the same file.
                if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(Payload.ExePath), StringComparison.OrdinalIgnoreCase))
                {
                    MessageDialog.Show(this, "다른 이름으로 저장하세요", "지금 켜져 있는 리모와 같은 파일에는 저장할 수 없습니다.");
                    return;
                }
                // Each chosen entry is copied with only Name, Code, Kid and Key, so the file gets
                // just these four fields.
                DataStore.MakeDedicated(dlg.FileName,
                    chosen.Select(b => new BookEntry { Name = b.Name, Code = b.Code, Kid = b.Kid, Key = b.Key }).ToList());
                MessageDialog.Show(this, "전용 리모를 만들었습니다",
                    Path.GetFileName(dlg.FileName) + "\n\n이 파일 하나만 있으면 다른 PC에서도 주소록 PIN으로 "
                    + string.Join(", ", chosen.Select(b => b.Name))
                    + "에 연결합니다. 폴더를 만들지 않고, 업데이트해도 안의 주소록은 그대로입니다.\n※ PIN은 들어 있지 않습니다.");
            }
            catch (Exception ex)
            {
                // Any failure while making the file is shown to the user rather than thrown.
                MessageDialog.Show(this, "만들지 못했습니다", ex.Message);
            }
        }

        // 넣을 PC와 보일 이름을 고르는 창 — 취소하면 null
        List<BookEntry> ChooseEntries(List<BookEntry> entries)
        {
            var w = new Window
            {
                Owner = this, Width = 460, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None,
                AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = (FontFamily)FindResource("Pret")
            };
            var card = new Border
            {
                Margin = new Thickness(20), Background = Br("Card"), CornerRadius = new CornerRadius(28),
                Padding = new Thickness(30, 28, 30, 28)
            };
            card.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.18 };
            var panel = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            head.Children.Add(new Border { Style = (Style)FindResource("AccentBar") });
            head.Children.Add(new TextBlock { Text = "전용 리모 만들기", Style = (Style)FindResource("SectionText") });
            panel.Children.Add(head);
            panel.Children.Add(new TextBlock
            {
                Text = "넣을 PC를 고르고, 전용 리모에서 보일 이름을 정하세요. 고른 PC만 들어 있는 리모 파일 하나를 만듭니다.",
                FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Br("FieldLabel"), Margin = new Thickness(0, 0, 0, 12)
            });

            // Each check box carries its BookEntry in Tag, and names maps the box to the text box
            // holding the display name the user typed.
            var checks = new List<CheckBox>();
            var names = new Dictionary<CheckBox, TextBox>();
            foreach (var entry in entries)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Every PC starts checked, so by default all offered entries go into the file.
                var check = new CheckBox
                {
                    IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Tag = entry
                };
                var nameBox = new TextBox
                {
                    Style = (Style)FindResource("Field"), Text = entry.Name, MaxLength = 30, Tag = "이름", FontSize = 15
                };
                Grid.SetColumn(nameBox, 1);
                var codeText = new TextBlock
                {
                    Text = entry.Code.Substring(0, 3) + " " + entry.Code.Substring(3), FontSize = 13, Foreground = Br("Sub"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
                };
                Grid.SetColumn(codeText, 2);
                row.Children.Add(check);
                row.Children.Add(nameBox);
                row.Children.Add(codeText);
                checks.Add(check);
                names[check] = nameBox;
                panel.Children.Add(row);
            }

            var buttons = new Grid { Margin = new Thickness(0, 18, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            var cancel = new Button { Style = (Style)FindResource("SecondaryButton"), Content = "취소", IsCancel = true };
            var make = new Button { Style = (Style)FindResource("PrimaryButton"), Content = "만들기", IsDefault = true };
            Grid.SetColumn(make, 2);
            // Only the make button sets DialogResult to true; cancel is marked IsCancel, so Esc or
            // a click on it closes with false.
            make.Click += (s, e) => { w.DialogResult = true; };
            buttons.Children.Add(cancel);
            buttons.Children.Add(make);
            panel.Children.Add(buttons);
            card.Child = panel;
            w.Content = card;
            w.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws when the left button is no longer down, which the empty catch
                // absorbs.
                try { w.DragMove(); } catch { }
            };
            if (!w.ShowDialog().GetValueOrDefault()) return null;

            // A blank name falls back to the entry's own name, and new BookEntry objects are
            // returned, so the entries passed in are never changed.
            return checks.Where(c => c.IsChecked.GetValueOrDefault()).Select(c =>
            {
                var entry = (BookEntry)c.Tag;
                string text = names[c].Text.Trim();
                return new BookEntry { Name = text.Length > 0 ? text : entry.Name, Code = entry.Code, Kid = entry.Kid, Key = entry.Key };
            }).ToList();
        }

        // 주소록 · 계정에 적힌 이름, 없으면 번호
        string PeerName(string code)
        {
            // The lookup order is an address-book entry with a Kid, then a PC in the account, then
            // the formatted code.
            if (code == null) return "상대 PC";
            var entry = DataStore.Load().Book.FirstOrDefault(x => x.Code == code && x.Kid != null);
            if (entry != null && !string.IsNullOrWhiteSpace(entry.Name)) return entry.Name;
            if (_account != null)
            {
                var pc = _account.Pcs.FirstOrDefault(x => x.Code == code);
                if (pc != null && !string.IsNullOrWhiteSpace(pc.Name)) return pc.Name;
            }
            // Codes that are not six characters are returned unchanged; "123456" becomes "123 456
            // PC".
            if (code.Length != 6) return code;
            return code.Substring(0, 3) + " " + code.Substring(3) + " PC";
        }

        string AskText(string title, string body, string value, string ok)
        {
            // Same as the full overload with allowEmpty false, so the confirm button needs
            // non-blank text.
            return AskText(title, body, value, ok, false);
        }

        // 글 한 줄을 묻는 창 — 취소하면 null
        string AskText(string title, string body, string value, string ok, bool allowEmpty)
        {
            // When the main window is hidden in the tray, the dialog has no owner, shows in the
            // taskbar, stays on top and is centered on the screen, so the user can still find it.
            var w = new Window
            {
                Owner = IsVisible ? this : null, Width = 460, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None,
                AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = !IsVisible, Topmost = !IsVisible,
                WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                FontFamily = (FontFamily)FindResource("Pret")
            };
            var card = new Border
            {
                Margin = new Thickness(20), Background = Br("Card"), CornerRadius = new CornerRadius(28),
                Padding = new Thickness(30, 28, 30, 28)
            };
            card.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.18 };
            var panel = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            head.Children.Add(new Border { Style = (Style)FindResource("AccentBar") });
            head.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("SectionText") });
            panel.Children.Add(head);
            panel.Children.Add(new TextBlock
            {
                Text = body, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Br("FieldLabel"), Margin = new Thickness(0, 0, 0, 12)
            });
            // With allowEmpty the box takes up to 120 characters; otherwise it takes 30.
            var box = new TextBox
            {
                Style = (Style)FindResource("Field"), Text = value ?? "", MaxLength = allowEmpty ? 120 : 30,
                Tag = allowEmpty ? "" : "이름", FontSize = 16
            };
            panel.Children.Add(box);

            var buttons = new Grid { Margin = new Thickness(0, 18, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            var cancel = new Button { Style = (Style)FindResource("SecondaryButton"), Content = "취소", IsCancel = true };
            var confirm = new Button { Style = (Style)FindResource("PrimaryButton"), Content = ok, IsDefault = true };
            Grid.SetColumn(confirm, 2);
            confirm.Click += (s, e) =>
            {
                // With blank text and allowEmpty false, clicking does nothing, so the dialog stays
                // open.
                if (allowEmpty || box.Text.Trim().Length > 0) w.DialogResult = true;
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(confirm);
            panel.Children.Add(buttons);
            card.Child = panel;
            w.Content = card;
            w.Loaded += (s, e) =>
            {
                box.Focus();
                box.SelectAll();
            };
            w.MouseLeftButtonDown += (s, e) =>
            {
                // Dragging starts only away from the text box, so clicks inside it still place the
                // cursor and select text.
                if (!(e.OriginalSource is TextBox) && !box.IsMouseOver)
                {
                    try { w.DragMove(); } catch { }
                }
            };
            if (!w.ShowDialog().GetValueOrDefault()) return null;
            // The result is trimmed, so it can be empty only when allowEmpty was true.
            return box.Text.Trim();
        }

        // 모아 둔 마우스 움직임을 한 번에 보냄
        void FlushMove()
        {
            // Nothing is sent when no movement has gathered, and then _lastMoveSent also stays as
            // it was.
            if (_mdx == 0 && _mdy == 0) return;
            var s = _session;
            // The input sequence number is shared through Interlocked; for example, with _inputSeq
            // 41 and a move of 5, -3 the message is "I 42 V 5 -3".
            if (s != null && _authed)
                s.Send("I " + Interlocked.Increment(ref _inputSeq) + " V " + _mdx + " " + _mdy);
            // The totals are cleared even without a session, so old movement is never sent later.
            _mdx = 0;
            _mdy = 0;
            _lastMoveSent = _moveClock.ElapsedMilliseconds;
        }

        // 작업 영역보다 크면 줄임
        void FitToScreen()
        {
            var area = SystemParameters.WorkArea;
            // In auto-size mode only MaxHeight is capped, at the work-area height minus 20, but
            // never below MinHeight.
            if (SizeToContent != SizeToContent.Manual)
            {
                MaxHeight = Math.Max(MinHeight, area.Height - 20);
                return;
            }
            if (Height <= area.Height - 20) return;
            // Both sides shrink by the same factor; with a work area of 1040 and a height of 1200,
            // the scale is 1020/1200 = 0.85, giving a height of 1020 and turning a width of 800
            // into 680 unless MinWidth is larger.
            double scale = (area.Height - 20) / Height;
            Height = Math.Max(MinHeight, Height * scale);
            Width = Math.Max(MinWidth, Width * scale);
        }

        // 전용 리모 — 주소록만 보임
        void ApplyDedicatedLayout()
        {
            // Applies only when running from a dedicated file with embedded data, and not in
            // helper mode.
            if (!DataStore.Embedded || _helper) return;
            CardThisPc.Visibility = Visibility.Collapsed;
            ((Grid)CardThisPc.Parent).ColumnDefinitions[0].Width = new GridLength(0);
            CardPeer.Visibility = Visibility.Collapsed;
            BtnConnect.Visibility = Visibility.Collapsed;
            BtnAccount.Visibility = Visibility.Collapsed;
            ((UIElement)ChipIp.Parent).Visibility = Visibility.Collapsed;
            BookTitle.Text = "연결할 PC";
            // Switching to height sizing makes FitToScreen cap MaxHeight instead of scaling a
            // fixed size.
            SizeToContent = SizeToContent.Height;
            MinHeight = 360;
        }

        // 명령줄: --code 123456 --key ... --pass ... — 관리자로 다시 켤 때
        void ReadRestartArgs()
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so every flag has a value after it. A code must
            // be exactly 6 characters, a key at least 8 and a password exactly 4; other values are
            // ignored, and only a valid code sets _restartArgs.
            for (int i = 1; i + 1 < args.Length; i++)
            {
                if (args[i] == "--code" && args[i + 1].Length == 6) { _myCode = args[i + 1]; _restartArgs = true; }
                else if (args[i] == "--key" && args[i + 1].Length >= 8) _key = args[i + 1];
                else if (args[i] == "--pass" && args[i + 1].Length == 4) _myPass = args[i + 1];
            }
        }

        private void OnRestartAdmin(object sender, RoutedEventArgs e)
        {
            // Whether a session is live changes only the wording of the question.
            bool conn = _session != null && _authed;
            if (!MessageDialog.Ask(this, "관리자로 다시 켤까요?",
                    "작업 관리자처럼 관리자 권한으로 열린 창도 조작할 수 있게 됩니다.\n번호와 암호는 그대로이고, "
                    + (conn ? "연결은 잠깐 끊겼다가 저절로 다시 이어집니다.\n\n" : "\n")
                    + "※ 이 PC에 뜨는 관리자 확인 창에서 [예]를 눌러야 합니다. 그 창은 원격으로는 보이지 않습니다.",
                    "다시 켜기", "취소"))
                return;
            RestartAsAdmin(false);
        }

        private void RestartAsAdmin(bool remote)
        {
            if (_adminAsking) return;     // 이미 뜬 창이 있음 — 또 띄우지 않음
            _adminAsking = true;
            bool conn = _session != null && _authed;
            // On a remote request, the viewer gets ADMINWAIT before the elevation prompt appears.
            if (remote && conn) _session.Send("ADMINWAIT");

            string self = Process.GetCurrentProcess().MainModule.FileName;
            // The arguments use the same three flags ReadRestartArgs reads, so the elevated copy
            // keeps this PC's number, key and password; the "runas" verb with UseShellExecute asks
            // Windows for elevation.
            var psi = new ProcessStartInfo(self, "--code " + _myCode + " --key " + _key + " --pass " + _myPass)
            {
                UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(self)
            };
            // Process.Start runs on a pool thread while the prompt is up; declining the prompt
            // makes it throw, which sets ok to false.
            Task.Run(() =>
            {
                bool ok;
                try { Process.Start(psi); ok = true; }
                catch { ok = false; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _adminAsking = false;
                    var s = _session;
                    // On failure, the window stays open and the viewer is told ADMINFAIL;
                    // _adminAsking is cleared in both outcomes so a later request can ask again.
                    if (!ok) { SetStatus("StWarn", "관리자 확인 창에서 취소했습니다"); if (s != null && _authed) s.Send("ADMINFAIL"); return; }
                    // On success, the viewer gets RESTART, and the flags are set before Close so
                    // this copy ends as a restart rather than a normal quit.
                    if (s != null && _authed) s.Send("RESTART");
                    _restarting = true;
                    // 다시 켜는 중이므로 PC를 잠그지 않음
                    _noLock = true;
                    Close();
                }));
            });
        }

        void HideToTray()
        {
            // The tray icon is made once and reused; its callbacks restore the window, end the
            // current session, or quit.
            if (_tray == null)
                _tray = new Tray(RestoreFromTray, () => { if (_session != null) EndSession("StIdle", "연결을 끊었습니다"); },
                    QuitFromTray);
            _tray.Show(TrayText());
            if (IsVisible) Hide();
        }

        // 트레이 아이콘에 올리면 뜨는 말 — 지금 어떤 상태인지 적음
        string TrayText()
        {
            // A connected session shows the peer's code; otherwise this PC's own code, or a
            // waiting text until the code exists.
            if (_session != null && _peerCode != null)
                return "리모 — " + _peerCode + " 연결됨 (눌러서 창 열기)";
            return "리모 — 내 번호 " + (_myCode ?? "준비 중") + " (눌러서 창 열기)";
        }

        void QuitFromTray()
        {
            // Confirmation is asked only while an authenticated session is open; otherwise
            // quitting goes ahead at once.
            if (_session != null && _authed
                && !MessageDialog.Ask(null, "리모를 끝낼까요?",
                    "지금 연결이 끊기고, 다른 PC에서 이 PC로 연결할 수 없게 됩니다.", "끝내기", "취소"))
                return;
            _quitting = true;
            SayBye();
            Close();
        }

        // 서버에 끝낸다고 알림 — 오래 기다리지 않음 (0.8초)
        void SayBye()
        {
            // Helper and system processes skip this, as does a process that has no code yet.
            if (_helper || _system || _myCode == null) return;
            // The call runs on a pool thread, so waiting on it cannot deadlock the UI thread;
            // after 800 ms the window moves on, and errors are ignored.
            try { Task.Run(() => Server.ByeAsync(_myCode, _key)).Wait(800); } catch { }
        }

        void RestoreFromTray()
        {
            // Clearing _userHidden records that the window is visible by the user's choice again.
            _userHidden = false;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            // Runs the same preparation as at load again.
            await PrepareAsync();
        }

        // 조작이 막혔다고 보는 쪽에 알림 (3초에 한 번)
        void NoteBlocked()
        {
            // At most one notice goes out every 3 seconds; the time is updated even when no
            // session can take the message, which also suppresses the next 3 seconds.
            if ((DateTime.UtcNow - _lastBlockedNote).TotalSeconds < 3) return;
            _lastBlockedNote = DateTime.UtcNow;
            var s = _session;
            // This check uses _authedV rather than _authed.
            if (s != null && _authedV) s.Send("BLOCKED");
        }
    }
}
