/*
 * Connect runs the RTSP handshake on the caller's thread. It then starts a background thread that
 * reads the connection, splits the interleaved frames by channel and raises every event on that
 * thread. Video RTP payloads are collected into m_nals and flushed as one frame when the marker
 * bit is set or the timestamp changes. Audio packets are split into access units per packet, and
 * RTCP sender reports yield time pairs. Both threads write through Send under a lock on m_client;
 * Stop ends the reader thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evvelor
{
    /// <summary>
    /// RTSP client over one TCP connection (RTP/RTCP interleaved): OPTIONS, DESCRIBE, SETUP and PLAY, then a reader
    /// thread hands out the video NAL units per frame with their parameter sets, the AAC units with their
    /// configuration and the times of the RTCP sender reports.
    /// </summary>
    public class RTSPClient
    {
        /// <summary>
        /// For AUDIO_ONLY or VIDEO_ONLY, Connect drops the other track after the SDP is parsed.
        /// VIDEO_AND_AUDIO keeps whichever matching tracks the SDP offers.
        /// </summary>
        public enum MEDIA_REQUEST { VIDEO_AND_AUDIO, VIDEO_ONLY, AUDIO_ONLY }

        public enum RTP_TRANSPORT { TCP }

        /// <summary>
        /// Arguments: whether the report came on the video track's RTCP channel, the RTP timestamp
        /// it pairs with, NTP seconds since 1900, and that time as a UTC DateTime.
        /// </summary>
        public event Action<bool, UInt32, double, DateTime> Received_RTCMTime;
        /// <summary>
        /// H.264 only. Arguments are SPS, PPS and the frame's RTP timestamp, raised just before
        /// that frame's NAL units.
        /// </summary>
        public event Action<byte[], byte[], UInt32> Received_SPS_PPS;
        /// <summary>
        /// H.265 only. Raised only once VPS, SPS and PPS are all known.
        /// </summary>
        public event Action<byte[], byte[], byte[], UInt32> Received_VPS_SPS_PPS;
        /// <summary>
        /// A frame's NAL units without start codes or parameter sets, with its RTP timestamp.
        /// </summary>
        public event Action<List<byte[]>, UInt32> Received_NALs;
        /// <summary>
        /// Arguments: the fmtp mode ("" when absent), the access units of one RTP packet, object
        /// type, frequency index, channel configuration and RTP timestamp.
        /// </summary>
        public event Action<string, List<byte[]>, UInt32, UInt32, UInt32, UInt32> Received_AAC;

        /// <summary>
        /// media is the m= type, encoding the upper-cased rtpmap name, control the absolute URL
        /// used for SETUP, and channel the interleaved RTP channel, with RTCP on channel + 1.
        /// </summary>
        internal class Track
        {
            public string media;
            public string encoding;
            public string control;
            public int channel;
            public readonly Dictionary<string, string> fmtp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly bool m_isH265;
        private TcpClient m_client;
        private Stream m_reader;
        private Thread m_thread;
        /// <summary>
        /// Set by Stop and read by the reader thread, so it is volatile.
        /// </summary>
        private volatile bool m_stopping;
        private int m_cseq;
        private string m_session;
        /// <summary>
        /// In seconds. The SETUP reply's Session timeout replaces it; a keep-alive goes out about
        /// every half of it.
        /// </summary>
        private int m_timeout = 60;
        /// <summary>
        /// The aggregate URL for PLAY, TEARDOWN and keep-alives. A session-level a=control replaces
        /// it.
        /// </summary>
        private string m_url;
        private Track m_video;
        private Track m_audio;

        /// <summary>
        /// The current frame's NAL units, the frame's RTP timestamp, and the fragment being
        /// rebuilt; m_fu is null when no fragment is open.
        /// </summary>
        private readonly List<byte[]> m_nals = new List<byte[]>();
        private UInt32 m_nalsTs;
        private MemoryStream m_fu;
        /// <summary>
        /// These start from the SDP and are replaced by any parameter sets that arrive in band.
        /// </summary>
        private byte[] m_vps, m_sps, m_pps;

        private UInt32 m_objectType, m_frequencyIndex, m_channelConfiguration;
        /// <summary>
        /// AU-header bit widths from fmtp. A sizelength of 0 makes ReceivedAudio extract nothing.
        /// </summary>
        private int m_sizeLength, m_indexLength, m_indexDeltaLength;

        public RTSPClient(bool isH265)
        {
            m_isH265 = isH265;
        }

        /// <summary>
        /// Sets up the requested tracks of url and starts playing them; result tells why it failed.
        /// </summary>
        public bool Connect(string url, RTP_TRANSPORT transport, out string result, MEDIA_REQUEST request)
        {
            try
            {
                var uri = new Uri(url);
                m_client = new TcpClient();
                // The connect gets 5 seconds. If Wait returns false, the timeout exception is
                // turned into result by the catch.
                if (!m_client.ConnectAsync(uri.Host, uri.Port > 0 ? uri.Port : 554).Wait(5000))
                    throw new TimeoutException($"no answer from {uri.Host}");
                // During the handshake each read blocks at most 10 seconds. Once playing, the
                // limit is lifted.
                m_client.ReceiveTimeout = 10000;
                m_reader = new BufferedStream(m_client.GetStream());
                m_url = url;

                Request("OPTIONS", url, "", out _);
                var headers = Request("DESCRIBE", url, "Accept: application/sdp\r\n", out string sdp);
                // Relative control URLs resolve against Content-Base, then Content-Location, then
                // the request URL.
                ParseSdp(sdp, headers.TryGetValue("Content-Base", out var b) || headers.TryGetValue("Content-Location", out b) ? b : url);
                if (request == MEDIA_REQUEST.AUDIO_ONLY) m_video = null;
                if (request == MEDIA_REQUEST.VIDEO_ONLY) m_audio = null;
                if (m_video == null && m_audio == null) throw new Exception("the stream has none of the requested tracks");

                // Channels are asked for in pairs: 0-1 for the first kept track and 2-3 for the
                // next. The server's Transport reply decides the channel actually used.
                int channel = 0;
                foreach (var track in new[] { m_video, m_audio })
                {
                    if (track == null) continue;
                    var setup = Request("SETUP", track.control, $"Transport: RTP/AVP/TCP;unicast;interleaved={channel}-{channel + 1}\r\n", out _);
                    channel += 2;
                    if (m_session == null)
                    {
                        // The session comes from the first SETUP and is sent on every later
                        // request. A header ending ";timeout=30" sets m_timeout to 30.
                        m_session = setup["Session"].Split(';')[0].Trim();
                        var timeout = Regex.Match(setup["Session"], @"timeout=(\d+)");
                        if (timeout.Success) m_timeout = int.Parse(timeout.Groups[1].Value);
                    }
                    track.channel = int.Parse(Regex.Match(setup["Transport"], @"interleaved=(\d+)").Groups[1].Value);
                }
                Request("PLAY", m_url, "Range: npt=0.000-\r\n", out _);

                // A value of 0 means no limit, so the reader thread can wait any length of time
                // between packets.
                m_client.ReceiveTimeout = 0;
                m_thread = new Thread(ReadLoop) { IsBackground = true, Name = "RTSPClient" };
                m_thread.Start();
                result = "OK";
                return true;
            }
            catch (Exception e)
            {
                // Every failure ends here, including a non-200 status. GetBaseException unwraps
                // the AggregateException that Wait throws.
                result = e.GetBaseException().Message;
                m_client?.Close();
                m_client = null;
                return false;
            }
        }

        /// <summary>
        /// Tears the session down and ends the reader thread: no event is raised after it returns.
        /// </summary>
        public void Stop()
        {
            // Without a connection, because Connect failed or Stop already ran, there is nothing
            // to tear down.
            if (m_client == null) return;
            // Set before TEARDOWN so that the reader thread leaves its loop once it has read the
            // reply.
            m_stopping = true;
            try
            {
                Send("TEARDOWN", m_url, "");
                m_thread?.Join(2000);
            }
            catch (Exception)
            {
            }
            // Closing the socket makes a still-blocked read throw, which ReadLoop catches, so the
            // unbounded Join below returns.
            m_client.Close();
            m_thread?.Join();
            m_client = null;
        }

        private void Send(string method, string url, string headers)
        {
            // CSeq counts up from 1 per message. Session is added once it is known, and the
            // trailing empty line ends the header block.
            var text = $"{method} {url} RTSP/1.0\r\nCSeq: {++m_cseq}\r\n" + (m_session != null ? $"Session: {m_session}\r\n" : "") + headers + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(text);
            // Keeps keep-alives from the reader thread and Stop's TEARDOWN from interleaving their
            // bytes.
            lock (m_client)
            {
                m_client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        private Dictionary<string, string> Request(string method, string url, string headers, out string body)
        {
            Send(method, url, headers);
            var response = ReadResponse(out string status, out body);
            // The status line's second word must be "200", as in "RTSP/1.0 200 OK". Any other code
            // throws.
            if (status.Split(' ')[1] != "200") throw new Exception($"{method} {url}: {status}");
            return response;
        }

        private Dictionary<string, string> ReadResponse(out string status, out string body)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            status = ReadLine();
            // Headers are read up to the empty line. A repeated name keeps the last value, and
            // lines without a colon after the name are skipped.
            for (var line = ReadLine(); line.Length > 0; line = ReadLine())
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            // The body length comes from Content-Length and is 0 when the header is absent.
            var content = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            ReadFull(content, content.Length);
            body = Encoding.UTF8.GetString(content);
            return headers;
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            // Reads one byte at a time up to LF and drops CR, so CRLF and bare LF both end a line.
            // Each byte maps to one char.
            for (int c = m_reader.ReadByte(); c != '\n'; c = m_reader.ReadByte())
            {
                if (c < 0) throw new EndOfStreamException("the server closed the connection");
                if (c != '\r') line.Append((char)c);
            }
            return line.ToString();
        }

        private void ReadFull(byte[] buffer, int count)
        {
            // Read may return fewer bytes than asked, so it loops until count bytes have arrived.
            for (int done = 0, n; done < count; done += n)
            {
                n = m_reader.Read(buffer, done, count - done);
                if (n <= 0) throw new EndOfStreamException("the server closed the connection");
            }
        }

        private void ParseSdp(string sdp, string baseUrl)
        {
            Track track = null;
            var tracks = new List<Track>();
            foreach (var raw in sdp.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("m="))
                {
                    // An m= line opens a track whose control defaults to the base URL, and the a=
                    // lines that follow apply to it. "m=video 0 RTP/AVP 96" gives media "video".
                    track = new Track { media = line.Substring(2).Split(' ')[0], control = baseUrl };
                    tracks.Add(track);
                }
                else if (line.StartsWith("a=control:"))
                {
                    var control = line.Substring(10);
                    // Absolute URLs are kept and "*" means the base. Otherwise the control is
                    // joined to the base with one slash, so a base ending "live/" plus "trackID=1"
                    // gives "live/trackID=1".
                    control = control.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ? control
                        : control == "*" ? baseUrl : baseUrl.TrimEnd('/') + "/" + control;
                    // An a=control line before any m= line is session-level.
                    if (track == null) m_url = control;
                    else track.control = control;
                }
                else if (line.StartsWith("a=rtpmap:") && track != null)
                {
                    // "a=rtpmap:96 H264/90000" gives encoding "H264".
                    track.encoding = line.Split(' ')[1].Split('/')[0].ToUpperInvariant();
                }
                else if (line.StartsWith("a=fmtp:") && track != null)
                {
                    // Parameters follow the first space, separated by ";". Each is split at its
                    // first "=", so values may themselves contain "=".
                    foreach (var parameter in line.Substring(line.IndexOf(' ') + 1).Split(';'))
                    {
                        var pair = parameter.Split(new[] { '=' }, 2);
                        if (pair.Length == 2) track.fmtp[pair[0].Trim()] = pair[1].Trim();
                    }
                }
            }

            // Only the first track of each kind with the wanted encoding is used.
            m_video = tracks.Find(t => t.media == "video" && t.encoding == (m_isH265 ? "H265" : "H264"));
            m_audio = tracks.Find(t => t.media == "audio" && t.encoding == "MPEG4-GENERIC");
            if (m_video != null)
            {
                if (m_isH265)
                {
                    m_vps = Base64(m_video, "sprop-vps");
                    m_sps = Base64(m_video, "sprop-sps");
                    m_pps = Base64(m_video, "sprop-pps");
                }
                else if (m_video.fmtp.TryGetValue("sprop-parameter-sets", out var sets))
                {
                    // Comma-separated base64: the first set is the SPS and the second, if present,
                    // is the PPS.
                    var parts = sets.Split(',');
                    m_sps = Convert.FromBase64String(parts[0]);
                    m_pps = parts.Length > 1 ? Convert.FromBase64String(parts[1]) : null;
                }
            }
            if (m_audio != null)
            {
                // AudioSpecificConfig: 5 bits object type, 4 bits frequency index, 4 bits channel configuration
                var config = Convert.FromHexString(m_audio.fmtp["config"]);
                // Bits are read from the front. Config bytes 0x12 0x10 give object type 2,
                // frequency index 4 and channel configuration 2.
                m_objectType = (UInt32)ReadBits(config, 0, 0, 5);
                m_frequencyIndex = (UInt32)ReadBits(config, 0, 5, 4);
                m_channelConfiguration = (UInt32)ReadBits(config, 0, 9, 4);
                m_sizeLength = int.Parse(m_audio.fmtp.TryGetValue("sizelength", out var v) ? v : "0");
                m_indexLength = int.Parse(m_audio.fmtp.TryGetValue("indexlength", out v) ? v : "0");
                m_indexDeltaLength = int.Parse(m_audio.fmtp.TryGetValue("indexdeltalength", out v) ? v : "0");
            }
        }

        private static byte[] Base64(Track track, string name)
        {
            return track.fmtp.TryGetValue(name, out var value) ? Convert.FromBase64String(value) : null;
        }

        private void ReadLoop()
        {
            var buffer = new byte[65536];
            // Integer division, so a timeout of 45 gives a keep-alive every 22 seconds.
            var keepAlive = DateTime.UtcNow.AddSeconds(m_timeout / 2);
            try
            {
                while (true)
                {
                    // An interleaved frame is '$', a channel byte, a 16-bit length and the
                    // payload. Any other byte starts an RTSP message.
                    int b = m_reader.ReadByte();
                    if (b < 0) break;
                    if (b != '$')
                    {
                        // an RTSP message (the answer to a keep-alive or to TEARDOWN) between the interleaved packets
                        ReadResponse(out _, out _);
                        // After TEARDOWN this reply ends the loop.
                        if (m_stopping) break;
                        continue;
                    }
                    int channel = m_reader.ReadByte();
                    // Big-endian: bytes 0x05 0xDC give 1500. The 65536-byte buffer holds the
                    // largest possible length, 65535.
                    int length = m_reader.ReadByte() << 8 | m_reader.ReadByte();
                    ReadFull(buffer, length);
                    foreach (var track in new[] { m_video, m_audio })
                    {
                        if (track != null && channel == track.channel) ReceivedRtp(track, buffer, length);
                        else if (track != null && channel == track.channel + 1) ReceivedRtcp(track == m_video, buffer, length);
                    }
                    // Checked only after a packet arrives, so with no traffic no keep-alive goes
                    // out.
                    if (DateTime.UtcNow > keepAlive && !m_stopping)
                    {
                        Send("OPTIONS", m_url, "");
                        keepAlive = DateTime.UtcNow.AddSeconds(m_timeout / 2);
                    }
                }
            }
            catch (Exception)
            {
                // the connection was closed
            }
        }

        private void ReceivedRtp(Track track, byte[] p, int length)
        {
            // Packets shorter than the fixed 12-byte RTP header are ignored.
            if (length < 12) return;
            // Each CSRC adds 4 bytes: first byte 0x82 has 2 CSRCs, so the payload starts at 20.
            int offset = 12 + (p[0] & 0x0F) * 4;
            // The extension adds a 4-byte header plus its length field in 32-bit words.
            if ((p[0] & 0x10) != 0) offset += 4 + (p[offset + 2] << 8 | p[offset + 3]) * 4;
            // With the padding bit set, the last byte gives how many bytes to drop from the end.
            int end = length - ((p[0] & 0x20) != 0 ? p[length - 1] : 0);
            UInt32 ts = BigEndian(p, 4);
            if (offset >= end) return;
            // The marker bit is the top bit of byte 1.
            if (track == m_video) ReceivedVideo(p, offset, end, ts, (p[1] & 0x80) != 0);
            else ReceivedAudio(p, offset, end, ts);
        }

        private void ReceivedVideo(byte[] p, int offset, int end, UInt32 ts, bool marker)
        {
            // A new timestamp flushes the previous frame even if its marker packet was lost.
            if (m_nals.Count > 0 && ts != m_nalsTs) FlushFrame();
            m_nalsTs = ts;
            int header = m_isH265 ? 2 : 1;
            // H.264 takes the low 5 bits (0x65 gives 5); H.265 takes bits 1 to 6 (0x40 gives 32).
            int type = m_isH265 ? (p[offset] >> 1) & 0x3F : p[offset] & 0x1F;
            if (type == (m_isH265 ? 48 : 24))
            {
                // aggregation packet (STAP-A / AP): 16-bit size before each NAL unit
                for (int i = offset + header; i + 2 < end; )
                {
                    // Each unit needs its 2-byte size. A size running past the payload is clipped
                    // to what is left.
                    int size = p[i] << 8 | p[i + 1];
                    m_nals.Add(Slice(p, i + 2, Math.Min(size, end - i - 2)));
                    i += 2 + size;
                }
            }
            else if (type == (m_isH265 ? 49 : 28))
            {
                // fragmentation unit (FU-A / FU): the NAL header is rebuilt from the first fragment
                byte fu = p[offset + header];
                // The S bit (0x80) starts a unit, discarding any half-built one; the E bit (0x40)
                // ends it.
                if ((fu & 0x80) != 0)
                {
                    m_fu = new MemoryStream();
                    if (m_isH265)
                    {
                        // Keeps the F bit and the top layer bit (0x81) of the first byte and takes
                        // the type from the FU header. Bytes 0x62 0x01 with FU 0x93 give 0x26
                        // 0x01.
                        m_fu.WriteByte((byte)((p[offset] & 0x81) | (fu & 0x3F) << 1));
                        m_fu.WriteByte(p[offset + 1]);
                    }
                    else
                    {
                        // Keeps F and NRI (0xE0) of the indicator and takes the type from the FU
                        // header: 0x7C with FU 0x85 gives 0x65.
                        m_fu.WriteByte((byte)((p[offset] & 0xE0) | (fu & 0x1F)));
                    }
                }
                // Fragments that arrive before any start fragment are dropped.
                if (m_fu != null)
                {
                    m_fu.Write(p, offset + header + 1, end - offset - header - 1);
                    if ((fu & 0x40) != 0)
                    {
                        m_nals.Add(m_fu.ToArray());
                        m_fu = null;
                    }
                }
            }
            else
            {
                // A single NAL unit is passed on whole.
                m_nals.Add(Slice(p, offset, end - offset));
            }
            if (marker) FlushFrame();
        }

        /// <summary>
        /// Hands out the NAL units of one frame; parameter sets (in band, else those of the SDP) go out before
        /// every key frame and whenever they come in band.
        /// </summary>
        private void FlushFrame()
        {
            var nals = new List<byte[]>();
            bool key = false, parameterSets = false;
            foreach (var nal in m_nals)
            {
                if (nal.Length == 0) continue;
                int type = m_isH265 ? (nal[0] >> 1) & 0x3F : nal[0] & 0x1F;
                // In-band parameter sets replace the stored ones and are left out of
                // Received_NALs.
                if (m_isH265 && type == 32) m_vps = nal;
                else if (type == (m_isH265 ? 33 : 7)) m_sps = nal;
                else if (type == (m_isH265 ? 34 : 8)) m_pps = nal;
                else
                {
                    nals.Add(nal);
                    // H.264 key frames are IDR (type 5); H.265 key frames are types 16 to 21.
                    key |= m_isH265 ? type >= 16 && type <= 21 : type == 5;
                    continue;
                }
                parameterSets = true;
            }
            m_nals.Clear();

            // Nothing is raised until SPS and PPS, plus VPS for H.265, are all known.
            if ((key || parameterSets) && m_sps != null && m_pps != null)
            {
                if (!m_isH265) Received_SPS_PPS?.Invoke(m_sps, m_pps, m_nalsTs);
                else if (m_vps != null) Received_VPS_SPS_PPS?.Invoke(m_vps, m_sps, m_pps, m_nalsTs);
            }
            if (nals.Count > 0) Received_NALs?.Invoke(nals, m_nalsTs);
        }

        /// <summary>
        /// mpeg4-generic payload: AU-headers-length (bits), the AU headers (size, index), then the access units.
        /// </summary>
        private void ReceivedAudio(byte[] p, int offset, int end, UInt32 ts)
        {
            // AU-headers-length counts bits. At 16 bits with sizelength 13 and indexlength 3, one
            // unit's data starts at offset + 4.
            int headerBits = p[offset] << 8 | p[offset + 1];
            int data = offset + 2 + (headerBits + 7) / 8;
            var units = new List<byte[]>();
            for (int bit = 0; m_sizeLength > 0 && bit + m_sizeLength <= headerBits; )
            {
                int size = ReadBits(p, offset + 2, bit, m_sizeLength);
                // The first AU header carries indexlength bits after the size; later ones carry
                // indexdeltalength bits.
                bit += m_sizeLength + (units.Count == 0 ? m_indexLength : m_indexDeltaLength);
                // A unit that would run past the payload stops the parsing; units already taken
                // are still raised.
                if (data + size > end) break;
                units.Add(Slice(p, data, size));
                data += size;
            }
            if (units.Count > 0)
                Received_AAC?.Invoke(m_audio.fmtp.TryGetValue("mode", out var mode) ? mode : "", units, m_objectType, m_frequencyIndex, m_channelConfiguration, ts);
        }

        private void ReceivedRtcp(bool isVideoChannel, byte[] p, int length)
        {
            // compound packet: a sender report (type 200) carries NTP seconds, NTP fraction and the matching RTP time
            for (int i = 0; i + 20 <= length; i += ((p[i + 2] << 8 | p[i + 3]) + 1) * 4)
            {
                if (p[i + 1] != 200) continue;
                // The fraction is divided by 2^32: 0x80000000 adds 0.5 seconds.
                double ntp = BigEndian(p, i + 8) + BigEndian(p, i + 12) / 4294967296.0;
                Received_RTCMTime?.Invoke(isVideoChannel, BigEndian(p, i + 16), ntp, NtpEpoch.AddSeconds(ntp));
            }
        }

        private static int ReadBits(byte[] p, int start, int bit, int count)
        {
            int value = 0;
            // Reads MSB first from bit offset bit of byte start. Bits 5 to 8 of 0x12 0x10 give
            // 0100, which is 4.
            for (int i = bit; i < bit + count; i++) value = value << 1 | (p[start + i / 8] >> (7 - i % 8)) & 1;
            return value;
        }

        private static UInt32 BigEndian(byte[] p, int i)
        {
            // Reads four bytes as a big-endian unsigned 32-bit value.
            return (UInt32)(p[i] << 24 | p[i + 1] << 16 | p[i + 2] << 8 | p[i + 3]);
        }

        private static byte[] Slice(byte[] p, int offset, int count)
        {
            var slice = new byte[count];
            Array.Copy(p, offset, slice, 0, count);
            return slice;
        }
    }
}
