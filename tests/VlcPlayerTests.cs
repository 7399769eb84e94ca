/*
 * Tests for video playback through RtspMediaPlayerComponent, run on a local clip given as a file
 * URI. The Play helper starts a player and takes the newest one from the component's private list.
 * The tests then read the texture's native pixels and the private fields of the players and of
 * DetectionComponent. DestroyAndRejoin disposes the component and adds a new one to the scene, so
 * other tests still find it.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using yan.libvlc.Core;

namespace ET
{
    public class VlcPlayerTests
    {
        // A 2 s clip, red above blue, 160x120.
        private static string Clip([CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file), "data", "clip_normal.mp4");

        private static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        private static RtspMediaPlayer Play(RtspMediaPlayerComponent players, string path, RawImage rawImage)
        {
            players.Play(new System.Uri(path).AbsoluteUri, rawImage);
            List<RtspMediaPlayer> list = ((ListComponentDisposeChildren<RtspMediaPlayer>)Field(players, "_mediaList")).List;
            // The newest player is taken to be the last entry in the list.
            return list[list.Count - 1];
        }

        // Destroying the component stops and frees its players; Init's component is put back for the other tests.
        private static void DestroyAndRejoin(RtspMediaPlayerComponent players)
        {
            players.Dispose();
            Game.Scene.AddComponent<RtspMediaPlayerComponent>();
        }

        [Fact]
        public void PlayFillsTheTextureShowsItAndHandsItToDetection()
        {
            Station.Start();
            RtspMediaPlayerComponent players = Game.Scene.GetComponent<RtspMediaPlayerComponent>();
            RawImage rawImage = new GameObject("VlcNormal").AddComponent<RawImage>();
            RtspMediaPlayer player = Play(players, Clip(), rawImage);

            Texture2D texture = (Texture2D)rawImage.texture;
            // The texture is 1920×1080 even though the clip is 160×120. A uvRect with height −1
            // starting at y 1 flips the image vertically.
            Assert.Equal((1920, 1080), (texture.width, texture.height));
            Assert.Equal(new Rect(0, 1, 1, -1), rawImage.uvRect);
            System.IntPtr pixels = texture.GetNativeTexturePtr();
            // Rows are 4 bytes per pixel, so the last row starts at 1079 × 1920 × 4 = 8,286,720.
            int lastRow = (texture.height - 1) * texture.width * 4;
            // BGRA rows top down: the clip's red top on the first row, its blue bottom on the last.
            Assert.True(Station.RunUntil(() => Marshal.ReadByte(pixels, 2) > 200 && Marshal.ReadByte(pixels, lastRow) > 200));
            Assert.True(Marshal.ReadByte(pixels, 0) < 50 && Marshal.ReadByte(pixels, lastRow + 2) < 50);
            DetectionComponent detection = Game.Scene.GetComponent<DetectionComponent>();
            // Detection must receive the very texture object that is shown.
            Assert.True(Station.RunUntil(() => Field(detection, "_texture") == (object)texture));

            DestroyAndRejoin(players);
            Assert.True(player.IsDisposed);
            Assert.Null(Field(player, "_vlcMediaPlayer"));
            Assert.Null(rawImage.texture);
            Assert.True(texture == null); // destroyed
        }

        [Fact]
        public void UrlWithoutNormalIsNotShownAndNothingBehindUrlEndsInError()
        {
            Station.Start();
            RtspMediaPlayerComponent players = Game.Scene.GetComponent<RtspMediaPlayerComponent>();
            // The copy's name does not contain "normal", so its picture is not shown.
            string copy = Path.Combine(Path.GetTempPath(), "vlc_clip.mp4");
            File.Copy(Clip(), copy, true);
            RawImage hidden = new GameObject("VlcHidden").AddComponent<RawImage>();
            RtspMediaPlayer playing = Play(players, copy, hidden);
            // A missing file whose name contains "normal" must end in the error state.
            RtspMediaPlayer missing = Play(players, Path.Combine(Path.GetTempPath(), "nothing_normal.mp4"), new GameObject("VlcMissing").AddComponent<RawImage>());

            Assert.True(Station.RunUntil(() => (libvlc_state_t)Field(missing, "_currentState") == libvlc_state_t.libvlc_Error));
            // Detection still receives the hidden player's texture.
            Assert.True(Station.RunUntil(() => Field(Game.Scene.GetComponent<DetectionComponent>(), "_texture") == Field(playing, "_texture")));
            Assert.Null(hidden.texture);
            // Ten more frames show that the error state stays.
            Station.Frames(10);
            Assert.Equal(libvlc_state_t.libvlc_Error, (libvlc_state_t)Field(missing, "_currentState"));
            DestroyAndRejoin(players);
            File.Delete(copy);
        }
    }
}
