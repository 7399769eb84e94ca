/*
 * Tests of the RTSP camera path cover three cases: RtspComponent playing a stream from a Python
 * stub server, the H264AACBridge buffering and timing fed directly from raw files, and the
 * bridge's local-file update into a sprite. One clip is made with ffmpeg per test run, in a
 * temporary folder. Private state such as the player list, client thread, audio queue and timer
 * waits is read by reflection through Field. Logged captures console output so that log lines can
 * be asserted. A test that disposes the scene's RtspComponent adds a new one built from Init's
 * ReferenceCollector, so later tests still find one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Evvelor;
using Evvelor.AACDecoderLib;
using Evvelor.H264DecoderLib;
using Evvelor.H264DecoderLib.Utils;
using UnityEngine;
using Xunit;

namespace ET
{
    public class RtspCameraTests
    {
        // A 2 s 320x240 H.264 + AAC (44.1 kHz mono) clip made with ffmpeg, yellow above magenta, a key frame every 5, as .mp4 and as raw .h264/.aac.
        private static readonly string Clips = MakeClips();

        private static string MakeClips()
        {
            string dir = Directory.CreateTempSubdirectory("rtsp-camera-").FullName;
            Run("ffmpeg", "-v error -y -f lavfi -i color=yellow:320x120:25[a];color=magenta:320x120:25[b];[a][b]vstack[out0] -f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 " +
                "-c:v libx264 -profile:v baseline -pix_fmt yuv420p -g 5 -c:a aac -b:a 64k -ac 1 clip.mp4", dir);
            // The video and audio are copied without re-encoding into the raw .h264 and .aac files
            // that the readers parse.
            Run("ffmpeg", "-v error -y -i clip.mp4 -map 0:v -c copy clip.h264 -map 0:a -c copy clip.aac", dir);
            return dir;
        }

        private static string Run(string program, string args, string dir = null)
        {
            using Process p = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true, WorkingDirectory = dir ?? "" });
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits for it.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A nonzero exit code fails the test. The trimmed output is what the ffprobe checks
            // compare against.
            Assert.Equal(0, p.ExitCode);
            return output.Trim();
        }

        /// <summary>
        /// Only instance fields declared on the object's runtime type are found; a private field of
        /// a base class would give null here.
        /// </summary>
        private static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        private static string Logged(Action action)
        {
            var log = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(stdout); }
            return log.ToString();
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time with this source file's path, so the stub is
        /// found relative to the source tree and not the working directory.
        /// </summary>
        private static string Server([CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file), "..", "stubs", "rtsp-server", "serve.py");

        private static GameObject VideoObject() =>
            UnityEngine.Object.FindAnyObjectByType<Init>().GetComponent<ReferenceCollector>().Get<GameObject>("Videos").transform.GetChild(0).gameObject;

        [Fact]
        public void PlayShowsTheStreamHandsItToDetectionArchivesItAndStopsOnDestroy()
        {
            Station.Start();
            // the main thread's context as Init sets it: under xunit's own, the test would wait for RtspVideo's async void poll loop
            SynchronizationContext.SetSynchronizationContext(ThreadSynchronizationContext.Instance);
            using Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3") { ArgumentList = { Server(), Path.Combine(Clips, "clip.mp4") }, RedirectStandardOutput = true });
            try
            {
                string url = server.StandardOutput.ReadLine();
                RtspComponent rtsp = Game.Scene.GetComponent<RtspComponent>();
                DetectionComponent detection = Game.Scene.GetComponent<DetectionComponent>();
                GameObject video = VideoObject();
                Vector3 scale = video.transform.localScale;
                string archive = Application.streamingAssetsPath;
                // Both archive files are filled with 1 MB (1 << 20 bytes) of zeros so the test can
                // later show they were rewritten.
                foreach (string name in new[] { "out.h264", "out.aac" }) File.WriteAllBytes(Path.Combine(archive, name), new byte[1 << 20]);
                RtspVideo player = null;
                Texture texture = null;
                string log = Logged(() =>
                {
                    rtsp.Play(url);
                    player = ((ListComponentDisposeChildren<RtspVideo>)Field(rtsp, "_videoList")).List[0];
                    Assert.True(Station.RunUntil(() => (texture = video.GetComponent<Renderer>().material.mainTexture) != null));
                    var clock = Stopwatch.StartNew();
                    // The wait allows up to 8 s. The detection component is expected to receive
                    // the same texture object about 5 s after the picture first appears.
                    Assert.True(Station.RunUntil(() => ReferenceEquals(Field(detection, "_texture"), texture), 8));
                    Assert.InRange(clock.Elapsed.TotalSeconds, 4.9, 6);
                });
                Assert.Contains(url, log);
                Assert.Contains("Bridge started!", log);
                Assert.Contains("width:320 height:240", log);
                Assert.Equal((320, 240), (texture.width, texture.height));
                // the decoded picture, upright: yellow on top, magenta below
                using (var png = SkiaSharp.SKBitmap.Decode(((Texture2D)texture).EncodeToPNG()))
                {
                    // Pixel row 60 lies in the upper 120 rows and row 180 in the lower 120 rows of
                    // the 240-row frame.
                    SkiaSharp.SKColor top = png.GetPixel(160, 60), bottom = png.GetPixel(160, 180);
                    Assert.True(top.Red > 200 && top.Green > 200 && top.Blue < 60 && bottom.Red > 200 && bottom.Green < 60 && bottom.Blue > 200, $"{top} above {bottom}");
                }
                // The z scale becomes x · 0.75, which is the 240/320 height-to-width ratio of the
                // stream.
                Assert.Equal(new Vector3(scale.x, scale.y, scale.x * 0.75f), video.transform.localScale);

                // The client is taken before the component is disposed so that its thread and
                // socket can be checked afterwards.
                var client = (RTSPClient)Field(player, "_rtspClient");
                rtsp.Dispose();
                // A fresh RtspComponent replaces the disposed one, and disposing the old one must
                // also dispose its player.
                Game.Scene.AddComponent<RtspComponent, ReferenceCollector>(UnityEngine.Object.FindAnyObjectByType<Init>().GetComponent<ReferenceCollector>());
                Assert.True(player.IsDisposed);
                Assert.False(((Thread)Field(client, "m_thread")).IsAlive);
                Assert.Null(Field(client, "m_client"));
                // the decoder polling ends with the entity: no timer wait is left behind
                Assert.True(Station.RunUntil(() => ((System.Collections.IList)Field(TimerComponent.Instance, "waits")).Count == 0, 3));

                // each run starts its archive afresh: the 1 MB written before is gone
                Assert.True(new FileInfo(Path.Combine(archive, "out.h264")).Length + new FileInfo(Path.Combine(archive, "out.aac")).Length < 1 << 20);
                // ffprobe confirms the archive holds a playable 320x240 H.264 stream and 44.1 kHz
                // mono AAC.
                Assert.Equal("h264,320,240", Run("ffprobe", "-v error -show_entries stream=codec_name,width,height -of csv=p=0 " + Path.Combine(archive, "out.h264")));
                Assert.Equal("aac,44100,1", Run("ffprobe", "-v error -show_entries stream=codec_name,sample_rate,channels -of csv=p=0 " + Path.Combine(archive, "out.aac")));
            }
            finally
            {
                // The server is killed in finally so that a failed assert does not leave it
                // running.
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void UrlWithNoServerBehindLogsTheFailure()
        {
            Station.Start();
            // Binding to port 0 and then stopping yields a port with nothing listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            RtspComponent rtsp = Game.Scene.GetComponent<RtspComponent>();
            string log = Logged(() =>
            {
                rtsp.Play($"rtsp://127.0.0.1:{port}/test");
                // Two frames are enough for the failed connection to be logged.
                Station.Frames(2);
            });
            Assert.Contains("Failed to connect to RTSP server", log);
            Assert.DoesNotContain("Bridge started!", log);
            rtsp.Dispose();
            // The scene gets a new RtspComponent so later tests still find one.
            Game.Scene.AddComponent<RtspComponent, ReferenceCollector>(UnityEngine.Object.FindAnyObjectByType<Init>().GetComponent<ReferenceCollector>());
        }

        /// <summary>The raw clip's NAL unit i without its start code.</summary>
        private static byte[] Nal(RawH264FileReader h264, int i)
        {
            byte[] nal = h264.RetrieveNALU(i, out int offset, out _);
            return nal[offset..];
        }

        [Fact]
        public void BufferingBridgeHoldsTheFramesUntilBothStreamsAreTimedThenCommitsThem()
        {
            Station.Start();
            var h264 = new RawH264FileReader(Path.Combine(Clips, "clip.h264"));
            var aac = new RawAACFileReader(Path.Combine(Clips, "clip.aac"));
            Renderer renderer = new GameObject("Buffered").AddComponent<MeshRenderer>();
            // A material with a null shader is enough to carry the decoded mainTexture.
            renderer.sharedMaterial = new Material((Shader)null);
            var video = new H264Decoder(0, renderer, out _);
            var audio = new AACDecoder(0, out _);
            // another pair of decoders comes and goes: the first pair keeps its format callbacks
            new H264Decoder(1, renderer, out _).Dispose();
            new AACDecoder(1, out _).Dispose();
            // The bridge is built with true, the mode the test shows holding frames until both
            // streams have a time reference.
            var bridge = new H264AACBridge(true);
            bridge.StartBridge(video, audio);
            var audioQueue = (System.Collections.ICollection)Field(bridge, "m_audioPackets");
            // the raw clip: SEI, SPS, PPS, then the frames (90 kHz), the first a key frame; each ADTS frame (1024 samples, 44.1 kHz) has a 7-byte header
            void Receive(H264AACBridge b)
            {
                // NAL units 1 and 2 are SPS and PPS. NAL 0 is the SEI and is not sent.
                b.Received_SPS_PPS(Nal(h264, 1), Nal(h264, 2), 3600);
                // NAL units 3 to 14 are stamped 3600·i on the 90 kHz clock. 3600 ticks are 0.04 s,
                // one frame at 25 fps.
                for (int i = 3; i < 15; i++) b.Received_NALs(new List<byte[]> { Nal(h264, i) }, (uint)(3600 * i));
                // Twenty ADTS frames are sent without their 7-byte headers, stamped 1024·i + 1 on
                // the sample clock.
                for (int i = 0; i < 20; i++) b.Received_AAC("AAC-hbr", new List<byte[]> { aac.RetrieveADTS(i, out _)[7..] }, 2, 4, 1, (uint)(1024 * i + 1));
            }
            string log = Logged(() =>
            {
                Receive(bridge);
                for (int i = 0; i < 5; i++) bridge.FixedTimeUpdate(i);
                Station.Frames(3);
                // With no RTCP time yet, five updates and three frames render nothing.
                Assert.Null(renderer.material.mainTexture);

                // One sync report is sent for video and one for audio. After both, the held frames
                // can be committed.
                bridge.Received_RTCMTime(true, 0, 1, DateTime.UtcNow);
                bridge.Received_RTCMTime(false, 0, 1, DateTime.UtcNow);
                // the first frame after the sync point, the key frame NAL unit 3, follows SPS and PPS
                bridge.FixedTimeUpdate(5);
                bridge.FixedTimeUpdate(5.05);
                Assert.True(Station.RunUntil(() => renderer.material.mainTexture != null));
                // audio goes at its RTP clock, the sample rate: a group every 1024 / 44100 s, 9 more by 5.25 s
                int queued = audioQueue.Count;
                // Time advances in 1 ms steps from 5.051 s to 5.25 s. Audio leaves the queue only
                // as its clock comes due.
                for (int ms = 51; ms <= 250; ms++) bridge.FixedTimeUpdate(5 + ms / 1000.0);
                Assert.Equal(queued - 9, audioQueue.Count);
            });
            Assert.Equal((320, 240), (renderer.material.mainTexture.width, renderer.material.mainTexture.height));
            Assert.Contains("AACDecoder: Format change message received! {\"sampleRate\":44100,\"channels\":1", log);
            bridge.StopBridge();

            // without an audio decoder (the default) the video plays on
            var silent = new H264AACBridge(true);
            silent.StartBridge(video);
            Receive(silent);
            silent.Received_RTCMTime(true, 0, 1, DateTime.UtcNow);
            silent.Received_RTCMTime(false, 0, 1, DateTime.UtcNow);
            for (int i = 0; i < 3; i++) silent.FixedTimeUpdate(i);
            // The video alone has advanced, up to NAL unit 4 (3600 · 4 = 14400), with no audio
            // decoder to wait for.
            Assert.Equal(3600u * 4, Field(silent, "m_lastVideoPacketSent"));
            silent.StopBridge();
            video.Dispose();
            audio.Dispose();
        }

        [Fact]
        public void LocalUpdatePlaysTheRawFilesIntoTheSpriteDecoder()
        {
            Station.Start();
            var holder = new GameObject("Sprite");
            holder.AddComponent<SpriteRenderer>().sharedMaterial = new Material((Shader)null);
            // This decoder is given a GameObject rather than a Renderer, and it draws into that
            // object's SpriteRenderer.
            var video = new H264Decoder(0, holder, out _);
            var audio = new AACDecoder(0, out _);
            // The default bridge, built without true, is not held back waiting for RTCP time.
            var bridge = new H264AACBridge();
            bridge.StartBridge(video, audio);
            SpriteRenderer sprite = holder.GetComponent<SpriteRenderer>();
            var h264 = new RawH264FileReader(Path.Combine(Clips, "clip.h264"));
            var aac = new RawAACFileReader(Path.Combine(Clips, "clip.aac"));
            string log = Logged(() =>
            {
                // The local update reads straight from the raw readers at 0, 0.1, 0.2 and 0.3 s.
                for (int i = 0; i < 4; i++) bridge.FixedTimeUpdateLocal(i * 0.1, h264, aac);
                Assert.True(Station.RunUntil(() => sprite.sprite != null));
            });
            Assert.True(sprite.enabled);
            // The sprite and the material share one decoded texture, which is enabled on the
            // renderer.
            Assert.Same(sprite.sprite.texture, sprite.material.mainTexture);
            Assert.Equal((320, 240), (sprite.sprite.texture.width, sprite.sprite.texture.height));
            Assert.Contains("AACDecoder: Format change message received!", log);
            bridge.StopBridge();
            video.Dispose();
            audio.Dispose();
        }
    }
}
