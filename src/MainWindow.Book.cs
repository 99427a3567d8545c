/*
 * Handles the address-book side of this window: answering a peer's request to save this PC as a
 * trusted key, checking and counting PIN failures on those keys, and drawing the trusted-key list,
 * the address book and the recent list with online dots and right-click menus. Pairing first fixes
 * this PC's code with the server through EnsureFixedAsync, then stores a TrustedKey and replies
 * PAIROK or PAIRFAIL over the session that asked. Online state combines server ages from
 * Server.OnlineAsync with the hub's live set, and a one-minute timer repaints it while the window
 * is shown. Connecting from a row prompts for a password, derives a verifier from a PIN, or starts
 * a helper process that gets the verifier on stdin, which ReadHelperArgs reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ixlaren
{
    public partial class MainWindow
    {
        // ───── 상대 PC의 [주소록에 저장]: 이 PC를 열쇠 목록에 넣음 ─────
        async void OnPair(string arg)
        {
            // The argument is space-separated: key id, verifier, then the display name as base64
            // of UTF-8 text.
            var a = arg.Split(' ');
            // Malformed requests are dropped without a reply: fewer than three parts, a key id
            // under 6 characters or a verifier under 20.
            if (a.Length < 3 || a[0].Length < 6 || a[1].Length < 20) return;
            // The session is captured so that replies after the await below go only to the session
            // that asked, not to one opened in the meantime.
            var s = _session;
            // An embedded store refuses pairing outright and tells the peer why.
            if (DataStore.Embedded) { s.Send("PAIRFAIL 전용 리모에는 저장할 수 없습니다"); return; }
            string name;
            try { name = Encoding.UTF8.GetString(Convert.FromBase64String(a[2])); }
            catch { name = _peerCode + " PC"; }
            // Names are capped at 40 characters.
            if (name.Length > 40) name = name.Substring(0, 40);

            var set = DataStore.Load();
            // 열쇠를 주기 전에 번호를 먼저 고정한다.
            var err = await EnsureFixedAsync();
            // The reason from EnsureFixedAsync is passed to the peer, but only if the same session
            // is still current after the await.
            if (err != null) { if (_session == s) s.Send("PAIRFAIL " + err); return; }
            set.Trusted.Add(new TrustedKey { Kid = a[0], Verifier = a[1], Name = name, Created = DateTime.UtcNow.Ticks });
            var serr = DataStore.Save();
            // If the session changed while saving, the key stays stored but no reply is sent.
            if (_session != s) return;
            // A save failure is reported to the peer as PAIRFAIL, even though the key was already
            // added in memory.
            if (serr != null) { s.Send("PAIRFAIL 상대 PC가 리모 옆에 저장하지 못했습니다"); return; }
            // The reply carries the fixed code, so the peer stores a code that will not change
            // under it.
            s.Send("PAIROK " + set.FixedCode);
            RefreshTrusted();
            SetStatus("StOk", name + "이(가) 이 PC를 주소록에 저장했습니다");
        }

        /// <summary>열쇠를 주기 전에 번호를 먼저 고정한다. 실패하면 그 까닭을 돌려준다.</summary>
        async Task<string> EnsureFixedAsync()
        {
            // Returns null when the code is already fixed or fixing succeeds; otherwise a message
            // that OnPair forwards to the peer.
            var s = DataStore.Load();
            if (s.FixedOn) return null;                       // 이미 고정됨
            string c = null;
            // The server is asked only when this PC's presence reports the server reachable;
            // otherwise c stays null and the failure message is returned.
            if (_me != null && _me.ServerOk)
                c = await Server.RegisterAsync(_myCode, _key, _me.CandsText, true);
            if (c == null) return "서버에 닿지 않아 번호를 고정하지 못했습니다";
            // The fixed flag, code and key are set together on the loaded set before the single
            // save at the end.
            s.FixedOn = true; s.FixedCode = c; s.FixedKey = _key;
            // The server may hand back a different code; the shown code is then updated, split
            // after three characters, so "1234567" shows as "123 4567".
            if (c != _myCode)
            {
                // 주소록에 저장하려는 순간에 번호가 바뀌는 게 가장 보기 싫은 경우다.
                _myCode = c;
                MyCode.Text = c.Substring(0, 3) + " " + c.Substring(3);
            }
            // Returns Save's error text, or null on success.
            return DataStore.Save();
        }

        /// 상대 PC 쪽 확인: 열쇠가 남아 있나, 잠기지 않은 열쇠인가
        TrustedKey FindTrusted(string kid, out string reject)
        {
            // Returns the key with reject null on success; otherwise null with reject "GONE" (no
            // usable store, or unknown id) or "LOCK".
            reject = null;
            if (DataStore.Embedded || !DataStore.Exists) { reject = "GONE"; return null; }
            // The first key with a matching id is used.
            var k = DataStore.Load().Trusted.FirstOrDefault(t => t.Kid == kid);
            if (k == null) { reject = "GONE"; return null; }
            // A key is refused while disabled or while its lock time lies in the future.
            if (k.Disabled || k.LockUntil > DateTime.UtcNow.Ticks) { reject = "LOCK"; return null; }
            return k;
        }

        /// PIN(HMAC)이 틀림: 5번째마다 10분 잠금, 20번째에 비활성화
        string NoteKeyFail(TrustedKey k)
        {
            // Each failure raises the count; at 20 the key is disabled, and every 5th failure
            // before that locks it for 10 minutes.
            k.Fails++;
            if (k.Fails >= 20) k.Disabled = true;
            else if (k.Fails % 5 == 0) k.LockUntil = DateTime.UtcNow.AddMinutes(10).Ticks;
            DataStore.Save();
            RefreshTrusted();
            // Example: the 5th failure sets a lock and returns "LOCK"; a 6th within those 10
            // minutes also returns "LOCK"; a 7th after the lock has run out returns "PIN".
            return k.Disabled || k.LockUntil > DateTime.UtcNow.Ticks ? "LOCK" : "PIN";
        }
        void NoteKeyOk(TrustedKey k)
        {
            // Success clears the count and the lock and stamps the last connection time; a
            // disabled key stays disabled.
            k.Fails = 0; k.LockUntil = 0; k.Last = DateTime.UtcNow.Ticks;
            DataStore.Save();
            RefreshTrusted();
        }

        /// 이 PC에 주소록으로 들어올 수 있는 PC 목록
        /// <summary>계정 열쇠("acct:")는 이 목록에 보이지 않는다.</summary>
        void RefreshTrusted()
        {
            // The list is rebuilt from scratch on every call.
            TrustedList.Children.Clear();
            List<TrustedKey> ks;
            // Without a store, or with an embedded one, the list is empty and the title is hidden.
            if (DataStore.Exists && !DataStore.Embedded)
                ks = DataStore.Load().Trusted.Where(t => !t.Kid.StartsWith("acct:")).ToList();
            else ks = new List<TrustedKey>();
            TrustedTitle.Visibility = ks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var k in ks.ToList())                    // 복사본: 지우는 동안 목록을 그대로 두려고
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var l = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                l.Children.Add(new TextBlock { Text = k.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Br("Ink") });
                // Row subtitle priority: disabled, then locked, then the last connection time,
                // then the time the key was saved.
                var sub = k.Disabled ? "PIN이 20번 틀려 막힘"
                        : k.LockUntil > DateTime.UtcNow.Ticks ? "PIN이 여러 번 틀려 잠깐 잠김"
                        : k.Last > 0 ? "마지막 연결 " + When(k.Last) : "저장 " + When(k.Created);
                l.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Br(k.Disabled ? "StErr" : "Sub") });
                row.Children.Add(l);

                var btn = new Button { Style = (Style)FindResource("SmallButton"), Content = "지우기", Height = 36,
                    ToolTip = "이 열쇠로는 더 연결할 수 없게 합니다" };
                Grid.SetColumn(btn, 1);
                // The handler closes over this row's key object, so it removes exactly that entry.
                btn.Click += (s, e) =>
                {
                    if (!MessageDialog.Ask(this, "열쇠를 지울까요?",
                        k.Name + "은(는) 더 이상 주소록으로 이 PC에 연결할 수 없습니다. 번호·암호로는 연결할 수 있습니다.",
                        "지우기", "취소")) return;
                    // Connections using the key are kicked before the key is removed, saved and
                    // the list redrawn.
                    KickKey(k.Kid);
                    DataStore.Load().Trusted.Remove(k);
                    DataStore.Save();
                    RefreshTrusted();
                };
                row.Children.Add(btn);
                TrustedList.Children.Add(row);
            }
        }

        // ───── 상대 PC의 켜짐/꺼짐 ─────

        /// 주소록 행(오른쪽)과 계정 기기 행(왼쪽) 앞에 붙는 점: 회색이면 모름, 초록이면 켜져 있음
        System.Windows.UIElement OnlineDot(string code, bool acct)
        {
            // The ellipse is recorded with its code in the account or the book list, so
            // RepaintDots can recolor it later; it is painted once right away.
            var e = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
            (acct ? _acctDots : _bookDots).Add(new System.Collections.Generic.KeyValuePair<string, System.Windows.Shapes.Ellipse>(code, e));
            PaintDot(code, e);
            return e;
        }

        void PaintDot(string code, System.Windows.Shapes.Ellipse e)
        {
            // Before any server ages have arrived and with no connected hub, the dot stays grey as
            // "checking".
            if (_ages == null && (_hub == null || !_hub.Connected))
            {
                e.Fill = Br("Line");
                e.ToolTip = "켜짐 여부 확인 중";
                return;
            }
            // A code counts as on when it is in the live set, or the server reports it was seen
            // less than OnlineSec seconds ago.
            var on = _live.Contains(code) || (_ages != null && _ages.TryGetValue(code, out var ago) && ago < OnlineSec);
            e.Fill = Br(on ? "StOk" : "Faint");
            e.ToolTip = on ? "켜져 있음 (리모가 켜져 연결을 기다리는 중)"
                      : "꺼져 있음 — PC가 꺼졌거나 리모가 꺼져 있습니다";
        }

        void RepaintDots()
        {
            foreach (var kv in _bookDots.Concat(_acctDots)) PaintDot(kv.Key, kv.Value);
        }

        /// 지금 있는 행(주소록 + 계정)의 코드를 허브에 지켜볼 목록으로 넘긴다
        void WatchDots()
        {
            // Codes in both lists are passed as they are; nothing is sent if there is no hub.
            _hub?.Watch(_bookDots.Concat(_acctDots).Select(kv => kv.Key));
        }

        /// 창이 보일 때만 1분마다 다시 확인한다
        void StartOnlineWatch()
        {
            // Calling this again does nothing once the timer exists.
            if (_onlineTimer != null) return;
            _onlineTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // Ticks are skipped while the window is hidden or minimized; the refresh task is
            // started without being awaited.
            _onlineTimer.Tick += (s, e) => { if (IsVisible && WindowState != System.Windows.WindowState.Minimized) RefreshOnlineAsync(); };
            _onlineTimer.Start();
        }

        async Task RefreshOnlineAsync()
        {
            // A code shown both in the book and among account devices is asked about once.
            var codes = _bookDots.Select(kv => kv.Key).Concat(_acctDots.Select(kv => kv.Key)).Distinct().ToList();
            // The busy flag keeps timer ticks and RefreshBook calls from running overlapping
            // queries.
            if (_onlineBusy || codes.Count == 0 || _helper || _system) return;   // 부속 창은 따로 묻지 않는다
            _onlineBusy = true;
            try
            {
                // Codes are handed to the hub before the server is asked.
                WatchDots();
                var r = await Server.OnlineAsync(codes);
                // A null result keeps the previous ages and live set.
                if (r == null) return;
                _ages = r.Item1;
                // The server's live list replaces _live only while the hub is not connected, so a
                // connected hub's own live set is kept.
                if (r.Item2 != null && (_hub == null || !_hub.Connected)) _live = new System.Collections.Generic.HashSet<string>(r.Item2);
                RepaintDots();
            }
            finally { _onlineBusy = false; }
        }

        void RefreshBook()
        {
            // Only book dots are cleared here; account dots in _acctDots are left as they are.
            BookList.Children.Clear(); _bookDots.Clear(); RecentList.Children.Clear();
            var set = DataStore.Load();

            // 주소록: 최근에 연결한 순, 같으면 이름 순
            foreach (var e in set.Book.Where(x => x.Kid != null).OrderByDescending(x => x.Last).ThenBy(x => x.Name))
                BookList.Children.Add(BookRow(e, false));

            // 다른 경로로 연결한 PC: 주소록에 이미 같은 코드가 있으면 보여 주지 않는다
            var recents = DataStore.Embedded ? new List<BookEntry>()
                : set.Recent.Where(r => !set.Book.Any(b => b.Code == r.Code && b.Kid != null)).Take(5).ToList();
            // Recent entries are shown in stored order, at most 5, skipping codes that already
            // have a keyed book entry; an embedded store shows none.
            foreach (var e in recents) RecentList.Children.Add(BookRow(e, true));
            RecentTitle.Visibility = recents.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The hint is shown when the book has no keyed entries or the store is embedded.
            BookHint.Visibility = BookList.Children.Count == 0 || DataStore.Embedded
                ? Visibility.Visible : Visibility.Collapsed;
            // The dedicated button appears only for a non-embedded store with at least one keyed
            // entry that is not stale.
            BtnDedicated.Visibility = DataStore.Embedded || !set.Book.Any(b => b.Kid != null && !b.Stale)
                ? Visibility.Collapsed : Visibility.Visible;
            if (DataStore.Embedded)
                BookHint.Text = "전용 리모입니다. 주소록은 이 파일 안에 저장됩니다 (폴더를 만들지 않음).";
            // The timer is started once, and an online query is started immediately without
            // waiting for the first tick.
            StartOnlineWatch();
            RefreshOnlineAsync();
        }

        UIElement BookRow(BookEntry b, bool recent)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The code must be at least three characters long, or Substring throws; it is shown
            // split after the third character.
            var disp = b.Code.Substring(0, 3) + " " + b.Code.Substring(3);
            // Recent rows use the formatted code as their title, book rows the saved name.
            text.Children.Add(new TextBlock { Text = recent ? disp : b.Name, FontSize = 15,
                FontWeight = FontWeights.SemiBold, Foreground = Br("Ink"), TextTrimming = TextTrimming.CharacterEllipsis });
            // Subtitle: recent rows show age and the password route; stale book rows show a
            // removal hint; other book rows show the code and age if ever connected.
            var tinfo = recent ? When(b.Last) + " · 번호·암호로 연결"
                : b.Stale ? disp + " · 상대 PC에서 열쇠를 지움 — 지우거나, 연결한 뒤 다시 저장하세요"
                : disp + (b.Last > 0 ? " · " + When(b.Last) : "");
            text.Children.Add(new TextBlock { Text = tinfo, FontSize = 12,
                Foreground = Br(!recent && b.Stale ? "StErr" : "Sub"), TextWrapping = TextWrapping.Wrap });
            // 왼쪽 행은 주소록·최근 모두 같은 모양(잘림 표시 포함)으로 맞춘다
            var left = new DockPanel();
            // Recent rows also register their dot in the book list, so RefreshBook's clear drops
            // both.
            var dot = OnlineDot(b.Code, false);
            DockPanel.SetDock(dot, Dock.Left);
            left.Children.Add(dot);
            left.Children.Add(text);
            grid.Children.Add(left);

            // Stale book rows get only a delete button, with no connect button and no menu.
            if (!recent && b.Stale)
            {
                // 상대 PC가 열쇠를 지운 경우 — 지우기로 정리한다
                var del = new Button { Style = (Style)FindResource("SmallButton"), Content = "지우기", Height = 36,
                    ToolTip = "주소록에서 지웁니다" };
                Grid.SetColumn(del, 1);
                del.Click += (s, e) => RemoveEntry(b, false);
                grid.Children.Add(del);
                return grid;
            }

            var go = new Button { Style = (Style)FindResource("SmallButton"), Content = "연결", Height = 36,
                ToolTip = recent ? "번호를 넣고 암호를 물어봅니다"
                    : "주소록 PIN으로 연결합니다. 이미 연결 중이면 새 창으로 하나 더 엽니다" };
            Grid.SetColumn(go, 1);
            // The lambda captures this row's entry and whether it is a recent row.
            go.Click += (s, e) => ConnectEntry(b, recent);
            grid.Children.Add(go);

            // 꺼진 PC 켜기(Wake-on-LAN) — 마우스 오른쪽 클릭
            var wb = WakeFor(b.Code);
            // A recent row gets a context menu only when a wake target with a MAC exists.
            if (recent && wb != null)
            {
                var cm = new ContextMenu();
                AddWolItems(cm, wb);
                grid.ContextMenu = cm;
                grid.ToolTip = "오른쪽 클릭: 켜기 (Wake-on-LAN)";
                grid.Background = System.Windows.Media.Brushes.Transparent;   // 빈 곳에서도 우클릭이 먹게
            }
            if (!recent)
            {
                var cm = new ContextMenu();
                // Wake items come first, separated from rename and delete.
                if (wb != null) { AddWolItems(cm, wb); cm.Items.Add(new Separator()); }
                var ren = new MenuItem { Header = "이름 바꾸기" };
                ren.Click += (s, e) =>
                {
                    // A null result means the dialog was cancelled and nothing changes.
                    var v = AskText("이름 바꾸기", "주소록에 보일 이름과 화면 창 왼쪽 위에 나올 이름입니다.", b.Name, "바꾸기");
                    if (v == null) return;
                    b.Name = v;
                    var err = DataStore.Save();
                    if (err != null) MessageDialog.Show(this, "저장하지 못했습니다", err);
                    RefreshBook();
                    // An open viewer for the same peer gets the new name at once.
                    if (_viewer != null && _peerCode == b.Code) _viewer.SetPeerName(v, b.Code);
                };
                cm.Items.Add(ren);
                var del = new MenuItem { Header = "지우기" };
                del.Click += (s, e) => RemoveEntry(b, true);
                cm.Items.Add(del);
                grid.ContextMenu = cm;
                grid.ToolTip = wb != null ? "오른쪽 클릭: 켜기 · 이름 바꾸기 · 지우기" : "오른쪽 클릭: 이름 바꾸기 · 지우기";
                grid.Background = System.Windows.Media.Brushes.Transparent;   // 빈 곳에서도 우클릭이 먹게
            }
            return grid;
        }

        /// 이 코드의 WOL 행. 없으면 주소록·최근 기록에서 맥을 빌려 온다.
        static BookEntry WakeFor(string code)
        {
            // Returns an existing wake entry with a MAC for the code, or builds one; null when no
            // entry anywhere has a MAC for it.
            var set = DataStore.Load();
            var w = set.Wake.FirstOrDefault(x => x.Code == code && x.Mac != null);
            if (w != null) return w;
            var src = set.Book.Concat(set.Recent).FirstOrDefault(x => x.Code == code && x.Mac != null);
            if (src == null) return null;
            // The MAC and addresses are copied from the first book entry, then recent entry, with
            // a MAC for this code.
            w = new BookEntry { Code = code, Mac = src.Mac, WolIp = src.WolIp, WolAddr = src.WolAddr };
            // The new entry is added to the loaded set but not saved here.
            set.Wake.Add(w);
            return w;
        }

        /// WOL 공용: 같은 공유기 안으로, 정해 두었으면 밖 주소로도 보낸다.
        void AddWolItems(ContextMenu menu, BookEntry b)
        {
            var wake = new MenuItem { Header = "켜기 (Wake-on-LAN)",
                ToolTip = "꺼진 PC를 켜 봅니다. 같은 공유기 안이면 바로, 밖이면 [밖에서 켜기 주소]를 정해야 합니다. PC · 공유기 설정은 설명서 참고" };
            wake.Click += (s, e) =>
            {
                // A blank outside address means the signal is only sent inside the local network.
                var pub = !string.IsNullOrWhiteSpace(b.WolAddr) ? b.WolAddr : null;
                int n;
                // Exceptions are logged and treated as zero sends.
                try { n = Wol.Send(b.Mac, pub); } catch (Exception x) { Log.Write("켜기 실패: " + x.Message); n = 0; }
                Log.Write("켜기 보냄 " + n + "번" + (pub != null ? " (밖 주소 포함)" : ""));
                // The message depends only on whether at least one send was reported; a non-zero
                // count does not mean the PC woke.
                MessageDialog.Show(this, n > 0 ? "켜기 신호를 보냈습니다" : "켜기 신호를 보내지 못했습니다",
                    n > 0 ? "1~2분 뒤 [연결]을 눌러 보세요. 켜지지 않으면 설명서의 '켜기(Wake-on-LAN)'에서 PC · 공유기 설정을 확인하세요."
                          + (pub == null ? "\n밖(다른 인터넷)에서 켜려면 오른쪽 클릭 → [밖에서 켜기 주소]를 정하세요." : "")
                        : "이 PC의 네트워크를 확인해 주세요.");
            };
            menu.Items.Add(wake);
            var set = new MenuItem { Header = "밖에서 켜기 주소 …",
                ToolTip = "다른 인터넷에서 켤 때 신호를 보낼 곳 (공유기 주소:포트). 공유기에서 이 포트를 그 PC로 넘겨 둬야 합니다" };
            set.Click += (s, e) =>
            {
                var v = AskText("밖에서 켜기 주소", "상대 PC가 있는 곳의 공유기 주소(공인 IP 또는 DDNS 이름)와 포트입니다. 예: myhome.iptime.org:9\n"
                    + (b.WolIp != null ? "마지막으로 연결했을 때 상대의 공인 IP: " + b.WolIp + "\n" : "")
                    + "비우면 같은 공유기 안에서만 켭니다.",
                    b.WolAddr ?? (b.WolIp != null ? b.WolIp + ":" + Wol.Port : ""), "저장", true);
                if (v == null) return;
                // Whitespace-only input clears the outside address.
                b.WolAddr = v.Trim().Length == 0 ? null : v.Trim();
                // The change is saved only for an existing, non-embedded store; otherwise it lives
                // in memory only.
                var err = DataStore.Exists && !DataStore.Embedded ? DataStore.Save() : null;
                if (err != null) MessageDialog.Show(this, "저장하지 못했습니다", err);
            };
            menu.Items.Add(set);
        }

        void RemoveEntry(BookEntry b, bool ask)
        {
            // The code must be at least three characters, as in BookRow.
            string disp = b.Code.Substring(0, 3) + " " + b.Code.Substring(3);
            if (ask && !MessageDialog.Ask(this, "주소록에서 지울까요?",
                    b.Name + " (" + disp + ")\n상대 PC의 열쇠 목록에서도 지우려면 그 PC의 리모에서 [지우기]를 누르세요.",
                    "지우기", "취소")) return;
            // Only the local book entry goes; the peer's trusted key remains until removed on that
            // PC.
            DataStore.Load().Book.Remove(b);
            var err = DataStore.Save();
            if (err != null) MessageDialog.Show(this, "지우지 못했습니다", err);
            RefreshBook();
            // An open viewer for this peer is told the entry is no longer saved.
            if (_viewer != null && _peerCode == b.Code) _viewer.SetBookSaved(false);
        }

        /// 연결 직후 열쇠가 남아 있는지 확인한다 (상대가 열쇠를 지웠는지 알 수 있게)
        void CheckKeyAfterConnect()
        {
            // Only the first keyed book entry for the current peer is checked; the peer answers
            // with KEYSTATE.
            var e = DataStore.Load().Book.FirstOrDefault(x => x.Code == _peerCode && x.Kid != null);
            if (e != null) _session?.Send("KEYCHK " + e.Kid);
        }

        void OnKeyCheck(string kid)
        {
            // Answers 1 when the key exists and is not disabled; a key under a timed lock still
            // counts as present.
            bool has = DataStore.Exists && !DataStore.Embedded
                       && DataStore.Load().Trusted.Any(t => t.Kid == kid && !t.Disabled);
            // This runs while a session is active; _session is used without a null check.
            _session.Send("KEYSTATE " + kid + " " + (has ? "1" : "0"));
        }

        void OnKeyState(string arg)
        {
            // The argument is the key id and "1" or "0".
            var a = arg.Split(' ');
            if (a.Length < 2) return;
            var set = DataStore.Load();
            var e = set.Book.FirstOrDefault(x => x.Kid == a[0]);
            if (e == null) return;                            // 다른 PC의 열쇠에 대한 답은 무시
            // Any value other than "1" marks the entry stale.
            bool stale = a[1] != "1";
            // Saving and redrawing happen only when the stale flag actually changes.
            if (e.Stale != stale)
            {
                // 알림 창 없이 표시만 바꾼다
                e.Stale = stale;
                DataStore.Save();
                RefreshBook();
            }
            // The viewer's saved state is updated on every answer, changed or not.
            if (_viewer != null) _viewer.SetBookSaved(!stale);
        }

        static string When(long ticks)
        {
            // Zero or negative ticks give an empty string.
            if (ticks <= 0) return "";
            // Example: 90 minutes ago falls to the hours branch and shows 1 hour, since the cast
            // truncates 1.5 to 1.
            var t = DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
            if (t.TotalMinutes < 1) return "방금";
            if (t.TotalHours < 1) return (int)t.TotalMinutes + "분 전";
            if (t.TotalDays < 1) return (int)t.TotalHours + "시간 전";
            return (int)t.TotalDays + "일 전";
        }

        void ConnectEntry(BookEntry b, bool recent)
        {
            // 최근 기록의 PC가 계정에 있으면 계정 경로로 연결한다.
            if (recent && _account != null && _account.Pcs.Any(p => p.Code == b.Code))
            { ConnectAccountPc(b.Code); return; }
            // Recent or keyless entries connect by password: with no session the form is filled
            // and focused; otherwise a helper window is started without a verifier.
            if (recent || b.Kid == null)
            {
                if (_session == null) { TxtPeer.Text = b.Code; TxtPass.Text = ""; TxtPass.Focus();
                    SetStatus("StWarn", "암호를 넣고 [연결하기]를 누르세요"); return; }
                SpawnHelper(b.Code, null, null);
                return;
            }
            var pin = AskPin(this, false);                    // 연결할 때마다 묻는다 (저장해 두지 않음)
            if (pin == null) return;
            // The verifier is derived from the stored key after DataStore.Unhide and the entered
            // PIN.
            var v = Verifier(DataStore.Unhide(b.Key), pin);
            // Without a session this window connects itself with retries reset; otherwise a helper
            // process is started for the extra connection.
            if (_session == null) { TxtPeer.Text = b.Code; _retries = 0; _maxRetries = MaxRetries;
                ConnectTo(b.Code, v, b.Kid); }
            else SpawnHelper(b.Code, v, b.Kid);
        }

        void KeyRejected(string why)
        {
            // The rejected key id is kept so the cases below can tell account keys and book
            // entries apart.
            _connectKidRejected = _connectKid;
            _savedCode = null;
            EndSession("StErr", "주소록 연결이 거절되었습니다");
            // "LOCK" explains the lock rules, "GONE" is split by account and book keys, and any
            // other reason counts as a wrong PIN.
            if (why == "LOCK")
                MessageDialog.Show(this, "열쇠가 잠겼습니다",
                    "PIN이 여러 번 틀려 상대 PC가 이 열쇠를 막았습니다. 5번마다 10분 동안 잠기고, 20번 틀리면 상대 PC에서 열쇠를 지우고 다시 저장해야 합니다.");
            else if (why == "GONE" && _connectKidRejected != null && _connectKidRejected.StartsWith("acct:"))
                MessageDialog.Show(this, "이 PC는 계정에서 빠졌습니다",
                    "상대 PC에서 계정 등록을 풀었습니다. 계정 목록에서 빼려면 그 줄을 오른쪽 클릭하세요.");
            else if (why == "GONE")
            {
                var e = DataStore.Load().Book.FirstOrDefault(x => x.Kid == _connectKidRejected);
                // The entry is marked stale before the question, so the row already shows the
                // removal hint.
                if (e != null) { e.Stale = true; DataStore.Save(); RefreshBook(); }
                // The dialog is shown even if no book entry matched; removal only happens when one
                // did.
                if (MessageDialog.Ask(this, "열쇠가 없습니다", "상대 PC에서 이 열쇠를 지웠습니다. 주소록에서 지울까요?\n다시 쓰려면 번호·암호로 연결한 뒤 [주소록에 저장]을 누르세요.",
                        "주소록에서 지우기", "그대로 두기") && e != null)
                    RemoveEntry(e, false);
            }
            else { _pin = null; MessageDialog.Show(this, "PIN이 틀렸습니다", "주소록에 저장할 때 정한 PIN 6자리를 다시 확인하세요. 여러 번 틀리면 상대 PC가 잠깐 막습니다."); }
        }

        // ───── 부속 창: 연결 하나마다 새 창(프로세스)을 연다 ─────
        // 검증값은 명령줄이 아니라 stdin으로 넘긴다.
        void SpawnHelper(string code, string verifier, string kid)
        {
            // An existing viewer for the same code is brought forward instead of starting a new
            // process.
            if (BringExistingViewer(code)) return;                     // 이미 연결 중이면 그 창으로 데려온다
            // A second request for the same code within 10 seconds is treated as the first window
            // still starting.
            if (_spawnCode == code && (DateTime.UtcNow - _spawnAt).TotalSeconds < 10)
            { SetStatus("StOk", "새 창에서 " + code + " PC에 연결하는 중입니다"); return; }   // 새 창이 아직 뜨지 않은 때
            _spawnCode = code; _spawnAt = DateTime.UtcNow;
            try
            {
                string exe;
                // The helper is the same executable, started from its own folder.
                using (var me = System.Diagnostics.Process.GetCurrentProcess()) exe = me.MainModule.FileName;
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe,
                    "--helper --connect " + code + (kid != null ? " --kid " + kid : ""))
                { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                // A missing verifier is sent as an empty line so the helper's single ReadLine
                // still returns.
                p.StandardInput.WriteLine(verifier ?? "");   // 암호/검증값
                // Closing stdin ends the input, so the helper's read cannot wait forever.
                p.StandardInput.Close();
                // Disposing releases only this handle; the helper keeps running.
                p.Dispose();
                SetStatus("StOk", "새 창에서 " + code + " PC에 연결합니다");
            }
            catch (Exception e) { MessageDialog.Show(this, "새 창을 열지 못했습니다", e.Message); }
        }

        void ReadHelperArgs()
        {
            var args = Environment.GetCommandLineArgs();
            // Index 0 is the program path; a repeated flag overwrites the earlier value.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--helper") _helper = true;
                else if (args[i] == "--connect" && i + 1 < args.Length) _helperCode = args[i + 1];
                else if (args[i] == "--kid" && i + 1 < args.Length) _helperKid = args[i + 1];
            }
            // Only helper processes read stdin.
            if (!_helper) return;
            try { _helperPass = Console.In.ReadLine(); } catch { }   // stdin이 없는 기동이어도 멈추지 않는다
            // The line is trimmed; an empty line becomes an empty string, not null.
            if (_helperPass != null) _helperPass = _helperPass.Trim();
        }
    }
}
