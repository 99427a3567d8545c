using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Ixlaren
{
    // 알림 영역(시계 옆)의 리모 아이콘. 누르면 창을 열고, 오른쪽 클릭 메뉴로 끊거나 끝낸다.
    internal sealed class Tray : IDisposable
    {
        private readonly NotifyIcon _icon;

        public Tray(Action open, Action hangup, Action quit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("연결 끊기", null, (s, e) => hangup());
            menu.Items.Add("리모 끝내기", null, (s, e) => quit());
            // NotifyIcon rejects tooltip text over its length limit, so both the title and
            // tooltips passed to Show must stay short.
            _icon = new NotifyIcon
            {
                // 아이콘은 exe 자신의 것
                Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName),
                ContextMenuStrip = menu,
                Text = AppInfo.Title
            };
            // Only a left click opens the window; a right click brings up the menu.
            _icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) open(); };
        }

        public void Show(string tooltip)
        {
            _icon.Text = tooltip;
            _icon.Visible = true;
        }

        public void Hide()
        {
            _icon.Visible = false;
        }

        public void Balloon(string title, string text)
        {
            _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            // The icon is hidden before disposal so it does not linger in the notification area.
            _icon.Visible = false;
            _icon.ContextMenuStrip.Dispose();
            _icon.Dispose();
        }
    }
}
