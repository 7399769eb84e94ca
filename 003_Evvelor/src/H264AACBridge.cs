/*
 * Turns depacketized video parameter sets, NAL units and AAC access units into Annex B byte
 * streams (0,0,0,1 start codes) and ADTS frames, and feeds them to the H.264 and AAC decoders.
 * StartBridge must run first: it sets the decoders and m_running, and every Received_* method
 * except Received_RTCMTime returns early without it. Without buffering, data is copied into the
 * decoder input buffers right away and optionally archived to files. With buffering, packets queue
 * up and FixedTimeUpdate waits until sync points for both channels arrive from Received_RTCMTime.
 * It then trims both queues against them and releases packets at intervals measured from their RTP
 * timestamps. FixedTimeUpdateLocal is a separate path that reads from file readers at fixed rates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvelor.H264DecoderLib.Utils;
using UnityEngine;

using Evvelor.H264DecoderLib;
using Evvelor.AACDecoderLib;
using Unity.Collections;

namespace Evvelor
{
    public sealed class H264AACBridge : IDisposable
    {
        #region local class helpers
        /// <summary>
        /// Holds one sync point: an RTP timestamp together with the NTP time as epoch seconds and
        /// as DateTime.
        /// </summary>
        internal class RTCPTimeSync
        {
            public double ntpAsSecEpoch;
            public DateTime ntpTime;
            public UInt32 rtptimestamp;
            public RTCPTimeSync(UInt32 rtptime, double ntp, DateTime nT)
            {
                this.rtptimestamp = rtptime; this.ntpTime = nT; this.ntpAsSecEpoch = ntp;
            }
        }

        /// <summary>
        /// Data is already Annex B framed; isRegularNAL is false for parameter-set packets, which
        /// the sync trim keeps.
        /// </summary>
        internal class VideoPacket
        {
            public byte[] data;
            public UInt32 ts;
            public bool isRegularNAL;
            public VideoPacket(int sz, UInt32 tts, bool isRegNal = true)
            {
                this.data = new byte[sz];
                this.ts = tts;
                this.isRegularNAL = isRegNal;
            }
        }
        
        internal class AudioPacket 
        {
            public byte[] data;
            public UInt32 ts;
            public AudioPacket(int sz, UInt32 tts)
            {
                this.data = new byte[sz];
                this.ts = tts;
            }
        }

        /// <summary>
        /// All ADTS frames built from one RTP timestamp; FixedTimeUpdate releases a whole group per
        /// audio tick.
        /// </summary>
        internal class AudioPacketGroup 
        {
            public List<AudioPacket> packets;
            public UInt32 ts;
            public AudioPacketGroup(int size, UInt32 tts)
            {
                this.packets = new List<AudioPacket>(size);
                this.ts = tts;
            }
        }
        #endregion

        /// <summary>
        /// Latched to the first RTP timestamp after start (0 means not yet set);
        /// FixedTimeUpdateLocal advances it as its own pts.
        /// </summary>
        internal UInt32 m_video_pts;
        internal UInt32 m_audio_pts;

        /// <summary>
        /// Frame indexes into the local file readers, reset by StopBridge.
        /// </summary>
        internal int m_frameIdx;
        internal int m_adtsFrameIdx;
        /// <summary>
        /// Due times for the next release, in the same time unit as the now argument.
        /// </summary>
        internal double m_nextVideoUpdate;
        internal double m_nextAudioUpdate;

        internal System.IO.BinaryWriter m_h264Writer;
        internal System.IO.BinaryWriter m_aacWriter;

        RTCPTimeSync m_videoSync;
        RTCPTimeSync m_audioSync;

        /// <summary>
        /// Timestamp of the last video packet dequeued by FixedTimeUpdate.
        /// </summary>
        internal UInt32 m_lastVideoPacketSent;
        private bool m_inSync;

        internal bool m_buffering = true;

        internal bool m_running;
        /// <summary>
        /// Created only when buffering is enabled; the direct path never touches them.
        /// </summary>
        private Queue<VideoPacket> m_videoPackets;
        internal Queue<AudioPacketGroup> m_audioPackets;

        /// <summary>
        /// Sliding windows of recent RTP timestamps used to measure the packet rate.
        /// </summary>
        internal Queue<UInt32> m_videoTss;
        internal Queue<UInt32> m_audioTss;

        internal AACDecoder m_aacdecoder;
        internal H264Decoder m_h264decoder;

        /// <summary>
        /// Reset to true by StopBridge; audio is switched off at the first audio release.
        /// </summary>
        internal bool m_bufferingVideoOn = true;
        internal bool m_bufferingAudioOn = true;

        /// <summary>
        /// Seconds between releases; negative until 10 timestamps are collected, so each
        /// FixedTimeUpdate call is due until then.
        /// </summary>
        internal double m_vidInterval = -1.0;
        internal double m_audInterval = -1.0;

        /// <summary>
        /// Indexed 0..12 by the ADTS sampling frequency index.
        /// </summary>
        internal static readonly double[] m_aacSampleRates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 }; // by sampling frequency index: the RTP clock of AAC

        /// <summary>
        /// Once 10 timestamps are queued, tdiff spans 10 packets on the 90 kHz video clock, so the
        /// interval is tdiff / 900000 s. Example: packets 3000 ticks apart give tdiff 30000 and an
        /// interval of 0.0333 s.
        /// </summary>
        internal void VideoEnqueue(VideoPacket pkt)
        {
            if (m_videoTss == null)
            {
                m_videoTss = new Queue<UInt32>();
            }

            UInt32 id = pkt.ts;

            if (m_videoTss.Count > 9)
            {
                UInt32 r= m_videoTss.Dequeue();
                // Unsigned subtraction, so a wrap of the 32-bit timestamp still yields the forward
                // distance.
                UInt32 tdiff = (id - r);
                double nfpi = 900000.0 / tdiff;

                this.m_vidInterval = (1.0/nfpi);
            }

            m_videoTss.Enqueue(id);
            m_videoPackets.Enqueue(pkt);
        }

        /// <summary>
        /// Same window as video, but on the audio sample clock: interval = tdiff / (10 * rate).
        /// Example: index 4 (44100 Hz), groups 1024 samples apart, tdiff 10240, interval 10240 /
        /// 441000 ≈ 0.0232 s.
        /// </summary>
        internal void AudioEnqueue(AudioPacketGroup pkt, UInt32 FrequencyIndex)
        {
            if (m_audioTss == null)
            {
                m_audioTss = new Queue<UInt32>();
            }

            UInt32 id = pkt.ts;

            if (m_audioTss.Count > 9)
            {
                UInt32 r = m_audioTss.Dequeue();

                UInt32 tdiff = (id - r);
                // Frequency indexes past the table use 50000 as the rate.
                double nfpi = 10.0 * (FrequencyIndex < m_aacSampleRates.Length ? m_aacSampleRates[FrequencyIndex] : 50000.0) / tdiff;
                this.m_audInterval = 1.0/nfpi;

            }

            m_audioTss.Enqueue(id);

            m_audioPackets.Enqueue(pkt);
        }

        /// <summary>
        /// The buffering choice is fixed here; queues exist only in buffered mode.
        /// </summary>
        public H264AACBridge(bool buffering = false)
        {

            m_buffering = buffering;

            if (m_buffering)
            {
                m_videoPackets = new Queue<VideoPacket>();
                m_audioPackets = new Queue<AudioPacketGroup>();
            }

            m_running = false;
            m_lastVideoPacketSent = 0;

        }

        /// <summary>
        /// Closes the writers and drops the decoder references without disposing the decoders.
        /// </summary>
        public void Dispose()
        {
            m_h264Writer?.Close();
            m_aacWriter?.Close();
            m_aacdecoder = null;
            m_h264decoder = null;
        }

        /// <summary>
        /// Builds one Annex B block in the order VPS, SPS, PPS, each after a 4-byte start code.
        /// Example: 24-, 30- and 8-byte sets give 12 + 62 = 74 bytes.
        /// </summary>
        public void Received_VPS_SPS_PPS(Byte[] vps, Byte[] sps, Byte[] pps, UInt32 rtp_timestamp)
        {

            if (!m_running) return;

            if (m_video_pts == 0) { m_video_pts = rtp_timestamp;  }

            UInt32 pts = rtp_timestamp;

            if (m_buffering)
            {
                byte[] startBytes = new byte[4] { 0, 0, 0, 1 };

                // Marked non-regular so the sync trim never discards it.
                VideoPacket nal_unit_out = new VideoPacket(3*startBytes.Length+sps.Length+pps.Length+vps.Length, pts, false);
                
                int idx = 0;
                
                startBytes.CopyTo(nal_unit_out.data, 0);
                idx += startBytes.Length;

                vps.CopyTo(nal_unit_out.data, idx);
                idx += vps.Length;

                startBytes.CopyTo(nal_unit_out.data, idx);
                idx += startBytes.Length;

                sps.CopyTo(nal_unit_out.data, idx);
                idx += sps.Length;

                startBytes.CopyTo(nal_unit_out.data, idx);
                idx += startBytes.Length;

                pps.CopyTo(nal_unit_out.data, idx);
                idx += pps.Length;

                VideoEnqueue(nal_unit_out);

            }
            else
            {
                
                byte[] startBytes = new byte[4] { 0, 0, 0, 1 };

                int nalSize = 3*startBytes.Length+sps.Length+pps.Length+vps.Length;
                
                NativeArray<byte> inputArray;
                UInt32 inputArraySize = 0;

                if (m_h264decoder != null)
                {
                    m_h264decoder.GetInputBuffer(out inputArray, out inputArraySize);
                    // The whole block must fit; otherwise nothing is committed and a warning is
                    // logged.
                    if (inputArraySize > 0 && (long)inputArraySize >= nalSize)
                    {
                        int theOffset = 0;

                        NativeArray<byte>.Copy(startBytes, 0, inputArray, theOffset, startBytes.Length); //setting NAL delimiters
                        theOffset += startBytes.Length;

                        NativeArray<byte>.Copy(vps, 0, inputArray, theOffset, vps.Length);
                        theOffset += vps.Length;

                        NativeArray<byte>.Copy(startBytes, 0, inputArray, theOffset, startBytes.Length); //setting NAL delimiters
                        theOffset += startBytes.Length;

                        NativeArray<byte>.Copy(sps, 0, inputArray, theOffset, sps.Length);
                        theOffset += sps.Length;

                        NativeArray<byte>.Copy(startBytes, 0, inputArray, theOffset, startBytes.Length); //setting NAL delimiters
                        theOffset += startBytes.Length;

                        NativeArray<byte>.Copy(pps, 0, inputArray, theOffset, pps.Length);
                        theOffset += pps.Length;
                        
                        // Committed from offset 0 with pts 0.
                        m_h264decoder.CommitFrame(0, (UInt32)nalSize, 0);

                        // Archive h264 file
                        if (m_h264Writer != null)
                        {
                            // ToArray copies the whole input buffer; only the first nalSize bytes
                            // are archived.
                            byte[] arr  = inputArray.ToArray();
                            m_h264Writer.Write(arr, 0, nalSize);
                            m_h264Writer.Flush();
                        }
                    }
                    else
                    {
                        Debug.LogWarning("BUFFER OVERRUN! FRAMES LOST!");
                    }
                }
            }
        }

        /// <summary>
        /// Same as Received_VPS_SPS_PPS but with SPS and PPS only: 8 start-code bytes plus both
        /// sets.
        /// </summary>
        public void Received_SPS_PPS(Byte[] sps, Byte[] pps, UInt32 rtp_timestamp)
        {
            if (!m_running) return;

            if (m_video_pts == 0) { m_video_pts = rtp_timestamp; }

            UInt32 pts = rtp_timestamp;

            if (m_buffering)
            {
                byte[] startBytes = new byte[4] { 0, 0, 0, 1 };

                VideoPacket nal_unit_out = new VideoPacket(2*startBytes.Length+sps.Length+pps.Length, pts, false);
                
                int idx = 0;

                startBytes.CopyTo(nal_unit_out.data, 0);
                idx += startBytes.Length;

                sps.CopyTo(nal_unit_out.data, idx);
                idx += sps.Length;
                
                startBytes.CopyTo(nal_unit_out.data, idx);
                idx += startBytes.Length;

               pps.CopyTo(nal_unit_out.data, idx);
               idx += pps.Length;


                VideoEnqueue(nal_unit_out);
            }
            else
            {

                
                byte[] startBytes = new byte[4] { 0, 0, 0, 1 };

                int nalSize = 2*startBytes.Length+sps.Length+pps.Length;
                
                
                NativeArray<byte> inputArray;
                UInt32 inputArraySize = 0;

                if (m_h264decoder != null)
                {
                    m_h264decoder.GetInputBuffer(out inputArray, out inputArraySize);
                    if (inputArraySize > 0 && (long)inputArraySize >= nalSize)
                    {
                        int theOffset = 0;

                        NativeArray<byte>.Copy(startBytes, 0, inputArray, theOffset, startBytes.Length); //setting NAL delimiters
                        theOffset += startBytes.Length;

                        NativeArray<byte>.Copy(sps, 0, inputArray, theOffset, sps.Length);
                        theOffset += sps.Length;

                        NativeArray<byte>.Copy(startBytes, 0, inputArray, theOffset, startBytes.Length); //setting NAL delimiters
                        theOffset += startBytes.Length;

                        NativeArray<byte>.Copy(pps, 0, inputArray, theOffset, pps.Length);
                        theOffset += pps.Length;

                        m_h264decoder.CommitFrame(0, (UInt32)nalSize, 0);

                        // Archive h264 file
                        if (m_h264Writer != null)
                        {
                            byte[] arr = inputArray.ToArray();
                            m_h264Writer.Write(arr, 0, nalSize);
                            m_h264Writer.Flush();
                        }
                    }
                    else
                    {
                        Debug.LogWarning("BUFFER OVERRUN! FRAMES LOST!");
                    }
                }
            }

        }

        /// <summary>
        /// Not gated by m_running; each report replaces the previous one for its channel until
        /// FixedTimeUpdate consumes both.
        /// </summary>
        public void Received_RTCMTime(bool isVideoChannel, UInt32 rtptimestamp, double ntpasdouble, DateTime ntpasdatetime)
        {
            if (isVideoChannel)
            {
                this.m_videoSync = new RTCPTimeSync(rtptimestamp, ntpasdouble, ntpasdatetime);
            } else
            {
                this.m_audioSync = new RTCPTimeSync(rtptimestamp, ntpasdouble, ntpasdatetime);
            }

        }

        /// <summary>
        /// All NAL units of one timestamp become one packet, each prefixed by a start code.
        /// Example: units of 100 and 20 bytes give 4+100+4+20 = 128 bytes.
        /// </summary>
        public void Received_NALs(List<Byte[]> nal_units, UInt32 rtp_timestamp)
        {
            if (!m_running) return;

            if (m_video_pts == 0) { m_video_pts = rtp_timestamp; }

            UInt32 pts = rtp_timestamp;

            if (m_buffering)
            {

                byte[] startBytes = new byte[4] { 0, 0, 0, 1 };

                int nal_sizes = 0;

                foreach (Byte[] nal in nal_units)
                {
                    nal_sizes += (startBytes.Length + nal.Length);
                }

                VideoPacket nal_unit_out = new VideoPacket(nal_sizes, pts, true);

                int idx = 0;
                foreach (Byte[] nal in nal_units)
                {
                    startBytes.CopyTo(nal_unit_out.data, idx);
                    idx += startBytes.Length;

                    nal.CopyTo(nal_unit_out.data, idx);
                    idx += nal.Length;
                }

                VideoEnqueue(nal_unit_out);

            }
            else
            {
                
                byte[] startBytes = new byte[4] { 0, 0, 0, 1 };

                
                NativeArray<byte> inputArray;
                UInt32 inputArraySize = 0;

                if (m_h264decoder != null)
                {
                    m_h264decoder.GetInputBuffer(out inputArray, out inputArraySize);
                    if (inputArraySize > 0)
                    {
                        int theOffset = 0;
                        foreach (Byte[] nal in nal_units)
                        {
                            // Checked per unit: a unit that doesn't fit is skipped, later smaller
                            // ones are still tried, and theOffset counts only copied bytes.
                            if ((long)inputArraySize >= theOffset + startBytes.Length + nal.Length)
                            {
                                NativeArray<byte>.Copy(startBytes, 0, inputArray, theOffset, startBytes.Length); //setting NAL delimiters
                                theOffset += startBytes.Length;

                                NativeArray<byte>.Copy(nal, 0, inputArray, theOffset, nal.Length);
                                theOffset += nal.Length;

                            }
                            else
                            {
                                Debug.LogWarning("BUFFER OVERRUN! FRAMES LOST!");
                            }
                        }

                        // Unlike parameter sets, slices are committed with their RTP timestamp.
                        m_h264decoder.CommitFrame(0, (UInt32)theOffset, rtp_timestamp);
                        
                        // Archive h264 file
                        if (m_h264Writer != null)
                        {
                           byte[] arr  = inputArray.ToArray();
                            m_h264Writer.Write(arr, 0, theOffset);
                            m_h264Writer.Flush();
                        }
                    }
                    else
                    {
                        Debug.LogWarning("COULD NOT ACQUIRE INPUT BUFFER!");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the 7-byte ADTS header (no CRC) for one raw AAC frame; the profile is fixed to
        /// AAC LC whatever ObjectType is passed.
        /// </summary>
        internal byte[] getADTSHeader(int packetLength, string format, UInt32 ObjectType, UInt32 FrequencyIndex, UInt32 ChannelConfiguration)
        {
            int ADTSLength = 7;
            byte[] header = new byte[ADTSLength];

            int profile = 2; //AAC LC 
            int freqIdx = (int)FrequencyIndex;
            int chanCfg = (int)ChannelConfiguration; //MPEG-4 Audio Channel Configuration.
            // The frame length field counts header plus payload and is masked to 13 bits below, so
            // totals above 8191 wrap.
            int fullLength = ADTSLength + packetLength;
            
            // fill in ADTS data 

            
            fullLength = fullLength & 0x1FFF;

            // Bytes 0 and 1 hold the 12-bit 0xFFF syncword, then ID 1, layer 0 and
            // protection-absent 1.
            header[0] = (byte)0xFF;
            header[1] = (byte)0xF9;
            // Profile minus 1 (2 bits), frequency index (4 bits), and the high bit of the channel
            // configuration.
            header[2] = (byte)((((profile - 1) << 6) + (freqIdx << 2) + (chanCfg >> 2)));
            header[3] = (byte)((((chanCfg & 3) << 6) + (fullLength >> 11)));
            // Length bits are split across bytes 3-5. Example: 200-byte payload, length 207, byte
            // 4 = 207 >> 3 = 25, byte 5 = (7 << 5) + 0x1F = 255.
            header[4] = (byte)((fullLength & 0x7FF) >> 3);
            // Low 5 bits of byte 5 and top 6 of byte 6 set buffer fullness to 0x7FF; byte 6's low
            // 2 bits give one raw data block per frame.
            header[5] = (byte)(((fullLength & 7) << 5) + 0x1F);
            header[6] = (byte)0xFC;
            return header;
        }

        /// <summary>
        /// Each access unit is wrapped in its own ADTS header, using the stream parameters passed
        /// with every call.
        /// </summary>
        public void Received_AAC(string format, List<Byte[]> aac_units, UInt32 ObjectType, UInt32 FrequencyIndex, UInt32 ChannelConfiguration, UInt32 rtp_timestamp)
        {
            if (!m_running) return;

            if (m_audio_pts == 0) { m_audio_pts = rtp_timestamp; }

            UInt32 audioRTPTimeStamp = rtp_timestamp;

            // Buffering needs an AAC decoder; with buffering on and no decoder, the else branch
            // also does nothing.
            if (m_buffering && m_aacdecoder != null)
            {
                AudioPacketGroup group = new AudioPacketGroup(aac_units.Count ,audioRTPTimeStamp);

                foreach (Byte[] aac in aac_units)
                {
                    byte[] ADTSHeader = getADTSHeader(aac.Length, format, ObjectType, FrequencyIndex, ChannelConfiguration);
                    AudioPacket adtsPackage = new AudioPacket(ADTSHeader.Length + aac.Length, audioRTPTimeStamp);

                    int idx = 0;
                    ADTSHeader.CopyTo(adtsPackage.data, idx);
                    idx += ADTSHeader.Length;

                    aac.CopyTo(adtsPackage.data, idx);
                    idx += aac.Length;
                    group.packets.Add(adtsPackage);
                }

                AudioEnqueue(group, FrequencyIndex);

            }
            else
            {
                NativeArray<byte> inputArray;
                UInt32 inputArraySize = 0;

                if (m_aacdecoder != null)
                {
                    m_aacdecoder.GetInputBuffer(out inputArray, out inputArraySize);
                    if (inputArraySize > 0)
                    {
                        foreach (Byte[] aac in aac_units)
                        {
                            // Reset per unit, so each ADTS frame is written at the buffer start,
                            // committed and archived on its own.
                            int theOffset = 0;
                            if ((long)inputArraySize >= theOffset + 7 + aac.Length)
                            {
                                byte[] ADTSHeader = getADTSHeader(aac.Length, format, ObjectType, FrequencyIndex, ChannelConfiguration);
                                NativeArray<byte>.Copy(ADTSHeader, 0, inputArray, theOffset, ADTSHeader.Length);
                                theOffset += ADTSHeader.Length;

                                NativeArray<byte>.Copy(aac, 0, inputArray, theOffset, aac.Length);
                                theOffset += aac.Length;

                                m_aacdecoder.CommitFrame(0, (UInt32)theOffset, audioRTPTimeStamp);

                                // Archive aac file
                                if (m_aacWriter != null)
                                {
                                    byte[] arr = inputArray.ToArray();
                                    m_aacWriter.Write(arr, 0, theOffset);
                                    m_aacWriter.Flush();
                                }
                            }
                            else
                            {
                                Debug.LogWarning("BUFFER OVERRUN! AAC FRAMES LOST!");
                            }
                        }
                    }
                    else
                    {
                        Debug.LogWarning("COULD NOT ACQUIRE INPUT BUFFER!");
                    }
                }
            }
        }

        /// <summary>
        /// Replaces any open archive writer; a failure to create a file is only logged. Resetting
        /// the pts fields lets the next received packets latch new start values.
        /// </summary>
        public void StartBridge(
         H264Decoder h264decoder,
         AACDecoder aacdecoder = null,
         string h264file = null,
         string aacfile = null)
        {

            m_h264decoder = h264decoder;
            m_aacdecoder = aacdecoder;
            
            if (h264file!= null)
            {
                try
                {
                    m_h264Writer?.Close();
                    m_h264Writer = new BinaryWriter(File.Create(h264file));
                }
                catch
                {
                    UnityEngine.Debug.LogError("Can't open H264Writer...");
                }
            }

            if (aacfile!=null)
            {
                try
                {
                    m_aacWriter?.Close();
                    m_aacWriter = new BinaryWriter(File.Create(aacfile));
                }
                catch
                {
                    UnityEngine.Debug.LogError("Can't open AACWriter...");
                }
            }

            m_video_pts = 0;
            m_audio_pts = 0;

            m_running = true;

            Debug.Log("Bridge started!");
            
        }

        /// <summary>
        /// Closes the archives, empties queues and timestamp windows, and drops decoder references
        /// without disposing them, so a later StartBridge begins from a clean state.
        /// </summary>
        public void StopBridge()
        {
            if (m_h264Writer != null)
            {
                m_h264Writer.Close();
                m_h264Writer = null;
            }

            if (m_aacWriter != null)
            {
                m_aacWriter.Close();
                m_aacWriter = null;
            }

            m_video_pts = 0;
            m_audio_pts = 0;

            if (m_buffering)
            {

                if (m_videoPackets != null)
                {
                    m_videoPackets.Clear();
                }

                if (m_audioPackets != null)
                {
                    m_audioPackets.Clear();
                }

                if (m_videoTss != null) { m_videoTss.Clear();  }
                if (m_audioTss != null) { m_audioTss.Clear();  }


                m_bufferingVideoOn = true;
                m_bufferingAudioOn = true;

            }
            
            m_h264decoder = null;
            m_aacdecoder = null;

            m_frameIdx = 0;
            m_adtsFrameIdx = 0;

            m_audioSync = null;
            m_videoSync = null;
            m_inSync = false;
            m_running = false;
            Debug.Log("Bridge stopped!");
        }

        /// <summary>
        /// Does nothing unless running and buffering. The first call with both sync points present
        /// trims the queues once; after that each call releases at most one video packet and one
        /// audio group when their due times pass.
        /// </summary>
        public void FixedTimeUpdate(double now)
        {
            if (!m_running)
            {
                return;
            }

            if (m_buffering)
            {
                if (!m_inSync && m_videoSync!= null && m_audioSync!=null)
                {
                    //synchronize the packets...


                    Debug.Log("Got Time Sync Data!");
                    Debug.Log("Time Stamp diff (v/a):" + m_videoSync.rtptimestamp.ToString() + " " + m_audioSync.rtptimestamp.ToString());
                    Debug.Log("NTP as Epoch: " + m_videoSync.ntpAsSecEpoch.ToString() + " " + m_audioSync.ntpAsSecEpoch.ToString());

                    // Video trim: parameter-set packets are kept, regular packets at or before the
                    // video sync timestamp are dropped, and the first regular packet after it ends
                    // the scan with everything behind it kept.
                    int vo = this.m_videoPackets.Count;
                    Queue<VideoPacket> newqueue = new Queue<VideoPacket>();

                    while (m_videoPackets.Count > 0)
                    {
                        VideoPacket p = m_videoPackets.Dequeue();

                        if (!p.isRegularNAL)
                        {
                            newqueue.Enqueue(p);
                        }
                        else if (p.ts > this.m_videoSync.rtptimestamp)
                        {
                            newqueue.Enqueue(p);
                            break;
                        }

                    }

                    // Remaining plus kept packets, for the discard count in the log.
                    int v1 = this.m_videoPackets.Count + newqueue.Count;

                    while (m_videoPackets.Count > 0)
                    {
                        newqueue.Enqueue(m_videoPackets.Dequeue());
                    }

                    this.m_videoPackets = newqueue;
                    
                    int ao = m_audioPackets.Count;
                    
                    // Audio groups at or before the audio sync timestamp are dropped from the
                    // front.
                    while (m_audioPackets.Count > 0)
                    {
                        AudioPacketGroup p = m_audioPackets.Peek();

                        if (p.ts > this.m_audioSync.rtptimestamp)
                        {
                            break;
                        }
                        m_audioPackets.Dequeue();
                    }

                    int a1 = m_audioPackets.Count;

                    

                    Debug.Log("Discarded "+(vo-v1)+" video and "+(ao-a1)+" audio packets. Queue sizes: "+v1+"/"+a1);

                    // m_inSync now blocks another trim until StopBridge, even if new sync reports
                    // arrive.
                    m_videoSync = m_audioSync = null;
                    m_inSync = true;

                    // Both streams are due at once.
                    m_nextVideoUpdate = now;
                    m_nextAudioUpdate = now;
                }
                
                if (m_inSync)
                {

                    if (now >= m_nextVideoUpdate)
                    {

                        double framedeviation = (now - m_nextVideoUpdate);

                        NativeArray<byte> inputArray;
                        UInt32 inputArraySize = 0;

                        if (m_videoPackets.Count > 0)
                        {
                            VideoPacket nal_packet = m_videoPackets.Dequeue();
                            this.m_lastVideoPacketSent = nal_packet.ts;

                            m_h264decoder.GetInputBuffer(out inputArray, out inputArraySize);
                            // A packet that doesn't fit is lost with a warning; it is not
                            // requeued.
                            if (inputArraySize > 0 && (long)inputArraySize >= nal_packet.data.Length)
                            {
                                NativeArray<byte>.Copy(nal_packet.data, 0, inputArray, 0, nal_packet.data.Length);
                                m_h264decoder.CommitFrame(0, (UInt32)nal_packet.data.Length, nal_packet.ts);
                            }
                            else
                            {
                                Debug.LogWarning("BUFFER OVERRUN! FRAMES LOST!");
                            }

                        }


                        // Subtracting the lateness schedules from the missed due time, not from
                        // now. Example: due 1.000, called at 1.004, interval 0.033, next due
                        // 1.033.
                        m_nextVideoUpdate = now + m_vidInterval - framedeviation;
                    }

                    if (now >= m_nextAudioUpdate)
                    {
                        m_bufferingAudioOn = false;

                        double framedeviation = (now - m_nextAudioUpdate);

                        NativeArray<byte> inputArray;
                        UInt32 inputArraySize = 0;

                        if (m_audioPackets.Count > 0)
                        {
                            AudioPacketGroup audiopackets = m_audioPackets.Dequeue();

                            // Each frame of the group is copied to the buffer start and committed
                            // separately with the group timestamp; one that doesn't fit is skipped
                            // without a warning.
                            for (int i = 0; i < audiopackets.packets.Count; i++)
                            {
                                m_aacdecoder.GetInputBuffer(out inputArray, out inputArraySize);
                                if (inputArraySize > 0 && (long)inputArraySize > audiopackets.packets[i].data.Length)
                                {
                                    NativeArray<byte>.Copy(audiopackets.packets[i].data, 0, inputArray, 0, audiopackets.packets[i].data.Length);
                                    m_aacdecoder.CommitFrame(0, (UInt32)audiopackets.packets[i].data.Length, audiopackets.ts);
                                }

                            }

                        }

                        m_nextAudioUpdate = now + m_audInterval - framedeviation;

                    }

                }
            }

        }

        /// <summary>
        /// Plays raw H.264 and ADTS data from file readers at fixed rates of one video NAL per 0.03
        /// s and one ADTS frame per 0.015 s, with no buffering or sync step.
        /// </summary>
        public void FixedTimeUpdateLocal(double now, RawH264FileReader rawh264datareader, RawAACFileReader rawaacdatareader)
        {
            if (!m_running)
            {
                return;
            }


            if (now >= m_nextVideoUpdate)
            {
                // Scheduled from now, so lateness isn't compensated as it is in FixedTimeUpdate.
                m_nextVideoUpdate = now + 0.03;

                if (m_h264decoder != null)
                {
                    NativeArray<byte> inputArray;
                    UInt32 inputArraySize = 0;

                    m_h264decoder.GetInputBuffer(out inputArray, out inputArraySize);

                    if (inputArraySize > 0)
                    {
                        bool hasFrame;
                        int offset;
                        byte[] nal = rawh264datareader.RetrieveNALU(m_frameIdx, out offset, out hasFrame);
                        if (hasFrame)
                        {
                            NativeArray<byte>.Copy(nal, inputArray, nal.Length);
                            m_h264decoder.CommitFrame(0, (UInt32)nal.Length, this.m_video_pts);

                        }
                    }

                    // The pts and frame index advance by a fixed step on every due tick with a
                    // decoder, whether or not a frame was found.
                    this.m_video_pts += 3300 * 1; //since we don't know it

                    m_frameIdx++;

                }
            }

            if (now >= m_nextAudioUpdate)
            {
                m_nextAudioUpdate = now + 0.015; //remote frame rate for aac packages is different

                if (m_aacdecoder != null)
                {
                    NativeArray<byte> inputArray;
                    UInt32 inputArraySize = 0;

                    m_aacdecoder.GetInputBuffer(out inputArray, out inputArraySize);

                    if (inputArraySize > 0)
                    {

                        bool hasFrame;
                        byte[] adtsFrame = rawaacdatareader.RetrieveADTS(m_adtsFrameIdx, out hasFrame);
                        if (hasFrame)
                        {
                            NativeArray<byte>.Copy(adtsFrame, inputArray, adtsFrame.Length);
                            m_aacdecoder.CommitFrame(0, (UInt32)adtsFrame.Length, this.m_audio_pts);
                        }
                        
                     }
                    // Audio pts advances by a fixed 1500 per tick, and the ADTS index moves on
                    // even when no frame was read.
                    this.m_audio_pts += 1500 * 1; //since we don't know it
                    
                    m_adtsFrameIdx++;
                }

            }

        }
    }
}
