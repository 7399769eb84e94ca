using System;
using System.Collections.Generic;
using System.IO;

namespace Evvelor.H264DecoderLib.Utils
{
    /// <summary>
    /// Reads a raw Annex-B .h264 file and hands out its NAL units one by one, each with its start code.
    /// </summary>
    public class RawH264FileReader
    {
        private readonly byte[] m_data;
        private readonly List<int> m_starts = new List<int>();

        public RawH264FileReader(string path)
        {
            m_data = File.ReadAllBytes(path);
            for (int i = 0; i + 2 < m_data.Length; i++)
            {
                if (m_data[i] == 0 && m_data[i + 1] == 0 && m_data[i + 2] == 1)
                {
                    m_starts.Add(i > 0 && m_data[i - 1] == 0 ? i - 1 : i);
                    i += 2;
                }
            }
        }

        /// <summary>
        /// The NAL unit number frameIdx with its start code; offset is where its header byte lies.
        /// </summary>
        public byte[] RetrieveNALU(int frameIdx, out int offset, out bool hasFrame)
        {
            offset = 0;
            hasFrame = frameIdx >= 0 && frameIdx < m_starts.Count;
            if (!hasFrame) return null;

            int start = m_starts[frameIdx];
            int end = frameIdx + 1 < m_starts.Count ? m_starts[frameIdx + 1] : m_data.Length;
            offset = m_data[start + 2] == 1 ? 3 : 4;
            byte[] nal = new byte[end - start];
            Array.Copy(m_data, start, nal, 0, nal.Length);
            return nal;
        }
    }
}
