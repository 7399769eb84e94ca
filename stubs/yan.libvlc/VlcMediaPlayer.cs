// Stands in for the yan.libvlc wrapper's player: hands on to LibVLCSharp 3.8.5 and the system's libvlc.
using System;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using yan.libvlc.Core;

namespace yan.libvlc
{
    public class VlcMediaPlayer : IDisposable
    {
        private readonly LibVLC _libVlc;
        private readonly MediaPlayer _player;
        private Media _media;
        private string _url;

        // BGRA frame written by libvlc (unmanaged) and the copy of the last displayed one.
        private readonly IntPtr _buffer;
        private readonly byte[] _frame;
        private bool _frameUpdated;
        private volatile bool _error;

        // Kept alive in fields while libvlc holds them.
        private readonly MediaPlayer.LibVLCVideoLockCb _lockCb;
        private readonly MediaPlayer.LibVLCVideoUnlockCb _unlockCb;
        private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCb;

        public VlcMediaPlayer(int width, int height, string url, bool mute)
        {
            _buffer = Marshal.AllocHGlobal(width * height * 4);
            _frame = new byte[width * height * 4];

            LibVLCSharp.Shared.Core.Initialize();
            _libVlc = new LibVLC("--no-xlib", "--no-video-title-show", "--quiet", mute ? "--no-audio" : "--audio");
            _player = new MediaPlayer(_libVlc);
            _player.EncounteredError += (sender, e) => _error = true;

            _lockCb = (opaque, planes) =>
            {
                Marshal.WriteIntPtr(planes, _buffer);
                return IntPtr.Zero;
            };
            _unlockCb = (opaque, picture, planes) => { };
            _displayCb = (opaque, picture) =>
            {
                lock (_frame)
                {
                    Marshal.Copy(_buffer, _frame, 0, _frame.Length);
                    _frameUpdated = true;
                }
            };
            // RV32: 4 bytes a pixel, B G R X in memory, rows top down.
            _player.SetVideoFormat("RV32", (uint)width, (uint)height, (uint)width * 4);
            _player.SetVideoCallbacks(_lockCb, _unlockCb, _displayCb);

            SetUrl(url);
        }

        // libvlc 3 moves a player whose input failed on from Error to Ended: keep Error until it plays again.
        public libvlc_state_t State => _error ? libvlc_state_t.libvlc_Error : (libvlc_state_t)_player.State;

        public libvlc_video_track_t? VideoTrack
        {
            get
            {
                uint w = 0, h = 0;
                if (!_player.Size(0, ref w, ref h) || w == 0 || h == 0)
                    return null;
                return new libvlc_video_track_t { i_width = w, i_height = h };
            }
        }

        public bool IsPlaying()
        {
            return _player.IsPlaying;
        }

        // libvlc's pause toggles and does nothing on a player that has not started; the caller calls
        // Pause on a player that is not playing to start its stream, so: playing -> pause, else play.
        public void Pause()
        {
            if (_player.IsPlaying)
                _player.SetPause(true);
            else
                Play();
        }

        public void UpdateUrl(string url)
        {
            if (url == _url)
                return;
            SetUrl(url);
            Play();
        }

        public void Stop()
        {
            _player.Stop();
        }

        public bool CheckForImageUpdate(out byte[] buffer)
        {
            lock (_frame)
            {
                buffer = _frameUpdated ? (byte[])_frame.Clone() : null;
                _frameUpdated = false;
            }
            return buffer != null;
        }

        public void Dispose()
        {
            _player.Stop();
            _player.Dispose();
            _media?.Dispose();
            _libVlc.Dispose();
            Marshal.FreeHGlobal(_buffer);
        }

        private void Play()
        {
            _error = false;
            _player.Play();
        }

        private void SetUrl(string url)
        {
            _url = url;
            _media?.Dispose();
            _media = new Media(_libVlc, url, FromType.FromLocation);
            _player.Media = _media;
        }
    }
}
