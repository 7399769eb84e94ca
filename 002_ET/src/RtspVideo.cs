/*
 * Plays an RTSP stream onto a renderer and passes the shown frames to detection. Awake stores the
 * target, request type and URL. Start subscribes to DetectionComponent.OnFinishStage and calls
 * Play, which creates the decoders and the bridge, routes the RTSP client's callbacks into the
 * bridge, and connects over TCP. The video decoder is given the renderer, and Update sends the
 * material's _MainTex to detection while _isPlaying is set. FixedUpdate feeds fixed time to the
 * bridge, a loop updates the decoders once a second, and Destroy stops and disposes the whole
 * pipeline.
 */
using System.IO;
using UnityEngine;
using Evvelor;
using Evvelor.AACDecoderLib;
using Evvelor.H264DecoderLib;

namespace ET
{
    public class RtspVideo: Entity
    {
        /// <summary>
        /// Fixed to false, so the H.264 branches run and OnReceivedVpsSpsPps is never subscribed;
        /// the same flag is passed to the bridge, the decoder and the client.
        /// </summary>
        private const bool IsH265 = false;

        private const byte H264DecoderId = 0;
        private const byte AacDecoderId = 0;

        //local variables
        private RtspComponent _parent;
        private DetectionComponent _detectionComponent;
        private Renderer _renderer;
        private H264Decoder _h264Decoder;
        private H264AACBridge _bridge;
        private AACDecoder _aacDecoder;
        private RTSPClient _rtspClient;
        private RTSPClient.MEDIA_REQUEST _request;
        private string _url;
        /// <summary>
        /// Controls Update. It becomes true five seconds after a stream format change or when
        /// FinishStage runs, and false after detection accepts a frame.
        /// </summary>
        private bool _isPlaying;

        //shader properties
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        public void Awake(GameObject video, RTSPClient.MEDIA_REQUEST request, string url)
        {
            _parent = GetParent<RtspComponent>();

            // The video object must have a Renderer; Update reads frames from its material.
            _renderer = video.GetComponent<Renderer>();
            _request = request;
            _url = url;
            _isPlaying = false;
        }

        public void Start()
        {
            _detectionComponent = Game.Scene.GetComponent<DetectionComponent>();
            // Start needs a DetectionComponent already on Game.Scene; Destroy removes this
            // subscription.
            _detectionComponent.OnFinishStage += FinishStage;
            Play();
        }

        public void FixedUpdate()
        {
            // The bridge is null until Play creates it, so fixed time is fed only after Play.
            _bridge?.FixedTimeUpdate(Time.fixedTimeAsDouble);
        }

        public void Update()
        {
            if (_isPlaying)
            {
                // Renderer.material returns this renderer's own material instance. Only a
                // Texture2D is sent; other texture types are skipped.
                var texture = _renderer.material.GetTexture(MainTex);
                if (texture != null)
                {
                    if (texture is Texture2D tex)
                    {
                        // True means detection accepted the frame, so sending pauses until
                        // FinishStage sets the flag again; false tries again next frame.
                        if (_detectionComponent.SendDetectionRequest(tex))
                        {
                            _isPlaying = false;
                        }
                    }
                }
            }
        }

        public void Destroy()
        {
            // Unsubscribing first stops DetectionComponent from calling into this entity after it
            // is destroyed.
            _detectionComponent.OnFinishStage -= FinishStage;
            // Data flow stops first: the bridge and the client halt before the decoders and the
            // bridge are disposed.
            _bridge?.StopBridge();
            _rtspClient?.Stop();
            _h264Decoder?.Dispose();

            _bridge?.Dispose();
            _aacDecoder?.Dispose();

            _parent = null;
            _renderer = null;
            _h264Decoder = null;
            _bridge = null;
            _aacDecoder = null;
            _rtspClient = null;
        }

        public async void Play()
        {
            // A new bridge is made on every call, while each decoder is created only if it is
            // still null, so a second Play reuses the existing decoders.
            _bridge = new H264AACBridge(IsH265);
            if (_request != RTSPClient.MEDIA_REQUEST.AUDIO_ONLY)
            {
                if (_h264Decoder == null)
                {
                    var decoderConfig = new H264Decoder.DecoderConfiguration { isH265 = IsH265 };
                    _h264Decoder = new H264Decoder(H264DecoderId, _renderer, out _, decoderConfig);
                    
                    // Each stream format report resizes the object to the video's aspect ratio
                    // and, five seconds later, enables detection.
                    _h264Decoder.m_streamFormatChangedNotifyCallback += SafeFormatChangeNotification;
                }
            }

            if (_request != RTSPClient.MEDIA_REQUEST.VIDEO_ONLY)
            {
                if (_aacDecoder == null)
                    _aacDecoder = new AACDecoder(AacDecoderId, out _);
            }
            
            _rtspClient = new RTSPClient(IsH265);

            // The lambdas read the _bridge field when they run, so they always reach the current
            // bridge.
            _rtspClient.Received_RTCMTime += (isVideoChannel, rtptimestamp, ntpasdouble, ntpasdatetime) => _bridge.Received_RTCMTime(isVideoChannel, rtptimestamp, ntpasdouble, ntpasdatetime);
            if (_request != RTSPClient.MEDIA_REQUEST.AUDIO_ONLY)
            {
                if (IsH265)
                {
                    _rtspClient.Received_VPS_SPS_PPS += OnReceivedVpsSpsPps;
                }
                else
                {
                    // Only the H.264 path subscribes to NAL units; the H.265 path uses just the
                    // parameter-set handler.
                    _rtspClient.Received_SPS_PPS += (sps, pps, rtp_timestamp) =>
                        _bridge.Received_SPS_PPS(sps, pps, rtp_timestamp);
                    _rtspClient.Received_NALs += (nal_units, rtp_timestamp) =>
                        _bridge.Received_NALs(nal_units, rtp_timestamp);
                }
            }

            if (_request != RTSPClient.MEDIA_REQUEST.VIDEO_ONLY)
            {
                _rtspClient.Received_AAC += (format, aac_units, ObjectType, FrequencyIndex, ChannelConfiguration,
                        rtp_timestamp) => _bridge.Received_AAC(format, aac_units, ObjectType, FrequencyIndex,
                    ChannelConfiguration, rtp_timestamp);
            }

            Debug.Log($"{_url}");
            // If the connection fails, the method returns before StartBridge and the polling loop,
            // leaving the decoders created but unfed until Destroy.
            if (!_rtspClient.Connect(_url, RTSPClient.RTP_TRANSPORT.TCP, out var result, _request))
            {
                Debug.LogError($"Failed to connect to RTSP server: {result}");
                return;
            }
            
            var fileName = "out.h264";
            var aacFileName = "out.aac";

            // 拼接 StreamingAssets 路径
            fileName = Path.Combine(Application.streamingAssetsPath, fileName);
            aacFileName = Path.Combine(Application.streamingAssetsPath, aacFileName);
            
            // Besides the decoders, the bridge receives the StreamingAssets paths for out.h264 and
            // out.aac.
            _bridge.StartBridge(_h264Decoder, _aacDecoder, fileName, aacFileName);
            // Started without awaiting; the loop runs until the entity is disposed.
            CallPluginAtEndOfFrames();
        }

        private async void SafeFormatChangeNotification(H264Decoder.TextureInfo textureInfo)
        {
            var lastScaleX = _renderer.gameObject.transform.localScale.x;
            var lastScaleY = _renderer.gameObject.transform.localScale.y;
            var lastScaleZ = _renderer.gameObject.transform.localScale.z;
            // Height over width times the x scale; for example, 1920x1080 with x scale 2 gives
            // 1080/1920*2 = 1.125, and z becomes -1.125 when x and z had opposite signs.
            var ratio = textureInfo.height / (textureInfo.width * 1f) * lastScaleX;
            Debug.Log($@"width:{textureInfo.width} height:{textureInfo.height} format:{textureInfo.format}");
            _renderer.gameObject.transform.localScale = new Vector3(lastScaleX, lastScaleY,
                lastScaleX * lastScaleZ < 0 ? -1f * ratio : ratio);
            // Each format change sets _isPlaying after five seconds, even if a detection request
            // is still pending.
            await TimerComponent.Instance.WaitForSecondAsync(5);
            _isPlaying = true;
        }

        /// <summary>
        /// Polls the decoders once a second until the entity is destroyed; after Destroy the
        /// fields are null, so the calls of the last round are skipped.
        /// </summary>
        private async void CallPluginAtEndOfFrames()
        {
            while (!IsDisposed)
            {
                await TimerComponent.Instance.WaitForSecondAsync(1);

                if (_request != RTSPClient.MEDIA_REQUEST.AUDIO_ONLY)
                {
                    _h264Decoder?.HandleUpdate();
                }

                if (_request != RTSPClient.MEDIA_REQUEST.VIDEO_ONLY)
                {
                    _aacDecoder?.HandleUpdate();
                }
            }
        }

        private void FinishStage()
        {
            // Handler for DetectionComponent.OnFinishStage; it lets Update send the next frame.
            _isPlaying = true;
        }

        // H265 only
        private void OnReceivedVpsSpsPps(byte[] vps, byte[] sps, byte[] pps, uint rtp_timestamp)
        {
            // Reached only when IsH265 is true.
            _bridge.Received_VPS_SPS_PPS(vps, sps, pps, rtp_timestamp);
        }
    }
}
