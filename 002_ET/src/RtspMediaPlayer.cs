/*
 * Plays one RTSP URL through a VLC media player and copies its frames into a BGRA texture. Awake
 * stores the URL and RawImage and calls Play, which creates the player (pooled or new), the
 * texture and a background thread that polls the player's state and queues each change. Update
 * runs on the main thread: it uploads new frames and, when it dequeues a Playing state, hands the
 * texture to DetectionComponent. Destroy sets a flag that ends the polling thread, then stops and
 * disposes the player and destroys the texture.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using yan.libvlc;
using yan.libvlc.Core;

namespace ET
{
    public class RtspMediaPlayer : Entity
    {
        private const bool Mute = true;

        private bool _useObjectPool;
        private int _width = 1400;
        private int _height = 1000;
        private string _url;
        private libvlc_state_t _currentState;
        private libvlc_state_t _previousState;
        private Coroutine _coroutine;

        private bool _isInitialized;
        private bool _isReleased;
        private bool _isDestroyed;

        private Texture2D _texture;
        private RawImage _rawImage;

        private VlcMediaPlayer _vlcMediaPlayer;

        private Thread _thread;
        /// <summary>
        /// Carries state changes from the polling thread to Update on the main thread;
        /// ConcurrentQueue lets both sides use it without a lock.
        /// </summary>
        private readonly ConcurrentQueue<libvlc_state_t> _stateQueue = new();


        public void Awake(string url, RawImage rawImage, bool useObjectPool)
        {
            _url = url;
            _rawImage = rawImage;
            _useObjectPool = useObjectPool;

            // Overrides the field defaults; CreateTexture reads the video track size only when
            // these are zero or negative.
            _width = 1920;
            _height = 1080;

            _currentState = libvlc_state_t.libvlc_NothingSpecial;
            _previousState = libvlc_state_t.libvlc_NothingSpecial;
         
            _isReleased = false;
            _isDestroyed = false;
            _isInitialized = true;

            Play();
        }

        public void Update()
        {
            UpdateTexture();

            // At most one state is dequeued per frame, so a burst of changes is consumed over
            // several frames; only Playing triggers a detection request.
            if (_stateQueue.TryDequeue(out libvlc_state_t state) && state == libvlc_state_t.libvlc_Playing)
            {
                Game.Scene.GetComponent<DetectionComponent>().SendDetectionRequest(_texture);
            }
        }

        public void Destroy()
        {
            _isDestroyed = true;
            CleanupResources();
        }

        private void Play()
        {
            // With no URL nothing is created, so UpdateTexture returns early every frame.
            if (string.IsNullOrEmpty(_url))
                return;

            _isReleased = false;
            if (_vlcMediaPlayer == null)
                CreatePlayer();

            // Covers a pool that returns no player.
            if (_vlcMediaPlayer == null)
                return;

            bool isAlreadyPlaying = false;

            try
            {
                isAlreadyPlaying = _vlcMediaPlayer.IsPlaying();
            }
            catch (Exception)
            {
                // A replacement is created before the old player is disposed. CreatePlayer starts
                // a new polling thread bound to the replacement, and the old thread exits because
                // _vlcMediaPlayer no longer equals its player.
                VlcMediaPlayer brokenPlayer = _vlcMediaPlayer;
                CreatePlayer();
                try
                {
                    brokenPlayer.Dispose();
                }
                catch
                {
                    // ignored
                }
                isAlreadyPlaying = false;
            }

            if (!isAlreadyPlaying)
            {
                try
                {
                    _vlcMediaPlayer.Pause();
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            try
            {
                // UpdateUrl is sent only to a player that already reports playing, such as one
                // reused from the pool; the URL was also passed when the player was created.
                if (_vlcMediaPlayer.IsPlaying())
                    _vlcMediaPlayer.UpdateUrl(_url);
            }
            catch (Exception)
            {
                // ignored
            }
        }


        private void CreatePlayer()
        {
            // If the pool throws, the code falls back to building a player directly.
            if (_useObjectPool)
            {
                try
                {
                    _vlcMediaPlayer = MediaPlayerPool.Instance.GetPlayer(_width, _height, _url, Mute);
                    _isReleased = false;
                }
                catch (Exception)
                {
                    _vlcMediaPlayer = new VlcMediaPlayer(_width, _height, _url, Mute);
                    _isReleased = false;
                }
            }
            else
            {
                _vlcMediaPlayer = new VlcMediaPlayer(_width, _height, _url, Mute);
                _isReleased = false;
            }

            // The texture is created once per entity; a replacement player reuses it, so its size
            // stays as first set.
            if (_texture == null)
                CreateTexture();

            // A previous polling thread gets up to 100 ms to notice the player change and exit;
            // the reference is dropped whether or not it has finished.
            if (_thread is { IsAlive: true })
            {
                _thread.Join(100);
                _thread = null;
            }

            // A background thread does not keep the process alive. The start argument fixes which
            // player this thread watches.
            _thread = new Thread(SupervisePlayerState) { IsBackground = true };
            _thread.Start(_vlcMediaPlayer);
        }

        private void CreateTexture()
        {
            try
            {
                // Because Awake sets 1920×1080, this fallback to the video track size applies only
                // when the sizes are zero or negative.
                if (_width <= 0 || _height <= 0)
                {
                    if (_vlcMediaPlayer?.VideoTrack != null)
                    {
                        _width = (int)_vlcMediaPlayer.VideoTrack.Value.i_width;
                        _height = (int)_vlcMediaPlayer.VideoTrack.Value.i_height;
                    }
                }

                if (_width > 0 && _height > 0)
                {
                    // BGRA32 uses 4 bytes per pixel, so 1920×1080 needs 8,294,400 bytes; each
                    // frame buffer passed to LoadRawTextureData must supply that much.
                    _texture = new Texture2D(_width, _height, TextureFormat.BGRA32, false, false);

                    // Only URLs containing "_normal" are shown on the RawImage; other streams
                    // still decode into the texture used for detection.
                    if (_url.Contains("_normal"))
                        _rawImage.texture = _texture;

                    // A y offset of 1 with a height of -1 flips the image vertically.
                    _rawImage.uvRect = new Rect(0, 1, 1, -1);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        private void UpdateTexture()
        {
            if (_vlcMediaPlayer == null || _texture == null)
                return;

            try
            {
                // Apply(false) uploads the pixels without building mipmaps, which matches the
                // texture created without a mip chain.
                if (_vlcMediaPlayer.CheckForImageUpdate(out byte[] buffer))
                {
                    _texture.LoadRawTextureData(buffer);
                    _texture.Apply(false);
                }
            }
            catch
            {
                // ignored
            }
        }

        private void CleanupResources()
        {
            // Returns when the player is already released and gone, so a repeated call frees
            // nothing twice.
            if (_isReleased && _vlcMediaPlayer == null)
                return;

            // The loop ends because Destroy set _isDestroyed before calling this method.
            if (_thread is { IsAlive: true })
            {
                _thread.Join(100);
                _thread = null;
            }

            if (_vlcMediaPlayer != null && !_isReleased)
            {
                try
                {
                    if (_vlcMediaPlayer.IsPlaying())
                        _vlcMediaPlayer.Stop();
                }
                catch (Exception)
                {
                    // ignored
                }

                try
                {
                    _vlcMediaPlayer.Dispose();
                }
                catch
                {
                    // ignored
                }

                // Clearing the field also ends any polling loop still running, since that loop
                // compares against it.
                _vlcMediaPlayer = null;
            }

            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;

                // Stops the RawImage from pointing at the destroyed texture.
                if (_rawImage != null)
                    _rawImage.texture = null;
            }
        }

        private void SupervisePlayerState(object player)
        {
            // Each thread watches the player it was started for and ends once that player is
            // replaced or released.
            while (_vlcMediaPlayer == player && !_isDestroyed)
            {
                // Only changes are queued. For example, the readings Opening, Opening, Buffering
                // after NothingSpecial queue Opening and then Buffering.
                libvlc_state_t state = ((VlcMediaPlayer)player).State;
                if (state != _currentState)
                {
                    _previousState = _currentState;
                    _currentState = state;

                    _stateQueue.Enqueue(state);
                }
            }
        }


        /// <summary>
        /// Maps each libvlc state to a readable Chinese description, with a fallback for values
        /// outside the listed states.
        /// </summary>
        private string StateToString(libvlc_state_t state)
        {
            return state switch
            {
                libvlc_state_t.libvlc_NothingSpecial => "无特殊状态",
                libvlc_state_t.libvlc_Opening => "媒体正在打开...",
                libvlc_state_t.libvlc_Buffering => "媒体正在缓冲...",
                libvlc_state_t.libvlc_Playing => "媒体正在播放",
                libvlc_state_t.libvlc_Paused => "媒体暂停播放",
                libvlc_state_t.libvlc_Stopped => "媒体已停止播放",
                libvlc_state_t.libvlc_Ended => "媒体已播放完毕",
                libvlc_state_t.libvlc_Error => "发生错误，无法继续播放",
                _ => "状态未知"
            };
        }
    }
}
