/*
 * A modal browser lists the other PC's folders, lets the user pick files across several folders,
 * and chooses a local destination. Folder listings are requested through the injected ask callback
 * with a request number and path. The owner feeds the replies back through OnPart, possibly in
 * several parts; once every part has arrived, Show builds clickable rows. A timer re-asks twice
 * when no reply arrives. On confirm, Dest holds the chosen code and Files holds every picked full
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Ixlaren
{
    // 상대 PC의 파일을 골라 이 PC의 어느 곳에 놓을지 정합니다.
    //   폴더를 누르면 그 폴더로 들어가고, 파일을 누르면 고릅니다.
    // 폴더째로는 가져오지 않습니다.
    internal sealed class PullDialog : Window
    {
        /// <summary>
        /// This is called with the request number and the folder path, where an empty path means
        /// the top-level list. Replies must carry the same number back to OnPart.
        /// </summary>
        private readonly Action<int, string> _ask;

        // 마지막으로 고른 놓을 곳과 본 폴더는 프로그램이 켜 있는 동안 기억합니다.
        private static string _lastDest = "L";
        private static string _lastPath = "";

        private readonly StackPanel _list = new StackPanel();
        private readonly TextBlock _pathText;
        private readonly TextBlock _status;
        private readonly TextBlock _sum;
        private readonly Button _up;
        private readonly Button _ok;
        /// <summary>
        /// This maps each destination code to its button so Choose can mark exactly one.
        /// </summary>
        private readonly Dictionary<string, Button> _choices = new Dictionary<string, Button>();
        /// <summary>
        /// Picked full paths are kept case-insensitively, so the same file reached with different
        /// casing counts once.
        /// </summary>
        private readonly HashSet<string> _picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is raised on every ask, so replies to earlier requests or earlier folders fail the
        /// match in OnPart and are dropped.
        /// </summary>
        private int _req;
        private string _cur = "";
        private string _dest = _lastDest;
        /// <summary>
        /// This buffers reply parts indexed by part number; null means none are pending.
        /// </summary>
        private string[] _parts;

        public string Dest { get; private set; }
        /// <summary>
        /// This returns a copy, in no guaranteed order.
        /// </summary>
        public string[] Files { get { return _picked.ToArray(); } }

        // 목록이 오지 않으면 다시 묻기까지 기다릴 시간.
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private int _tries;

        private Brush Br(string k)
        {
            return (Brush)FindResource(k);
        }

        public PullDialog(Window owner, Action<int, string> ask)
        {
            _ask = ask;

            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            Width = 600;
            // The height follows the content, while the list box below has a fixed height.
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            FontFamily = (FontFamily)FindResource("Pret");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            Border outer = new Border { Margin = new Thickness(20), Background = Br("Card"), CornerRadius = new CornerRadius(28), Padding = new Thickness(30, 28, 30, 26) };
            outer.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.18 };

            StackPanel panel = new StackPanel();
            StackPanel head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(new Border { Style = (Style)FindResource("AccentBar") });
            head.Children.Add(new TextBlock { Text = "상대 PC에서 파일 가져오기", Style = (Style)FindResource("SectionText") });
            panel.Children.Add(head);

            panel.Children.Add(new TextBlock
            {
                Text = "폴더를 눌러 들어가고, 가져올 파일을 눌러 고르세요 (여러 개 가능). 폴더째로는 가져올 수 없습니다.",
                FontSize = 13,
                Foreground = Br("Sub"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // 지금 보는 곳 — 위로, 경로.
            Grid nav = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _up = new Button { Style = (Style)FindResource("SmallButton"), Height = 34, Content = "위로", ToolTip = "한 단계 위 폴더로" };
            // Parent of a drive root is empty, so pressing this from "C:\" goes back to the
            // top-level list.
            _up.Click += delegate { Go(Parent(_cur)); };
            nav.Children.Add(_up);
            _pathText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Br("Ink"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(_pathText, 1);
            nav.Children.Add(_pathText);
            panel.Children.Add(nav);

            // 목록 위에 상태 글을 겹쳐 보여 줍니다. 높이를 정해 두어 목록이 길어도 창이 늘지 않습니다.
            Border box = new Border { Background = Br("Fill"), CornerRadius = new CornerRadius(14), Padding = new Thickness(8, 8, 8, 8), Height = 300 };
            Grid stack = new Grid();
            _status = new TextBlock { FontSize = 14, Foreground = Br("Faint"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            stack.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            stack.Children.Add(_status);
            box.Child = stack;
            panel.Children.Add(box);

            _sum = new TextBlock { FontSize = 13, Foreground = Br("Sub"), Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(_sum);

            panel.Children.Add(new TextBlock { Text = "이 PC에 놓을 곳", Style = (Style)FindResource("FieldLabelText"), Margin = new Thickness(0, 14, 0, 8) });
            WrapPanel dests = new WrapPanel();
            // The three codes are the values Dest can take.
            foreach (Tuple<string, string> d in new[] { Tuple.Create("L", "다운로드"), Tuple.Create("D", "바탕 화면"), Tuple.Create("O", "문서") })
            {
                Button b = new Button { Style = (Style)FindResource("ChoiceButton"), Content = d.Item2 };
                string code = d.Item1;
                b.Click += delegate { Choose(code); };
                _choices[code] = b;
                dests.Children.Add(b);
            }
            panel.Children.Add(dests);

            Grid actions = new Grid { Margin = new Thickness(0, 22, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            Button cancel = new Button { Style = (Style)FindResource("SecondaryButton"), Content = "취소", IsCancel = true };
            _ok = new Button { Style = (Style)FindResource("PrimaryButton"), Content = "가져오기", IsDefault = true };
            Grid.SetColumn(_ok, 2);
            _ok.Click += delegate { Finish(); };
            actions.Children.Add(cancel);
            actions.Children.Add(_ok);
            panel.Children.Add(actions);

            outer.Child = panel;
            Content = outer;

            // 버튼 안의 글자를 눌렀을 때는 끌리지 않도록.
            MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // Clicks on text inside a button template are excluded so the button still gets
                // its click.
                if (e.OriginalSource is TextBlock && ((TextBlock)e.OriginalSource).TemplatedParent is Button) return;
                try { DragMove(); } catch { }
            };

            _timer.Tick += delegate
            {
                _timer.Stop();
                // Tries are reset by Go, so each folder gets the first ask plus two retries, about
                // nine seconds in all, before giving up.
                if (_tries < 2)
                {
                    _tries++; // 한 번 더 물어봅니다.
                    // Ask raises the request number, so a late reply to the earlier ask is ignored
                    // from here on.
                    Ask();
                }
                else
                {
                    ShowStatus("목록을 받지 못했습니다. 상대 PC의 리모가 1.5.0보다 예전 버전이면 가져오기를 쓸 수 없습니다.");
                }
            };

            // 창이 닫힌 뒤에는 다시 묻지 않도록.
            Closed += delegate { _timer.Stop(); };

            // 지난번에 고른 놓을 곳과 본 폴더에서 시작합니다.
            Choose(_dest);

            // The first listing is requested once the window has loaded, starting at the last
            // folder that loaded successfully.
            Loaded += delegate { Go(_lastPath); };
            // This sets the initial "nothing picked" text and disables the import button.
            Refresh();
        }

        private static string Parent(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // Path.GetDirectoryName gives "C:\Users" for "C:\Users\me" and null for "C:\". The
            // null becomes "", which means the top-level list. Invalid paths also fall back to "".
            try { return Path.GetDirectoryName(p) ?? ""; } catch { return ""; }
        }

        private void Go(string path)
        {
            // The old rows are cleared at once, so a click cannot act on entries from the previous
            // folder while waiting.
            _cur = path ?? "";
            _tries = 0;
            _list.Children.Clear();
            ShowStatus("목록을 받는 중...");
            _pathText.Text = _cur.Length == 0 ? "자주 쓰는 곳 · 드라이브" : _cur;
            _pathText.ToolTip = _cur.Length == 0 ? null : _cur;
            _up.IsEnabled = _cur.Length > 0;
            Ask();
        }

        private void Ask()
        {
            _req++;
            // Dropping the buffer here discards any parts gathered for the previous request.
            _parts = null;
            _ask(_req, _cur);
            _timer.Stop();
            // The timer is restarted rather than left running, so every ask gets a full three
            // seconds.
            _timer.Start(); // 다시 받을 때마다 시계를 새로 건다.
        }

        private void ShowStatus(string t)
        {
            _status.Text = t;
            _status.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
        }

        // 조각으로 나뉘어 오는 목록. 조각이 다 모이면 보여 줍니다.
        public void OnPart(string arg)
        {
            // The split is capped at four fields, so the payload in f[3] may itself contain
            // spaces. "7 0 2 abc def" gives request 7, part 0 of 2, payload "abc def".
            string[] f = arg.Split(new[] { ' ' }, 4);
            int r;
            int part;
            int total;
            // A reply is dropped unless its number matches the latest request.
            if (f.Length < 3 || !int.TryParse(f[0], out r) || r != _req) return;
            if (!int.TryParse(f[1], out part) || !int.TryParse(f[2], out total)) return;
            // Out-of-range counts or indexes are dropped before they can size or index the buffer.
            if (total < 1 || total > 500 || part < 0 || part >= total) return;

            // If a part arrives with a different total than the buffer, collection starts over at
            // that size.
            if (_parts == null || _parts.Length != total) _parts = new string[total];
            _parts[part] = f.Length > 3 ? f[3] : "";
            // With parts "abc" then "def" for total 2, the first leaves a null slot and returns
            // early. The second completes the set and yields "abcdef" below.
            if (_parts.Any(p => p == null)) return;

            _timer.Stop();
            string text = string.Concat(_parts);
            _parts = null;
            // A leading "!" marks the whole payload as an error message from the other side.
            if (text.StartsWith("!"))
            {
                ShowStatus("열지 못했습니다: " + text.Substring(1));
                return;
            }

            List<Entry> items = new List<Entry>();
            // Records are split on the separator character, and each one is tab-separated: kind,
            // size, name and an optional display label. Only kind "D" is a folder. Records with
            // fewer than three fields are skipped, and a size that fails to parse stays 0.
            foreach (string line in text.Split(new[] { '\x1e' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] x = line.Split('\t');
                if (x.Length < 3) continue;
                long size;
                long.TryParse(x[1], out size);
                Entry e = new Entry();
                e.Dir = x[0] == "D";
                e.Size = size;
                e.Name = x[2];
                e.Label = x.Length > 3 ? x[3] : null;
                items.Add(e);
            }

            Show(items);
        }

        private void Show(List<Entry> items)
        {
            // The folder is remembered only when its listing actually arrives, so one that timed
            // out or failed is not reopened next time.
            _lastPath = _cur;
            _list.Children.Clear();
            ShowStatus(items.Count == 0 ? "빈 폴더입니다" : null);

            foreach (Entry it in items)
            {
                // At the top level the name is used as the path on its own. Deeper entries are
                // joined to the current folder, so "a.txt" in "C:\Docs" becomes "C:\Docs\a.txt".
                string full = _cur.Length == 0 ? it.Name : Path.Combine(_cur, it.Name);
                Button row = new Button
                {
                    Style = (Style)FindResource("ChoiceButton"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 0, 4),
                    Height = 34,
                    ToolTip = full
                };
                row.Background = Br("Card");

                Grid content = new Grid { Width = 450 };
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.Children.Add(ItemIcon(it.Dir, row));

                // The label, when present, is shown in place of the name, while the path still
                // uses the name.
                TextBlock name = new TextBlock { Text = it.Label ?? it.Name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
                Grid.SetColumn(name, 1);
                content.Children.Add(name);

                if (!it.Dir)
                {
                    TextBlock sz = new TextBlock { Text = Size(it.Size), FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(sz, 2);
                    content.Children.Add(sz);
                }
                row.Content = content;

                if (it.Dir)
                {
                    // 폴더는 들어가기만 하고 고르지 않습니다.
                    row.Click += delegate { Go(full); };
                }
                else
                {
                    // The size is recorded for every file listed, so Refresh can total picks after
                    // the user has moved to another folder.
                    _sizes[full] = it.Size; // 다른 폴더에서 고른 것도 크기는 들고 있어 셀 수 있습니다.
                    // Rows for files picked earlier come back marked when their folder is listed
                    // again.
                    if (_picked.Contains(full)) row.Tag = "on";
                    row.Click += delegate
                    {
                        // Clicking toggles the pick. Remove returns false when the path was not
                        // picked, which falls through to add it.
                        if (_picked.Remove(full)) row.Tag = null;
                        else { _picked.Add(full); row.Tag = "on"; }
                        Refresh();
                    };
                }
                _list.Children.Add(row);
            }
        }

        // 폴더와 파일은 다른 아이콘으로 — 목록 글을 읽지 않고 모양만 보고 고를 수 있게.
        private UIElement ItemIcon(bool dir, Button owner)
        {
            Canvas c = new Canvas { Width = 24, Height = 24 };
            System.Windows.Shapes.Path p = new System.Windows.Shapes.Path { Data = Geometry.Parse(dir
                    ? "M 20 20 a 2 2 0 0 0 2 -2 V 8 a 2 2 0 0 0 -2 -2 h -7.9 a 2 2 0 0 1 -1.69 -.9 L 9.6 3.9 A 2 2 0 0 0 7.93 3 H 4 a 2 2 0 0 0 -2 2 v 13 a 2 2 0 0 0 2 2 Z"
                    : "M 6 22 a 2 2 0 0 1 -2 -2 V 4 a 2 2 0 0 1 2 -2 h 8 a 2.4 2.4 0 0 1 1.704 .706 l 3.588 3.588 A 2.4 2.4 0 0 1 20 8 v 12 a 2 2 0 0 1 -2 2 z M 14 2 v 5 a 1 1 0 0 0 1 1 h 5"), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // The stroke is bound to the row button's Foreground, so the icon takes the same
            // colour as the row text.
            p.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = owner });
            c.Children.Add(p);
            return new Viewbox { Width = 18, Height = 18, Child = c, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Exactly one choice button carries the "on" tag, the same value used for picked rows.
        /// </summary>
        private void Choose(string code)
        {
            _dest = code;
            foreach (KeyValuePair<string, Button> kv in _choices)
            {
                kv.Value.Tag = kv.Key == code ? "on" : null;
            }
        }

        private void Refresh()
        {
            // Picks whose size was never recorded add nothing to the sum.
            long sum = 0;
            foreach (string p in _picked)
            {
                long s;
                if (_sizes.TryGetValue(p, out s)) sum += s;
            }
            _sum.Text = _picked.Count == 0
                ? "아직 고른 파일이 없습니다"
                : "고른 파일 " + _picked.Count + "개 · " + Size(sum) + " (다른 폴더에서 고른 것도 함께)";
            _ok.IsEnabled = _picked.Count > 0;
            _ok.Content = _picked.Count > 0 ? "가져오기 (" + _picked.Count + "개)" : "가져오기";
        }

        /// <summary>
        /// Picking nothing stays in the dialog. Cancel leaves Dest null and does not change the
        /// remembered destination.
        /// </summary>
        private void Finish()
        {
            if (_picked.Count == 0) return;
            Dest = _dest;
            _lastDest = _dest;
            DialogResult = true;
        }

        public sealed class Entry
        {
            public bool Dir;
            public long Size;
            public string Name;
            public string Label;
        }

        private static string Size(long b)
        {
            // Thresholds are in powers of 1024. For example, 1572864 gives "1.5MB", 2048 gives
            // "2KB" and 1023 gives "1023B".
            if (b >= 1L << 30) return (b / (double)(1L << 30)).ToString("0.0") + "GB";
            if (b >= 1L << 20) return (b / (double)(1L << 20)).ToString("0.0") + "MB";
            if (b >= 1L << 10) return (b / (double)(1L << 10)).ToString("0") + "KB";
            return b + "B";
        }
    }
}
