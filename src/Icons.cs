/*
 * Builds button content from pairs of WPF path-markup strings, each pair being a body and an
 * accent outline drawn in a 24 by 24 unit space. Set turns one pair into two stroked shapes on a
 * canvas. It scales the canvas into a 20 pixel icon and places it to the left of a caption. The
 * body is always stroked with the Ink brush, while the accent switches between Accent and Ink
 * depending on the on flag, so one pair can show two states.
 */
namespace Ixlaren
{
    internal static class Icons
    {
        /// <summary>
        /// Constants come in pairs named X and XAccent, and callers pass both members of a pair to
        /// Set as body and accent; coordinates assume the 24 by 24 canvas built in Set.
        /// </summary>
        public const string HighQ = "M 12 17 v 4 M 8 21 h 8 M4.0,3.0 H20.0 A2.0,2.0 0 0 1 22.0,5.0 V15.0 A2.0,2.0 0 0 1 20.0,17.0 H4.0 A2.0,2.0 0 0 1 2.0,15.0 V5.0 A2.0,2.0 0 0 1 4.0,3.0 Z";
        public const string HighQAccent = "M 15.033 9.44 a .647 .647 0 0 1 0 1.12 l -4.065 2.352 a .645 .645 0 0 1 -.968 -.56 V 7.648 a .645 .645 0 0 1 .967 -.56 z";

        public const string Sound = "M 11 4.702 a .705 .705 0 0 0 -1.203 -.498 L 6.413 7.587 A 1.4 1.4 0 0 1 5.416 8 H 3 a 1 1 0 0 0 -1 1 v 6 a 1 1 0 0 0 1 1 h 2.416 a 1.4 1.4 0 0 1 .997 .413 l 3.383 3.384 A .705 .705 0 0 0 11 19.298 z";
        public const string SoundAccent = "M 16 9 a 5 5 0 0 1 0 6 M 19.364 18.364 a 9 9 0 0 0 0 -12.728";
        public const string Mute = "M 11 4.702 a .7 .7 0 0 0 -1.203 -.498 L 6.413 7.587 A 1.4 1.4 0 0 1 5.416 8 H 3 a 1 1 0 0 0 -1 1 v 6 a 1 1 0 0 0 1 1 h 2.416 a 1.4 1.4 0 0 1 .997 .413 l 3.383 3.384 A .7 .7 0 0 0 11 19.298 z M 16.5 14.5 l 5 -5 M 16.5 9.5 l 5 5";
        public const string MuteAccent = "";

        public const string Game = "M 17.32 5 H 6.68 a 4 4 0 0 0 -3.978 3.59 c -.006 .052 -.01 .101 -.017 .152 C 2.604 9.416 2 14.456 2 16 a 3 3 0 0 0 3 3 c 1 0 1.5 -.5 2 -1 l 1.414 -1.414 A 2 2 0 0 1 9.828 16 h 4.344 a 2 2 0 0 1 1.414 .586 L 17 18 c .5 .5 1 1 2 1 a 3 3 0 0 0 3 -3 c 0 -1.545 -.604 -6.584 -.685 -7.258 -.007 -.05 -.011 -.1 -.017 -.151 A 4 4 0 0 0 17.32 5 z";
        public const string GameAccent = "M6,11 L10,11 M8,9 L8,13 M15,12 L15.01,12 M18,10 L18.01,10";

        public const string Full = "M 8 3 H 5 a 2 2 0 0 0 -2 2 v 3 M 21 8 V 5 a 2 2 0 0 0 -2 -2 h -3 M 3 16 v 3 a 2 2 0 0 0 2 2 h 3 M 16 21 h 3 a 2 2 0 0 0 2 -2 v -3";
        public const string FullAccent = "";

        public const string Control = "";
        public const string ControlAccent = "M 4.037 4.688 a .495 .495 0 0 1 .651 -.651 l 16 6.5 a .5 .5 0 0 1 -.063 .947 l -6.124 1.58 a 2 2 0 0 0 -1.438 1.435 l -1.579 6.126 a .5 .5 0 0 1 -.947 .063 z";
        public const string NoControl = "M 2.034 2.681 a .498 .498 0 0 1 .647 -.647 l 9 3.5 a .5 .5 0 0 1 -.033 .944 L 8.204 7.545 a 1 1 0 0 0 -.66 .66 l -1.066 3.443 a .5 .5 0 0 1 -.944 .033 z M10.0,16.0 A6.0,6.0 0 1 1 22.0,16.0 A6.0,6.0 0 1 1 10.0,16.0 Z M 11.8 11.8 l 8.4 8.4";
        public const string NoControlAccent = "";

        public const string FileUp = "M 6 22 a 2 2 0 0 1 -2 -2 V 4 a 2 2 0 0 1 2 -2 h 8 a 2.4 2.4 0 0 1 1.704 .706 l 3.588 3.588 A 2.4 2.4 0 0 1 20 8 v 12 a 2 2 0 0 1 -2 2 z M 14 2 v 5 a 1 1 0 0 0 1 1 h 5";
        public const string FileUpAccent = "M 12 12 v 6 M 15 15 l -3 -3 -3 3";

        public const string Unplug = "M 19 5 l 3 -3 M 2 22 l 3 -3 M 6.3 20.3 a 2.4 2.4 0 0 0 3.4 0 L 12 18 l -6 -6 -2.3 2.3 a 2.4 2.4 0 0 0 0 3.4 Z M 7.5 13.5 10 11 M 10.5 16.5 13 14 M 12 6 l 6 6 2.3 -2.3 a 2.4 2.4 0 0 0 0 -3.4 l -2.6 -2.6 a 2.4 2.4 0 0 0 -3.4 0 Z";
        public const string UnplugAccent = "";

        public const string Admin = "M 20 13 c 0 5 -3.5 7.5 -7.66 8.95 a 1 1 0 0 1 -.67 -.01 C 7.5 20.5 4 18 4 13 V 6 a 1 1 0 0 1 1 -1 c 2 0 4.5 -1.2 6.24 -2.72 a 1.17 1.17 0 0 1 1.52 0 C 14.51 3.81 17 5 19 5 a 1 1 0 0 1 1 1 z";
        public const string AdminAccent = "M 9 12 l 2 2 4 -4";

        public const string Keyboard = "M 4 4 H 20 A 2 2 0 0 1 22 6 V 18 A 2 2 0 0 1 20 20 H 4 A 2 2 0 0 1 2 18 V 6 A 2 2 0 0 1 4 4 Z M 6 8 h .01 M 10 8 h .01 M 14 8 h .01 M 18 8 h .01 M 8 12 h .01 M 12 12 h .01 M 16 12 h .01";
        public const string KeyboardAccent = "M 7 16 h 10";
        public const string Pin = "M 12 17 v 5";
        public const string PinAccent = "M 9 10.76 a 2 2 0 0 1 -1.11 1.79 l -1.78 .9 A 2 2 0 0 0 5 15.24 V 16 a 1 1 0 0 0 1 1 h 12 a 1 1 0 0 0 1 -1 v -.76 a 2 2 0 0 0 -1.11 -1.79 l -1.78 -.9 A 2 2 0 0 1 15 10.76 V 7 a 1 1 0 0 1 1 -1 a 2 2 0 0 0 0 -4 H 8 a 2 2 0 0 0 0 4 a 1 1 0 0 1 1 1 z";
        public const string Book = "M 17 3 a 2 2 0 0 1 2 2 v 15 a 1 1 0 0 1 -1.496 .868 l -4.512 -2.578 a 2 2 0 0 0 -1.984 0 l -4.512 2.578 A 1 1 0 0 1 5 20 V 5 a 2 2 0 0 1 2 -2 z";
        public const string BookAccent = "M 12 7 v 6 M 15 10 H 9";
        public const string Key = "M 2.586 17.414 A 2 2 0 0 0 2 18.828 V 21 a 1 1 0 0 0 1 1 h 3 a 1 1 0 0 0 1 -1 v -1 a 1 1 0 0 1 1 -1 h 1 a 1 1 0 0 0 1 -1 v -1 a 1 1 0 0 1 1 -1 h .172 a 2 2 0 0 0 1.414 -.586 l .814 -.814 a 6.5 6.5 0 1 0 -4 -4 z";
        public const string KeyAccent = "M 16 7.5 A .5 .5 0 1 1 17 7.5 A .5 .5 0 1 1 16 7.5 Z";
        public const string User = "M 16 7 A 4 4 0 1 1 8 7 A 4 4 0 1 1 16 7 Z";
        public const string UserAccent = "M 19 21 v -2 a 4 4 0 0 0 -4 -4 H 9 a 4 4 0 0 0 -4 4 v 2";

        /// <summary>
        /// Replaces the button's whole content with a freshly built icon and caption row, so
        /// calling it again, for example with a different on value, rebuilds everything rather than
        /// recolouring the old shapes.
        /// </summary>
        public static void Set(System.Windows.Controls.Button b, string body, string accent, string text, bool on)
        {
            // FindResource looks the keys up from the button through its ancestors and application
            // resources, so both keys must resolve to a Brush before any icon can be drawn.
            System.Windows.Media.Brush Ink = (System.Windows.Media.Brush)b.FindResource("Ink");
            System.Windows.Media.Brush Accent = (System.Windows.Media.Brush)b.FindResource("Accent");
            // The fixed 24 by 24 size is what the path coordinates are laid out in; the Viewbox
            // below scales this whole box, not the shapes' own bounds.
            System.Windows.Controls.Canvas glyph = new System.Windows.Controls.Canvas { Width = 24, Height = 24 };
            // A null or empty string adds no shape, so a pair with only one usable half still
            // draws that half alone.
            if (!string.IsNullOrEmpty(body)) glyph.Children.Add(Line(body, Ink));
            // With on set to false both shapes share Ink and the icon appears in one colour; with
            // on set to true only the accent strokes change to Accent.
            if (!string.IsNullOrEmpty(accent)) glyph.Children.Add(Line(accent, on ? Accent : Ink));
            // Scaling 24 units into 20 pixels multiplies everything by 20/24, so the stroke
            // thickness of 2 set in Line renders at about 1.67 pixels.
            System.Windows.Controls.Viewbox icon = new System.Windows.Controls.Viewbox
            {
                Width = 20,
                Height = 20,
                Child = glyph,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The row holds the icon first and the caption second.
            System.Windows.Controls.StackPanel row =
                new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(icon);
            // The 7 pixel left margin is the only gap between icon and caption.
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                Margin = new System.Windows.Thickness(7, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            b.Content = row;
        }

        /// <summary>
        /// Each call parses its string anew, so every Set call creates new geometry objects instead
        /// of reusing earlier ones.
        /// </summary>
        private static System.Windows.Shapes.Path Line(string data, System.Windows.Media.Brush brush)
        {
            // Round caps matter for near-zero segments such as h .01 in Keyboard: each one shows
            // as a round dot whose diameter equals the stroke thickness, 2 units before scaling,
            // instead of vanishing.
            return new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(data),
                Stroke = brush,
                StrokeThickness = 2,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round
            };
        }
    }
}
