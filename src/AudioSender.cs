using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace Ixlaren
{
    // 이 PC에서 나는 소리 → 보는 쪽으로 보냄.
    //
    //   WASAPI 루프백 캡처(이 PC가 내는 소리 그대로)
    //     → 16비트 스테레오
    //     → 원음 그대로, 또는 1/4로 압축(IMA ADPCM)
    //     → 조각으로 잘라 Session으로 보냄
    //
    // 조각: [30 형식1 표본율4] + 소리. 형식 1 = 원음(16비트), 2 = 압축.
    // 압축 조각은 채널마다 [예측값2 걸음1]을 앞에 달아 조각 하나만으로도 풀린다.

    public sealed class AudioSender
    {
        public const int Header = 6;
        public const byte Original = 1, Compressed = 2;

        readonly Session _s;
        WasapiLoopbackCapture _cap;
        volatile int _mode;
        readonly int[] _pred = new int[2], _index = new int[2];
        bool _badFormat;

        public AudioSender(Session s) { _s = s; }

        /// <summary>0 자동(같은 공유기 안 직접 연결이면 원음, 아니면 압축), 1 원음, 2 압축. 보내는 중에도 바뀐다.</summary>
        public int Mode { set { _mode = value; } }

        public void Start()
        {
            if (_cap != null) return;
            try
            {
                var cap = new WasapiLoopbackCapture();
                cap.DataAvailable += OnData;
                cap.StartRecording();
                _cap = cap;
                Log.Write("소리 보내기 시작 " + cap.WaveFormat);
            }
            catch (Exception e) { Log.Write("소리 캡처 못 함: " + e.Message); }
        }

        public void Stop()
        {
            var cap = _cap;
            _cap = null;
            if (cap == null) return;
            cap.DataAvailable -= OnData;
            try { cap.Dispose(); } catch { }
        }

        void OnData(object o, WaveInEventArgs e)
        {
            var cap = _cap;
            // 중계 서버로 갈 때는 쉼(소리는 보내지 않음). 터널로는 계속 보냄.
            if (cap == null || _s.ViaServerRelay) return;
            foreach (var p in Packets(e.Buffer, e.BytesRecorded, cap.WaveFormat)) _s.SendBinary(p, 0, p.Length);
        }

        // 캡처한 소리(공유 모드 믹스 형식: 보통 32비트 float) → 보낼 조각들
        internal List<byte[]> Packets(byte[] buf, int bytes, WaveFormat f)
        {
            var list = new List<byte[]>();
            int bps = f.BitsPerSample / 8, ch = f.Channels;
            if (bps != 4 && bps != 2)
            {
                if (!_badFormat) { _badFormat = true; Log.Write("소리 형식을 못 씀: " + f); }
                return list;
            }
            // 앞의 두 채널만(한 채널이면 양쪽에 같이) 16비트로
            int frames = bytes / (bps * ch);
            var pcm = new short[frames * 2];
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < 2; c++)
                {
                    int at = (i * ch + Math.Min(c, ch - 1)) * bps;
                    pcm[i * 2 + c] = bps == 2 ? BitConverter.ToInt16(buf, at)
                        : (short)Math.Max(-32768, Math.Min(32767, (int)(BitConverter.ToSingle(buf, at) * 32767f)));
                }

            int mode = _mode;
            bool raw = mode == 1 || (mode == 0 && _s.PathName == "lan");
            int room = _s.MaxChunk - Header;
            // 원음은 한 프레임 4바이트, 압축은 한 프레임 1바이트(+ 앞머리 6)
            int per = raw ? room / 4 : room - 6;
            for (int from = 0; from < frames; from += per)
            {
                int n = Math.Min(per, frames - from);
                byte[] p = new byte[Header + (raw ? n * 4 : 6 + n)];
                p[0] = 30;
                p[1] = raw ? Original : Compressed;
                int rate = f.SampleRate;
                p[2] = (byte)rate; p[3] = (byte)(rate >> 8); p[4] = (byte)(rate >> 16); p[5] = (byte)(rate >> 24);
                if (raw) Buffer.BlockCopy(pcm, from * 4, p, Header, n * 4);
                else
                {
                    for (int c = 0; c < 2; c++)
                    {
                        p[Header + c * 3] = (byte)_pred[c]; p[Header + c * 3 + 1] = (byte)(_pred[c] >> 8);
                        p[Header + c * 3 + 2] = (byte)_index[c];
                    }
                    Adpcm.Encode(pcm, from * 2, n * 2, 2, _pred, _index, p, Header + 6);
                }
                list.Add(p);
            }
            return list;
        }
    }
}
