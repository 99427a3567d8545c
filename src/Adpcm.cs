using System;

namespace Ixlaren
{
    // 소리 압축: 16비트 표본 하나를 4비트로 (IMA ADPCM). 크기는 1/4, 지연은 없음.
    // 채널 표본이 번갈아 들고, 한 바이트에 둘씩(아래 4비트가 먼저) 담는다.
    public static class Adpcm
    {
        static readonly int[] Steps =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };
        static readonly int[] IndexStep = { -1, -1, -1, -1, 2, 4, 6, 8 };

        // src[from..from+count) → dst[at..]. pred·index 는 채널마다의 상태로, 이어서 쓰인다.
        public static void Encode(short[] src, int from, int count, int ch, int[] pred, int[] index, byte[] dst, int at)
        {
            for (int k = 0; k < count; k++)
            {
                int c = k % ch;
                int step = Steps[index[c]];
                int diff = src[from + k] - pred[c];
                int nib = 0;
                if (diff < 0) { nib = 8; diff = -diff; }
                // 푸는 쪽과 같은 셈으로 delta 를 쌓아야 두 쪽 예측값이 어긋나지 않음
                int delta = step >> 3;
                if (diff >= step) { nib |= 4; diff -= step; delta += step; }
                if (diff >= step >> 1) { nib |= 2; diff -= step >> 1; delta += step >> 1; }
                if (diff >= step >> 2) { nib |= 1; delta += step >> 2; }
                Step(c, nib, delta, pred, index);
                if ((k & 1) == 0) dst[at + k / 2] = (byte)nib;
                else dst[at + k / 2] |= (byte)(nib << 4);
            }
        }

        // src[at..] 의 4비트 count개 → dst[0..count)
        public static void Decode(byte[] src, int at, int count, int ch, int[] pred, int[] index, short[] dst)
        {
            for (int k = 0; k < count; k++)
            {
                int c = k % ch;
                int nib = (k & 1) == 0 ? src[at + k / 2] & 15 : src[at + k / 2] >> 4;
                int step = Steps[index[c]];
                int delta = step >> 3;
                if ((nib & 4) != 0) delta += step;
                if ((nib & 2) != 0) delta += step >> 1;
                if ((nib & 1) != 0) delta += step >> 2;
                Step(c, nib, delta, pred, index);
                dst[k] = (short)pred[c];
            }
        }

        static void Step(int c, int nib, int delta, int[] pred, int[] index)
        {
            pred[c] = Math.Max(-32768, Math.Min(32767, pred[c] + ((nib & 8) != 0 ? -delta : delta)));
            index[c] = Math.Max(0, Math.Min(88, index[c] + IndexStep[nib & 7]));
        }
    }
}
