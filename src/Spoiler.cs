/*
 * Covers an element with an opaque rounded card full of drifting, flickering dots, drawn as an
 * adorner so the element itself is not changed. Set adds or removes one overlay per element and
 * tracks them in a static map. Each overlay runs its own timer, which moves the dots in Step and
 * then redraws through OnRender, over an area that reaches PadX and PadY past every side of the
 * element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ixlaren {
    sealed class Spoiler : Adorner {
        /// <summary>
        /// Holds position and velocity in the padded area, the radius, the alpha phase A and its
        /// change per tick Va.
        /// </summary>
        struct Dot { public double X, Y, Vx, Vy, R, A, Va; }

        /// <summary>
        /// Keeps at most one overlay per element; Set uses it to skip duplicates and to find the
        /// overlay to remove.
        /// </summary>
        static readonly Dictionary<UIElement, Spoiler> On = new Dictionary<UIElement, Spoiler>();

        /// 보일 때는 없으면 만들어 입히고, 풀 때는 있으면 벗긴다.
        public static void Set(bool on, params UIElement[] targets) {
            foreach (var t in targets) {
                if (t == null) { continue; }
                On.TryGetValue(t, out var ad);
                if (on && ad == null) {
                    var layer = AdornerLayer.GetAdornerLayer(t);
                    // With no adorner layer the element is skipped and not recorded, so a later
                    // Set can try again.
                    if (layer == null) { continue; }
                    ad = new Spoiler(t);
                    layer.Add(ad);
                    On[t] = ad;
                }
                else if (!on && ad != null) {
                    // Stops the ticks before the adorner leaves the layer.
                    ad._timer.Stop();
                    var layer = AdornerLayer.GetAdornerLayer(t);
                    if (layer != null) { layer.Remove(ad); }
                    On.Remove(t);
                }
            }
        }

        const double PadX = 8;
        const double PadY = 2;

        readonly DispatcherTimer _timer;
        readonly List<Dot> _dots = new List<Dot>();
        readonly Random _rnd = new Random();
        readonly Brush _bg;

        Spoiler(UIElement target) : base(target) {
            IsHitTestVisible = false;
            _bg = (Application.Current != null ? Application.Current.TryFindResource("Card") as Brush : null)
                ?? Brushes.White;
            if (_bg.CanFreeze) { _bg.Freeze(); }
            // 40 ms at Render priority gives about 25 steps per second.
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += delegate { Step(); InvalidateVisual(); };
            _timer.Start();
        }

        Size Area {
            get {
                var s = AdornedElement.RenderSize;
                return new Size(s.Width + PadX * 2, s.Height + PadY * 2);
            }
        }

        void Step() {
            if (!AdornedElement.IsVisible) { return; }
            var sz = Area;
            if (sz.Width < 2 || sz.Height < 2) { return; }
            // One dot per 18 square units, held between 20 and 260; e.g. a 100 by 16 element pads
            // to 116 by 20, and 2320 / 18 gives 128 dots.
            int n = (int)Math.Max(20, Math.Min(260, sz.Width * sz.Height / 18));
            while (_dots.Count < n) {
                _dots.Add(new Dot {
                    X = _rnd.NextDouble() * sz.Width, Y = _rnd.NextDouble() * sz.Height,
                    Vx = (_rnd.NextDouble() - .5) * .9, Vy = (_rnd.NextDouble() - .5) * .9,
                    R = .6 + _rnd.NextDouble() * .9, A = _rnd.NextDouble(), Va = .02 + _rnd.NextDouble() * .05
                });
            }
            for (int i = 0; i < _dots.Count; i++) {
                // Dot is a struct, so d is a copy and must be written back below for the change to
                // stick.
                var d = _dots[i];
                d.X += d.Vx; d.Y += d.Vy;
                d.A += d.Va;
                // A moves 0.02 to 0.07 per tick and turns back once it passes 0 or 1, so each dot
                // pulses.
                if (d.A > 1 || d.A < 0) { d.Va = -d.Va; }
                if (d.X < 0 || d.X > sz.Width) { d.Vx = -d.Vx; d.X = Math.Max(0, Math.Min(sz.Width, d.X)); }
                if (d.Y < 0 || d.Y > sz.Height) { d.Vy = -d.Vy; d.Y = Math.Max(0, Math.Min(sz.Height, d.Y)); }
                // On about 2% of ticks a dot gets a new random velocity within ±0.45 on each axis.
                if (_rnd.NextDouble() < .02) {
                    d.Vx = (_rnd.NextDouble() - .5) * .9; d.Vy = (_rnd.NextDouble() - .5) * .9;
                }
                _dots[i] = d;
            }
        }

        protected override void OnRender(DrawingContext dc) {
            if (!AdornedElement.IsVisible || AdornedElement.RenderSize.Width < 2) { return; }
            var sz = Area;
            // Adorner coordinates start at the element's corner, so the card and the dots shift by
            // -PadX and -PadY to cover the margin as well.
            dc.DrawRoundedRectangle(_bg, null, new Rect(-PadX, -PadY, sz.Width, sz.Height), 10, 10);
            foreach (var d in _dots) {
                // Clamps A to 0..1 and maps it to an alpha of 90..230; e.g. A = 0.5 gives 160.
                byte a = (byte)(90 + 140 * Math.Max(0, Math.Min(1, d.A)));
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(a, 71, 75, 85)), null,
                    new Point(d.X - PadX, d.Y - PadY), d.R, d.R);
            }
        }
    }
}
