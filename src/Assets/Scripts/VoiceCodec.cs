/*
 * Encode turns a float frame into 16-bit samples, tries every table entry as the starting step
 * index by running Code without an output buffer, and keeps the one with the least summed squared
 * error. It then runs Code once more to pack the codes. Decode rebuilds samples through the same
 * Step, so encoder and decoder follow identical predictor and index paths. Rms measures a float
 * frame's loudness.
 */
using System;

namespace Hauntfall
{
    // One 40 ms voice frame (640 mono samples at 16 kHz) as 4-bit IMA ADPCM: a 4-byte header (starting predictor as a
    // 16-bit sample, step index, one spare byte) then 320 bytes of codes. Every frame stands alone, so a lost packet costs only itself.
    public static class VoiceCodec
    {
        /// <summary>
        /// Two 4-bit codes share a byte, so 640 samples take 320 bytes and a frame is 324 bytes.
        /// </summary>
        const int Samples = 640, Size = 4 + Samples / 2;
        static readonly int[] Steps = { 7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767 };
        /// <summary>
        /// Indexed by code &amp; 7, so the sign bit is ignored: magnitudes 0 to 3 shrink the step
        /// index by one, and 4 to 7 grow it by 2, 4, 6 or 8.
        /// </summary>
        static readonly int[] IndexShift = { -1, -1, -1, -1, 2, 4, 6, 8 };
        public static byte[] Encode(float[] pcm)
        {
            short[] source = new short[Samples];
            // Input shorter than 640 values is padded with zeros and longer input is cut. For
            // example, 0.5 becomes 16384, because Math.Round sends 16383.5 to the even value.
            for (int i = 0; i < Samples && i < pcm.Length; i++) source[i] = (short)Math.Round(Math.Clamp(pcm[i], -1f, 1f) * 32767f);
            // The frame's starting step index is the one that codes this frame with the least error.
            int bestIndex = 0; long bestError = long.MaxValue;
            for (int start = 0; start < Steps.Length; start++)
            {
                long error = Code(source, start, null);
                if (error < bestError) { bestError = error; bestIndex = start; }
            }
            byte[] data = new byte[Size];
            // The predictor is stored low byte first, and byte 3 stays zero.
            data[0] = (byte)source[0]; data[1] = (byte)(source[0] >> 8); data[2] = (byte)bestIndex;
            Code(source, bestIndex, data);
            return data;
        }
        static long Code(short[] source, int index, byte[] output)
        {
            int predictor = source[0]; long error = 0;
            for (int i = 0; i < Samples; i++)
            {
                // The magnitude is picked greedily. With step 16 and diff 13, the result is code 2
                // and then code 3, which decodes to a delta of 2+8+4=14.
                int step = Steps[index], diff = source[i] - predictor, code = 0;
                if (diff < 0) { code = 8; diff = -diff; }
                if (diff >= step) { code |= 4; diff -= step; }
                if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
                if (diff >= step >> 2) code |= 1;
                // Tracking the decoder's clamped reconstruction rather than the source keeps
                // quantisation error from drifting.
                predictor = Step(predictor, ref index, code);
                error += (long)(source[i] - predictor) * (source[i] - predictor);
                // ORing works only because data is freshly zeroed. Even samples go in the low
                // nibble.
                if (output != null) output[4 + i / 2] |= (byte)(i % 2 == 0 ? code : code << 4);
            }
            return error;
        }
        static int Step(int predictor, ref int index, int code)
        {
            int step = Steps[index], delta = step >> 3;
            if ((code & 4) != 0) delta += step;
            if ((code & 2) != 0) delta += step >> 1;
            if ((code & 1) != 0) delta += step >> 2;
            predictor = Math.Clamp((code & 8) != 0 ? predictor - delta : predictor + delta, -32768, 32767);
            index = Math.Clamp(index + IndexShift[code & 7], 0, Steps.Length - 1);
            return predictor;
        }
        public static bool Decode(byte[] data, out float[] pcm)
        {
            pcm = null;
            // Rejecting indexes past the table keeps Steps[index] in range.
            if (data == null || data.Length != Size || data[2] >= Steps.Length) return false;
            // The short cast sign-extends the stored 16-bit predictor.
            int predictor = (short)(data[0] | data[1] << 8), index = data[2];
            pcm = new float[Samples];
            for (int i = 0; i < Samples; i++)
            {
                predictor = Step(predictor, ref index, i % 2 == 0 ? data[4 + i / 2] & 15 : data[4 + i / 2] >> 4);
                pcm[i] = predictor / 32767f;
            }
            return true;
        }
        public static float Rms(float[] pcm)
        {
            if (pcm == null || pcm.Length == 0) return 0;
            double sum = 0;
            foreach (float sample in pcm) sum += (double)sample * sample;
            return (float)Math.Sqrt(sum / pcm.Length);
        }
    }
}
