namespace Ixlaren
{
    // 이 PC의 화면을 보내는 것(고화질 VideoSender · 보통 화질 ScreenSender)의 공통 모습.
    public abstract class ScreenSource
    {
        volatile int _monitor;
        // 화면 스레드가 읽는 모니터 번호(UI 스레드가 바꿈).
        public int MonitorIndex { get { return _monitor; } set { _monitor = value; } }

        // 보내는 모니터의 가상 데스크톱 위 원점 — 받은 입력 좌표에 더한다.
        protected int _ox, _oy;
        public int OffsetX { get { return _ox; } }
        public int OffsetY { get { return _oy; } }

        public abstract void Start();
        public abstract void Stop();
        // 화면 전체를 다시 보냄.
        public abstract void Refresh();
        // 보는 쪽에서 온 바이너리(확인 · 요청).
        public abstract void OnAck(byte[] p);
    }
}
