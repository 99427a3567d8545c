using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace Ixlaren.Tests
{
    public class AudioTests
    {
        // 보내는 쪽 조각 → 받는 쪽 풀기. 같은 공유기 안 직접 연결(lan)의 자동은 원음, 압축을 고르거나 lan 이 아니면 1/4 압축.
        [Fact]
        public void SenderPacketsDecodeInPlayerOriginalOnLanCompressedOtherwise()
        {
            var f = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            int frames = 4800;
            // Each frame is 2 channels of 4-byte float, so 8 bytes per frame.
            var buf = new byte[frames * 8];
            var want = new short[frames * 2];
            for (int i = 0; i < frames * 2; i++)
            {
                // The channels differ in both level (0.5 vs 0.3) and pitch (440 vs 1000 Hz), so a
                // channel swap would fail the comparison.
                float x = (float)((i % 2 == 0 ? 0.5 : 0.3) * Math.Sin(2 * Math.PI * (i % 2 == 0 ? 440 : 1000) * (i / 2) / 48000.0));
                BitConverter.GetBytes(x).CopyTo(buf, i * 4);
                // The expected 16-bit value scales by 32767 and truncates toward zero.
                want[i] = (short)(x * 32767f);
            }

            using var p = new Pair();
            p.Connect();
            var au = new AudioSender(p.B);
            var raw = au.Packets(buf, buf.Length, f);
            Assert.Equal(want, Play(raw, p.B.MaxChunk, AudioSender.Original));

            au.Mode = 2;
            var comp = au.Packets(buf, buf.Length, f);
            var back = Play(comp, p.B.MaxChunk, AudioSender.Compressed);
            Assert.Equal(want.Length, back.Length);
            // Times 4, the compressed bytes must land within 10% of the raw bytes, that is, about
            // a quarter of the size.
            Assert.InRange(comp.Sum(x => x.Length) * 4.0 / raw.Sum(x => x.Length), 0.9, 1.1);
            // 처음 몇 표본은 걸음이 커지는 중이라 뺌
            for (int i = 64; i < want.Length; i++) Assert.InRange(back[i] - want[i], -400, 400);

            au.Mode = 1;
            Assert.All(au.Packets(buf, buf.Length, f), x => Assert.Equal(AudioSender.Original, x[1]));

            using var q = new Pair();   // 아직 잇지 않음 — lan 이 아님
            var au2 = new AudioSender(q.B);
            Assert.All(au2.Packets(buf, buf.Length, f), x => Assert.Equal(AudioSender.Compressed, x[1]));
        }

        static short[] Play(List<byte[]> packets, int maxChunk, byte form)
        {
            var all = new List<short>();
            foreach (var pk in packets)
            {
                Assert.True(pk.Length <= maxChunk);
                Assert.Equal(30, pk[0]);
                Assert.Equal(form, pk[1]);
                int rate;
                byte[] pcm = AudioPlayer.Decode(pk, out rate);
                Assert.Equal(48000, rate);
                for (int i = 0; i < pcm.Length; i += 2) all.Add(BitConverter.ToInt16(pcm, i));
            }
            return all.ToArray();
        }

        // 60ms 모일 때까지 조용히, 바닥나면 다시 모음, 250ms 넘게 쌓이면 60ms 만 남김
        [Fact]
        public void JitterWaitsFillsAgainAndDropsBacklog()
        {
            var j = new AudioPlayer.Jitter(new WaveFormat(48000, 16, 2));
            // At 48 kHz there are 48 frames per ms, and each frame is 4 bytes of 16-bit stereo, so
            // 40 ms is 7680 bytes. outBuf holds 30 ms.
            byte[] ms40 = Enumerable.Repeat((byte)1, 48 * 4 * 40).ToArray();
            var outBuf = new byte[48 * 4 * 30];
            j.Add(ms40);
            j.Read(outBuf, 0, outBuf.Length);
            // Only 40 ms are buffered, which is below the 60 ms start mark, so the read is all
            // silence.
            Assert.All(outBuf, b => Assert.Equal(0, b));
            j.Add(ms40);
            j.Read(outBuf, 0, outBuf.Length);
            // 80 ms are now buffered, past 60 ms, so this read gives data.
            Assert.All(outBuf, b => Assert.Equal(1, b));
            j.Read(outBuf, 0, outBuf.Length);
            j.Read(outBuf, 0, outBuf.Length);   // 남은 20ms 뒤로 바닥남
            Assert.Equal(0, outBuf[outBuf.Length - 1]);
            j.Add(ms40);
            j.Read(outBuf, 0, outBuf.Length);
            // 40 ms after running dry is again below 60 ms, so playback waits.
            Assert.Equal(0, outBuf[0]);
            for (int i = 0; i < 6; i++) j.Add(ms40);   // 280ms → 60ms 만 남김
            j.Read(outBuf, 0, outBuf.Length);
            Assert.Equal(1, outBuf[0]);
            j.Read(outBuf, 0, outBuf.Length);
            // The kept 60 ms fill exactly two 30 ms reads.
            Assert.Equal(1, outBuf[outBuf.Length - 1]);
            j.Read(outBuf, 0, outBuf.Length);
            // The third read finds the buffer empty.
            Assert.Equal(0, outBuf[outBuf.Length - 1]);
        }
    }
}
