/*
 * The constructor reads the whole file and records the start and length of each ADTS frame it
 * finds. RetrieveADTS then copies a frame out by index, returning null with hasFrame false when
 * the index is out of range.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvelor.H264DecoderLib.Utils
{
    /// <summary>
    /// Reads a raw .aac file of ADTS frames and hands them out one by one, each with its ADTS header.
    /// </summary>
    public class RawAACFileReader
    {
        private readonly byte[] m_data;
        private readonly List<int> m_starts = new List<int>();
        private readonly List<int> m_lengths = new List<int>();

        public RawAACFileReader(string path)
        {
            m_data = File.ReadAllBytes(path);
            int i = 0;
            // The scan stops at the first spot without the 0xFFF sync bits, with a length under
            // the 7-byte header, or with a frame that would run past the end.
            while (i + 7 <= m_data.Length && m_data[i] == 0xFF && (m_data[i + 1] & 0xF0) == 0xF0)
            {
                // The 13-bit frame length, header included, spans bytes 3 to 5. For example, 0x01,
                // 0x00, 0x20 gives 2048 + 0 + 1 = 2049.
                int length = (m_data[i + 3] & 0x03) << 11 | m_data[i + 4] << 3 | m_data[i + 5] >> 5;
                if (length < 7 || i + length > m_data.Length) break;
                m_starts.Add(i);
                m_lengths.Add(length);
                i += length;
            }
        }

        public byte[] RetrieveADTS(int idx, out bool hasFrame)
        {
            hasFrame = idx >= 0 && idx < m_starts.Count;
            if (!hasFrame) return null;

            byte[] frame = new byte[m_lengths[idx]];
            Array.Copy(m_data, m_starts[idx], frame, 0, frame.Length);
            return frame;
        }
    }
}
