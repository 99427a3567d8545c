/*
 * Decodes audio chunks from the other PC into 16-bit stereo PCM and plays them through a Jitter
 * buffer that WasapiOut pulls from. OnBinary opens the player under _lock on the first chunk, and
 * again whenever the sample rate in a chunk header changes. Dispose sets a flag under the same
 * lock, so no later chunk can reopen it.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Ixlaren
{
    // 보는 쪽: 상대 PC의 소리(30번 조각)를 풀어서 이 PC 스피커로 (WASAPI 공유 모드).
    // 조각이 들쭉날쭉 와도 끊기지 않게 60ms 쯤 모아 두고 틀며, 250ms 넘게 쌓이면 지난 것을 버림.
    public sealed class AudioPlayer : IDisposable
    {
        public long BytesReceived;
        volatile bool _muted;
        readonly object _lock = new object();
        Jitter _jit;
        WasapiOut _out;
        bool _failed, _disposed;

        /// <summary>끄면 받은 소리를 버린다(받기는 계속).</summary>
        public bool Muted
        {
            set
            {
                _muted = value;
                // Clearing on mute drops what was queued, so unmuting starts from fresh chunks
                // instead of replaying old sound.
                var j = _jit;
                if (value && j != null) j.Clear();
            }
        }

        // 받는 스레드에서 부름
        public void OnBinary(byte[] p)
        {
            BytesReceived += p.Length;
            int rate;
            byte[] pcm = Decode(p, out rate);
            if (pcm == null || _muted) return;
            lock (_lock)
            {
                if (_disposed) return;
                // After a failed open _jit stays null, so every chunk calls Open again, which
                // returns at once because _failed is set.
                if (_jit == null || _jit.WaveFormat.SampleRate != rate) Open(rate);
                if (_jit != null) _jit.Add(pcm);
            }
        }

        // 조각 하나 → 16비트 스테레오 PCM (형식이 틀리면 null)
        internal static byte[] Decode(byte[] p, out int rate)
        {
            rate = 0;
            if (p.Length < AudioSender.Header || p[0] != 30) return null;
            rate = p[2] | p[3] << 8 | p[4] << 16 | p[5] << 24;
            int h = AudioSender.Header;
            if (p[1] == AudioSender.Original)
            {
                // The payload is cut down to whole 4-byte stereo frames; for example, 1003 payload
                // bytes give 1000.
                var pcm = new byte[(p.Length - h) & ~3];
                Buffer.BlockCopy(p, h, pcm, 0, pcm.Length);
                return pcm;
            }
            if (p[1] == AudioSender.Compressed && p.Length >= h + 6)
            {
                int[] pred = { (short)(p[h] | p[h + 1] << 8), (short)(p[h + 3] | p[h + 4] << 8) };
                int[] index = { p[h + 2], p[h + 5] };
                // Each ADPCM byte holds two 4-bit codes, so 480 bytes after the two 3-byte channel
                // headers give 960 samples, which is 480 stereo frames or 1920 PCM bytes.
                int n = (p.Length - h - 6) * 2;
                var s = new short[n];
                Adpcm.Decode(p, h + 6, n, 2, pred, index, s);
                var pcm = new byte[n * 2];
                Buffer.BlockCopy(s, 0, pcm, 0, pcm.Length);
                return pcm;
            }
            return null;
        }

        // 처음 받을 때(또는 표본율이 바뀔 때) 스피커를 연다. 장치 표본율이 다르면 WasapiOut 이 맞춰 바꿈.
        void Open(int rate)
        {
            Close();
            if (_failed) return;
            try
            {
                var j = new Jitter(new WaveFormat(rate, 16, 2));
                var o = new WasapiOut(AudioClientShareMode.Shared, true, 40);
                o.Init(j);
                o.Play();
                _jit = j; _out = o;
                Log.Write("소리 재생 시작 " + rate + "Hz");
            }
            catch (Exception e)
            {
                _failed = true;   // 이 연결에서는 다시 열지 않음
                Log.Write("소리 재생 못 함: " + e.Message);
            }
        }

        void Close()
        {
            var o = _out;
            _out = null; _jit = null;
            if (o != null) try { o.Dispose(); } catch { }
        }

        public void Dispose()
        {
            lock (_lock) { _disposed = true; Close(); }
        }

        // 흔들림 완충: 60ms 모일 때까지는 조용히, 바닥나면 다시 모을 때까지 조용히.
        internal sealed class Jitter : IWaveProvider
        {
            const int StartMs = 60, MaxMs = 250;
            readonly BufferedWaveProvider _b;
            readonly byte[] _drop;
            bool _wait = true;

            public Jitter(WaveFormat f)
            {
                _b = new BufferedWaveProvider(f) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true, ReadFully = false };
                // This is one second of bytes, the most that Bytes will ever ask to discard in one
                // go.
                _drop = new byte[f.AverageBytesPerSecond];
            }

            public WaveFormat WaveFormat { get { return _b.WaveFormat; } }

            public void Add(byte[] pcm)
            {
                // When more than 250 ms are queued after adding, the excess down to 60 ms is read
                // into _drop and thrown away; at 48000 Hz 16-bit stereo (192000 bytes per second),
                // 270 ms queued drops 210 ms, which is 40320 bytes.
                _b.AddSamples(pcm, 0, pcm.Length);
                // 지연이 늘지 않게, 너무 쌓이면 시작 분량만 남기고 앞의 것을 버림
                if (_b.BufferedDuration.TotalMilliseconds > MaxMs)
                    _b.Read(_drop, 0, Bytes(_b.BufferedDuration.TotalMilliseconds - StartMs));
            }

            public void Clear() { _b.ClearBuffer(); }

            public int Read(byte[] buf, int off, int count)
            {
                // Every branch returns count and pads with silence, so the output always gets a
                // full buffer; a short read sets _wait, so playback pauses until 60 ms build up
                // again.
                if (_wait && _b.BufferedDuration.TotalMilliseconds < StartMs) { Array.Clear(buf, off, count); return count; }
                _wait = false;
                int n = _b.Read(buf, off, count);
                if (n < count) { Array.Clear(buf, off + n, count - n); _wait = true; }
                return count;
            }

            int Bytes(double ms)
            {
                int align = _b.WaveFormat.BlockAlign;
                // The amount is rounded down to whole frames so a discard never splits a sample
                // pair, and capped at _drop's length so the read fits.
                return Math.Min(_drop.Length, (int)(ms * _b.WaveFormat.AverageBytesPerSecond / 1000) / align * align);
            }
        }
    }
}
