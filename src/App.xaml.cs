using System;
using System.Diagnostics;
using System.Windows;

namespace Ixlaren
{
    public partial class App : Application
    {
        public static bool JustUpdated;
        public static bool Quitting;   // 트레이에서 진짜로 끌 때만 true

        protected override void OnStartup(StartupEventArgs e)
        {
            // --service 로 켜지면 에이전트(서비스)로 돈다. 트레이 창은 띄우지 않는다.
            if (Array.IndexOf(e.Args, "--service") >= 0)
            {
                // Running as a service hands this thread to the service control manager until the
                // service stops, so no window or single-instance check happens on this path.
                Log.Who = "service";
                System.ServiceProcess.ServiceBase.Run(new IxlarenService());
                // Exit explicitly so the WPF application does not keep running with no window
                // after the service returns.
                Environment.Exit(0);   // 서비스가 멈추면 끝난다
                return;
            }

            // --agent : 트레이 창 없이 에이전트만 돈다.
            if (Array.IndexOf(e.Args, "--agent") >= 0)
            {
                Log.Who = "agent";
                Agent.Run();
                Environment.Exit(0);
                return;
            }

            // --h264test : 서비스/창 없이 디코더만 시도하고 결과를 종료 코드로 돌려준다.
            if (Array.IndexOf(e.Args, "--h264test") >= 0)
            {
                Log.Who = "h264test";
                int code = 1;
                try
                {
                    string why;
                    var d = H264Decoder.Create(out why);
                    Log.Write("결과: " + (d == null ? "디코더 없음 " + why 
                        : H264Decoder.ModeText + (d.Hardware ? " (하드웨어)" : "")));
                    // The exit code tells a caller the result: 0 means a hardware decoder, 2 means
                    // a software one, 1 means no decoder or an error.
                    code = d == null ? 1 : (d.Hardware ? 0 : 2);
                    if (d != null) d.Dispose();
                }
                catch (Exception x) { Log.Write("오류: " + x); }
                Environment.Exit(code);
                return;
            }

            // --system : 로그인 전에 시스템이 켜 두는 모습.
            if (Array.IndexOf(e.Args, "--system") >= 0) Log.Who = "system";

            // 지금 상태를 한 줄로. 어떤 계정·인자로 켜졌는지가 제일 먼저 보인다.
            Log.Write("켜짐 v" + AppInfo.Version + " " + string.Join(" ", e.Args)
                + " 사용자 " + Environment.UserName + " 세션 "
                + Process.GetCurrentProcess().SessionId);

            // Remembered for the whole process so later code can tell that this start came right
            // after an update.
            JustUpdated = Array.IndexOf(e.Args, UpdateService.UpdatedArg) >= 0;

            // 도우미는 부팅할 때마다 켜지는 별개의 몸이다. 단일 실행 확인에서 뺀다.
            bool helper = Array.IndexOf(e.Args, "--helper") >= 0 || Array.IndexOf(e.Args, "--system") >= 0;

            // 창을 띄우기 전에 단일 실행부터 확인한다. 뜨고 나서 아니라고 할 수는 없다.
            bool wait = JustUpdated || Array.IndexOf(e.Args, "--code") >= 0;
            // Helper starts skip the check entirely. An update or --code start waits for the old
            // copy to leave, so it is not turned away like a plain second copy.
            if (!helper && !SingleInstance.Claim(wait)) { Environment.Exit(0); return; }

            Perf.NoThrottle();

            // Hooked up before the window exists so errors thrown while building it are caught
            // too. Marking the error handled keeps the app running after the message box.
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);
            new MainWindow().Show();
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("예상하지 못한 오류가 났습니다.\n\n" + e.Exception.Message
                + "\n\n화면을 찍어서 알려 주세요.", AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
