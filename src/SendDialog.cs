/*
 * Collects the files to send to the other PC and where to put them, then closes with DialogResult
 * true so the caller can read Files and Dest. Files come from the start list, the open-file
 * dialog, drops on the window and, when Uipi.IsAdmin, the ShellDrop hook. All of them go through
 * AddFiles, which filters them and removes duplicates, and then through Refresh, which rebuilds
 * the list, the total and the OK state. Choosing a destination or editing the path also ends in
 * Refresh. Finish checks a typed path and writes Dest, and only then are the static last
 * destination and path updated, so a cancelled dialog leaves the next dialog's defaults as they
 * were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MediaPath = System.Windows.Shapes.Path;

namespace Ixlaren {
    sealed class SendDialog : Window {
        /// <summary>
        /// Shared by every instance, so the next dialog opens on the destination last confirmed by
        /// Finish.
        /// </summary>
        static string _lastDest = "D"; // D 바탕, L 다운로드, O 문서, P 직접
        /// <summary>
        /// Last custom folder accepted by Finish; it is preloaded into the path box.
        /// </summary>
        static string _lastPath = "";
        /// <summary>
        /// Full paths in the order they were added; AddFiles keeps them unique, ignoring case.
        /// </summary>
        readonly List<string> _files = new List<string>();
        readonly StackPanel _list = new StackPanel();
        readonly TextBlock _empty, _sum;
        readonly TextBox _path;
        readonly Button _ok;
        /// <summary>
        /// Maps each destination code to its button, so Choose can mark the selected one.
        /// </summary>
        readonly Dictionary<string, Button> _choices = new Dictionary<string, Button>();
        /// <summary>
        /// The current selection; it is copied to _lastDest only when the dialog is confirmed.
        /// </summary>
        string _dest = _lastDest;
        /// <summary>
        /// Set by Finish to the bare code D, L or O, or to "P:" followed by the typed folder, e.g.
        /// "P:D:\work".
        /// </summary>
        public string Dest { get; private set; }
        /// <summary>
        /// Returns a copy, so callers cannot change the dialog's list.
        /// </summary>
        public string[] Files { get { return _files.ToArray(); } }
        /// <summary>
        /// Looks up a brush resource; FindResource throws if the key is missing.
        /// </summary>
        Brush Br(string k) { return (Brush)FindResource(k); }

        public SendDialog(Window owner, IEnumerable<string> start) {
            // Centres on the owner only when the owner is showing; otherwise it uses the centre of
            // the screen.
            if (owner != null && owner.IsVisible) {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Width = 520;
            // The width is fixed and the height follows the content, so the window grows when the
            // path box appears.
            SizeToContent = SizeToContent.Height;
            // With no system frame and a transparent background, the rounded card and its shadow
            // are the whole visible window; the card's 20 margin leaves room for the shadow.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            FontFamily = (FontFamily)FindResource("Pret");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            var card = new Border {
                Margin = new Thickness(20),
                Background = Br("Card"),
                CornerRadius = new CornerRadius(28),
                Padding = new Thickness(30, 28, 30, 26),
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.18 }
            };
            var st = new StackPanel();

            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(new Border { Style = (Style)FindResource("AccentBar") });
            head.Children.Add(new TextBlock { Text = "상대 PC로 파일 보내기", Style = (Style)FindResource("SectionText") });
            st.Children.Add(head);
            st.Children.Add(new TextBlock {
                Text = "파일을 더하거나 이 창에 끌어다 놓으세요. 폴더는 보낼 수 없습니다.",
                FontSize = 13,
                Foreground = Br("Sub"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            var box = new Border {
                Background = Br("Fill"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 10, 12, 10),
                MinHeight = 120
            };
            var stack = new StackPanel();
            // Placeholder above the scroll area while the list is empty; Refresh toggles it.
            _empty = new TextBlock {
                Text = "아직 고른 파일이 없습니다",
                FontSize = 14,
                Foreground = Br("Faint"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 34, 0, 0)
            };
            stack.Children.Add(_empty);
            // The list scrolls once it passes 220, so a long selection does not keep growing the
            // window.
            stack.Children.Add(new ScrollViewer {
                Content = _list,
                MaxHeight = 220,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            box.Child = stack;
            st.Children.Add(box);

            var sumRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            _sum = new TextBlock { FontSize = 13, Foreground = Br("Sub"), VerticalAlignment = VerticalAlignment.Center };
            sumRow.Children.Add(_sum);
            var more = new Button { Style = (Style)FindResource("SmallButton"), Height = 36, Content = "파일 더하기", HorizontalAlignment = HorizontalAlignment.Right };
            more.Click += delegate { PickFiles(); };
            sumRow.Children.Add(more);
            st.Children.Add(sumRow);

            st.Children.Add(new TextBlock { Text = "상대 PC에 놓을 곳", Style = (Style)FindResource("FieldLabelText"), Margin = new Thickness(0, 18, 0, 8) });
            var spots = new WrapPanel();
            foreach (var c in new[] {
                Tuple.Create("D", "바탕 화면"),
                Tuple.Create("L", "다운로드"),
                Tuple.Create("O", "문서"),
                Tuple.Create("P", "직접 정하기")
            }) {
                var b = new Button { Style = (Style)FindResource("ChoiceButton"), Content = c.Item2 };
                // Each handler passes its own code to Choose.
                var code = c.Item1;
                b.Click += delegate { Choose(code); };
                _choices[code] = b;
                spots.Children.Add(b);
            }
            st.Children.Add(spots);

            // Shown only for the P choice and prefilled with the last accepted custom folder; Tag
            // carries a sample folder text for the Field style.
            _path = new TextBox {
                Style = (Style)FindResource("Field"),
                Tag = "상대 PC의 폴더 (예: D:\\자료)",
                Text = _lastPath,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Typing re-runs Refresh, so the OK button follows the path length.
            _path.TextChanged += delegate { Refresh(); };
            st.Children.Add(_path);
            st.Children.Add(new TextBlock {
                Text = "없는 폴더면 한 단계까지는 새로 만들고, 그래도 안 되면 바탕 화면에 놓습니다. 같은 이름이 있으면 어떻게 할지 묻습니다.",
                FontSize = 12,
                Foreground = Br("Faint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            var act = new Grid { Margin = new Thickness(0, 22, 0, 0) };
            act.ColumnDefinitions.Add(new ColumnDefinition());
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            // Cancel takes one share and OK takes 1.4 shares, with a 10-wide gap between them.
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            // IsCancel makes Esc close the dialog with no result; IsDefault lets Enter run Finish
            // through the OK button.
            var cancel = new Button { Style = (Style)FindResource("SecondaryButton"), Content = "취소", IsCancel = true };
            _ok = new Button { Style = (Style)FindResource("PrimaryButton"), Content = "보내기", IsDefault = true };
            Grid.SetColumn(_ok, 2);
            _ok.Click += delegate { Finish(); };
            act.Children.Add(cancel);
            act.Children.Add(_ok);
            st.Children.Add(act);

            card.Child = st;
            Content = card;

            // Dragging anywhere on the card moves the borderless window, except when the press
            // starts in a text box or on a button's text.
            MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) {
                if (e.OriginalSource is TextBox) { return; }
                if (e.OriginalSource is TextBlock && ((TextBlock)e.OriginalSource).TemplatedParent is Button) { return; }
                // DragMove throws if the button is no longer pressed, and that exception is
                // ignored.
                try { DragMove(); } catch { }
            };

            AllowDrop = true;
            Drop += delegate(object s, System.Windows.DragEventArgs e) {
                // Only file-drop data is taken; other drag data is ignored.
                var f = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                if (f != null) { AddFiles(f); }
            };
            // After load, and only when Uipi.IsAdmin is true, ShellDrop.Attach receives this
            // window and AddFiles, so those files pass through the same filter.
            Loaded += delegate { if (Uipi.IsAdmin) { ShellDrop.Attach(this, AddFiles); } };

            // Initial files go through the same filter as every other source.
            if (start != null) { AddFiles(start.ToArray()); }
            // Marks the remembered destination, shows or hides the path box and runs the first
            // Refresh.
            Choose(_dest);
        }

        void PickFiles() {
            // Allows several files at once; nothing changes if the user cancels.
            var f = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "보낼 파일 고르기" };
            if (f.ShowDialog(this) == true) { AddFiles(f.FileNames); }
        }

        /// <summary>
        /// Skips folders, paths that do not exist and paths already listed, then redraws once for
        /// the whole batch.
        /// </summary>
        void AddFiles(string[] files) {
            foreach (var f in files) {
                if (Directory.Exists(f)) { continue; }
                if (!File.Exists(f)) { continue; }
                // The match ignores case, so "C:\A.txt" and "c:\a.txt" count as one file.
                if (_files.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase))) { continue; }
                _files.Add(f);
            }
            Refresh();
        }

        /// <summary>
        /// Tags only the chosen button with "on" and clears the others, shows and focuses the path
        /// box just for P, then refreshes so the OK state matches the new destination.
        /// </summary>
        void Choose(string code) {
            _dest = code;
            foreach (var kv in _choices) {
                kv.Value.Tag = kv.Key == code ? "on" : null;
            }
            _path.Visibility = code == "P" ? Visibility.Visible : Visibility.Collapsed;
            if (code == "P") { _path.Focus(); }
            Refresh();
        }

        void Refresh() {
            // The whole list is rebuilt on every call, iterating over a copy of _files.
            _list.Children.Clear();
            foreach (var f in _files.ToList()) {
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(FileIcon());
                var name = new TextBlock {
                    Text = System.IO.Path.GetFileName(f),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Br("Ink"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0),
                    ToolTip = f
                };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                long sz = 0;
                // A file that cannot be read shows as 0B instead of breaking the redraw.
                try { sz = new FileInfo(f).Length; } catch { }
                var size = new TextBlock {
                    Text = Size(sz),
                    FontSize = 12,
                    Foreground = Br("Sub"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                Grid.SetColumn(size, 2);
                row.Children.Add(size);
                var rm = new Button {
                    Style = (Style)FindResource("ChoiceButton"),
                    Content = "빼기",
                    Height = 28,
                    Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(0),
                    ToolTip = "목록에서 뺍니다"
                };
                var ff = f;
                // Each remove button drops its own path and then redraws.
                rm.Click += delegate { _files.Remove(ff); Refresh(); };
                Grid.SetColumn(rm, 3);
                row.Children.Add(rm);
                _list.Children.Add(row);
            }
            _empty.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            long tot = 0;
            foreach (var f in _files) {
                // Unreadable files add nothing; e.g. files of 1,048,576 and 524,288 bytes give
                // 1,572,864, which shows as 1.5MB.
                try { tot += new FileInfo(f).Length; } catch { }
            }
            _sum.Text = _files.Count == 0 ? "" : "파일 " + _files.Count + "개 · " + Size(tot);
            // OK needs at least one file and, for P, a trimmed path longer than two characters, so
            // "D:\" passes here and "D:" does not; the null check lets Refresh run before the
            // button exists.
            if (_ok != null) { _ok.IsEnabled = _files.Count > 0 && (_dest != "P" || _path.Text.Trim().Length > 2); }
        }

        /// <summary>
        /// Draws two stroked shapes on a 24 by 24 canvas, the first in Ink and the second in
        /// Accent, and the Viewbox scales them to 20 by 20.
        /// </summary>
        UIElement FileIcon() {
            var c = new Canvas { Width = 24, Height = 24 };
            c.Children.Add(new MediaPath {
                Data = Geometry.Parse("M 6 22 a 2 2 0 0 1 -2 -2 V 4 a 2 2 0 0 1 2 -2 h 8 a 2.4 2.4 0 0 1 1.704 .706 l 3.588 3.588 A 2.4 2.4 0 0 1 20 8 v 12 a 2 2 0 0 1 -2 2 z M 14 2 v 5 a 1 1 0 0 0 1 1 h 5"),
                Stroke = Br("Ink"),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
            c.Children.Add(new MediaPath {
                Data = Geometry.Parse("M 12 12 v 6 M 15 15 l -3 -3 -3 3"),
                Stroke = Br("Accent"),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
            return new Viewbox { Width = 20, Height = 20, Child = c, VerticalAlignment = VerticalAlignment.Center };
        }

        void Finish() {
            // Nothing happens while the list is empty.
            if (_files.Count == 0) { return; }
            if (_dest == "P") {
                var p = _path.Text.Trim();
                // A custom path passes when it is longer than two characters with ':' as its
                // second character, or when it starts with \\ or %; e.g. "D:\work", "\\host\share"
                // and "%USERPROFILE%\x" pass, while "D:" or "work" keep the dialog open and focus
                // the box.
                if (p.Length <= 2 || p[1] != ':') {
                    if (!p.StartsWith("\\\\") && !p.StartsWith("%")) {
                        _path.Focus();
                        return;
                    }
                }
                // Remembered only once it is accepted.
                _lastPath = p;
                Dest = "P:" + p;
            }
            else { Dest = _dest; }
            _lastDest = _dest;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// Uses 1024-based units, with one decimal for GB and MB, none for KB and whole bytes below
        /// that; e.g. 1023 gives "1023B" and 1,572,864 gives "1.5MB".
        /// </summary>
        static string Size(long b) {
            if (b >= 1024L * 1024 * 1024) { return (b / (1024.0 * 1024 * 1024)).ToString("0.0") + "GB"; }
            if (b >= 1024 * 1024) { return (b / (1024.0 * 1024)).ToString("0.0") + "MB"; }
            if (b >= 1024) { return (b / 1024.0).ToString("0") + "KB"; }
            return b + "B";
        }
    }
}
