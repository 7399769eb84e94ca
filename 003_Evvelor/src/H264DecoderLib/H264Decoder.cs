using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Unity.Collections;
using Evvelor.H264DecoderLib.Utils;
using AOT;
using System.Text;

namespace Evvelor.H264DecoderLib
{
    /// <summary>
    /// H264Decoder class: Encapsulates native H264Decoder C-binary library bindings and represents a local interface to it.
    /// Provides the ability to decode raw H264 frames by using native platform graphics APIs to directly decode raw frames into a GPU texture buffer for rendering. 
    /// This instance should live as long as you need to decode raw h264 video frames into a gpu buffer that can be used by unity.<para />
    /// <list type="bullet">
    /// <item>c-binary methods have the prefix <c>H264Decoder_</c></item>
    /// <item>Internal H264Decoder implementation methods have the suffix <c>Impl</c>.</item>
    /// </list>
    /// </summary>
    public sealed class H264Decoder : IDisposable
    {
        /// <summary>
        /// FPS output information Callback notifier. 
        /// </summary>
        /// <param name="text">string should be filled with the current FPS as string.</param>
        public delegate void UpdateFPSText(string text);

        /// <summary>
        /// Callback notifier for when the H264 video format changes 
        /// </summary>
        /// <param name="info">Texture informations needed to setup buffers etc.</param>
        public delegate void StreamFormatChangedNotifyCallback(TextureInfo info);

        /// <summary>
        /// Texture Info Data container encapsulating important formatting and buffer knowledge parameters needed from the native library to setup the decoder correctly.
        /// </summary>
        public class TextureInfo
        {
            public int width;
            public int height;
            public int format;
            public int formatX;
            public bool linear;
            public bool mipMap;
            public string formatstring;
        }

        /// <summary>
        /// DecoderConfiguration for the native decoder library
        /// </summary>
        public class DecoderConfiguration
        {
            public bool isH265 = false;
            public DECODERCOLORFORMAT enforcedColorFormat = DECODERCOLORFORMAT.UNKNOWN;
            public int videoDelayTimeInMs = -1;
        }

        /// <summary>
        /// Callback delegate declaration that will fire when the h264 raw format changes i.e. width or height.<para /> 
        /// Source in H264Decoder Library: <c>void ExternLibCallback(uint8_t decoderId, wchar_t* msg);</c><para />
        /// Source in H264PlayerDecoder Library as the forwarder with additional information (formatstring): 
        /// <c>H264DecoderLib_API void LibCallback(uint8_t decoderId, wchar_t* msg, wchar_t* formatstring = nullptr);</c><para />
        /// </summary>
        /// <param name="decoderId">The decoder id received on creation.</param>
        /// <param name="msg">The received message.</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void StreamFormatChangedCallback(byte decoderId, [MarshalAs(UnmanagedType.LPWStr)] string msg);

        /// <summary>
        /// Function declaration for native H264Decoder OnStreamFormatChanged Callback.<para/>
        /// C-binary:<c>bool H264Decoder_registerCallback(uint8_t decoderId, CallbackFunc callback);</c> 
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_registerCallback", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool H264Decoder_registerCallbackImpl(byte decoderId,[MarshalAs(UnmanagedType.FunctionPtr)] StreamFormatChangedCallback callback);

        /// <summary>
        ///  Function declaration for H264Decoder unregister callback.<para/>
        ///  C-binary: <c>bool H264Decoder_unregisterCallback(uint8_t decoderId);</c>
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_unregisterCallback", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool H264Decoder_unregisterCallbackImpl(byte decoderId);

        /// <summary>
        /// The native h264 decoder library reference name
        /// </summary>
        private const string NativeLibraryName = "h264decoder";

        /// <summary>
        /// Function declaration of H264Decoder commit frame.<para/>
        /// C-binary: <c>bool H264Decoder_commitFrame(uint8_t decoderId, uint8_t *srcbuf, uint32_t rawbytessize, uint32_t offset, uint32_t length, uint32_t pts = 0);</c>
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_commitFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool H264Decoder_commitFrameImpl(byte decoderId, System.IntPtr srcbuf, uint rawbytessize, uint offset, uint length, uint pts);

        /// <summary>
        /// Function declaration of H264Decoder start.<para/>
        /// C-binary: <c>bool H264Decoder_start(uint8_t decoderId, wchar_t* videoInfo);</c>
        /// </summary>
        /// <param name="decoderId"></param>
        /// <returns></returns>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_start", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool H264Decoder_startImpl(byte decoderId, [MarshalAs(UnmanagedType.LPWStr)] string configString);
        
        /// <summary>
        /// Function declaration of H264Decoder Close.<para/>
        /// C-binary: <c>void H264Decoder_stop(uint8_t decoderId);</c>
        /// </summary>
        /// <param name="decoderId"></param>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_stop", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void H264Decoder_stopImpl(byte decoderId);

        /// <summary>
        /// Function declaration of H264Decoder nativeRenderEventFunc.<para/>
        /// C-binary: <c>UnityRenderingEvent H264Decoder_nativeRenderEventFunc();</c>
        /// </summary>
        /// <returns></returns>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_nativeRenderEventFunc", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr H264Decoder_nativeRenderEventFuncImpl();

        /// <summary>
        /// Function declaration of H264Decoder set NativeTexturePointer.<para/>
        /// C-binary: <c>bool H264Decoder_setNativeTexturePointer(uint8_t decoderId, void* texturePointer, wchar_t *textureInfo);</c>
        /// </summary>
        /// <param name="decoderId"></param>
        /// <returns></returns>
        [DllImport(NativeLibraryName, EntryPoint = "H264Decoder_setNativeTexturePointer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool H264Decoder_setNativeTexturePointerImpl(byte decoderId, System.IntPtr texturePointer, [MarshalAs(UnmanagedType.LPWStr)] string textureInfo);

        /// <summary>
        /// Delegate for the FPS update callback
        /// </summary>
        public UpdateFPSText m_updateFpsText;

        /// <summary>
        /// Gathers the needed texture information for the current video stream format, 
        /// setups the new internal decoder texture buffer and
        /// labels it for the rendering pipeline.
        /// </summary>
        /// <param name="width_">new video width</param>
        /// <param name="height_">new video height</param>
        internal void SetupRenderTexture(int width_, int height_)
        {
            if (m_frameTexture == null)
            {
                m_frameTexture = new Texture2D(width_, height_, TextureFormat.BGRA32, false);
            } 
            else
            {
                m_frameTexture = null;
                m_frameTexture = new Texture2D(width_, height_, TextureFormat.BGRA32, false);
            }

            m_frameTexture.Apply();
            var builder = new StringBuilder();
            var tex = new TextureInfo()
            {
                width = width_,
                height = height_,
                format = 0,
                mipMap = false
            };
            builder.Append(JsonUtility.ToJson(tex));
            H264Decoder_setNativeTexturePointerImpl(this.m_decoderId, m_frameTexture.GetNativeTexturePtr(), builder.ToString());
        }

        /// <summary>
        /// Updates the output renderer with a new texture
        /// </summary>
        /// <param name="tex">The texture to process</param>
        /// <param name="frameID">The frame ID</param>
        internal void UpdateRenderer(UnityEngine.Texture2D tex, int frameID = 0) 
        {
            if (m_renderer != null) 
            {
                m_renderer.material.mainTexture = tex;                
            }
            if (m_spriterenderer != null) 
            {
                if (m_spriterenderer.sprite == null) 
                {
                    m_spriterenderer.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.one * 0.5f, 1.0f);
                    m_spriterenderer.enabled = true;
                }
                else
                {
                    /* sprite swapping glitches - camera will be blank until the next decoder frame gets committed - just a 1 frame peek though, might be a blip */
                    m_spriterenderer.enabled = false;
                    GameObject.DestroyImmediate(m_spriterenderer.sprite);
                    m_spriterenderer.sprite = null;
                    m_spriterenderer.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.one * 0.5f, 1.0f);
                    m_spriterenderer.enabled = true;
                }
                m_spriterenderer.material.mainTexture = tex;
            }
        }

        /// <summary>
        /// Notifier that fires when a new format message is received, resetting the texture and gathering the new texture description 
        /// which is the needed to setup the new texture to accomodate the h264 steaming video dimensions.
        /// </summary>
        /// <param name="decoderId">The decoder id that has received the message.</param>
        /// <param name="msg">The received message.</param>
        internal void FormatChangedNotify(byte decoderId, string msg)
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                Debug.Log("Format change message received! " + msg);
                /* gather texture information for format change */
                ResetRenderTexture();
                var tex = JsonUtility.FromJson<TextureInfo>(msg);
                this.m_streamFormatChangedNotifyCallback?.Invoke(tex);
                SetupRenderTexture(tex.width, tex.height);
                UpdateRenderer(m_frameTexture); 
                /* start rendering (updating GPU texture) on GPU from now, not before format received */
                m_running = true;
                return;
            });           
        }

        /// <summary>
        /// The unamanged byte source buffer that links/borows to the native decoder 
        /// </summary>
        internal IntPtr m_unmanagedSourceBuffer;

        /// <summary>
        /// The managed source buffer
        /// </summary>
        internal NativeArray<byte> m_sourceArray;

        private float m_refreshTime = 0.5f;
        private int m_frameCounter = 0;
        private float m_timeCounter = 0.0f;
        private float m_lastFramerate = 0.0f;
        internal Texture2D m_frameTexture;
        internal Renderer m_renderer;
        internal GameObject m_spriteholder;
        internal SpriteRenderer m_spriterenderer;
        internal uint m_sourceBufferSize = 0;
        internal bool m_running = false;
        internal byte m_decoderId = 0;
        internal bool m_hasCallback = false;
        internal bool m_initFine = false;
        internal StreamFormatChangedCallback m_callback;
        internal static readonly StreamFormatChangedCallback m_internalCallback = InternalCallbackDelegate; // kept alive while native code holds it
        public StreamFormatChangedNotifyCallback m_streamFormatChangedNotifyCallback = null;

        internal sealed class InternalCallbackHelper
        {
            internal Dictionary<byte, StreamFormatChangedCallback> m_callbackDictionary;

            /* for thread safe singleton declaration and usage */
            private static readonly Lazy<InternalCallbackHelper> lazy = new Lazy<InternalCallbackHelper>(() => new InternalCallbackHelper());

            public static InternalCallbackHelper Instance { get { return lazy.Value; } }

            private InternalCallbackHelper()
            {
                this.m_callbackDictionary = new Dictionary<byte, StreamFormatChangedCallback>();
            }

            public void Reset()
            {
                this.m_callbackDictionary?.Clear();
            }
        }

        /// <summary>
        /// Stops the native decoder and releases its textures, buffers and callbacks
        /// </summary>
        public void Dispose()
        {
            m_running = false;
            H264Decoder_unregisterCallbackImpl(m_decoderId);
            H264Decoder_stopImpl(m_decoderId);
            m_renderer = null;
            ResetRenderTexture();
            if (m_sourceBufferSize > 0)
            {                
                m_sourceBufferSize = 0;
                unsafe
                {
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.Free(m_unmanagedSourceBuffer.ToPointer(), Unity.Collections.Allocator.Persistent );
                }
            }
            m_callback = null;
            /* unregister this decoder's callback from the Singleton helper instance */
            H264Decoder.InternalCallbackHelper.Instance.m_callbackDictionary.Remove(this.m_decoderId);
        }

        /// <summary>
        /// Forwards an OnStreamFormatChange message to the supplied user callback delegate.
        /// </summary>
        /// <param name="decoderId">The decoder id</param>
        /// <param name="msg">the incoming message.</param>
        [AOT.MonoPInvokeCallbackAttribute(typeof(StreamFormatChangedCallback))]
        internal static void InternalCallbackDelegate(
            byte decoderId, [MarshalAs(UnmanagedType.LPWStr)] string msg)
        {
            InternalCallbackHelper.Instance.m_callbackDictionary[decoderId].Invoke(decoderId, msg);
        }

        /// <summary>
        /// Native plugin initialization function.
        /// </summary>
        /// <param name="decoderId">Unique decoder channel ID that will be associated with this specific decoder instance</param>
        /// <param name="success">True if initialize succeeded, false otherwise to destroy the instance.</param>
        internal unsafe void Init(byte decoderId, out bool success, DecoderConfiguration config = null)
        {
            m_decoderId = decoderId;     
            m_initFine = false;
            success = false;
            m_sourceBufferSize = 0;
            m_hasCallback = false;
            var builder = new StringBuilder();
            if (config == null) config = new DecoderConfiguration(); // use standard settings
            builder.Append(JsonUtility.ToJson(config));
            if (!H264Decoder_startImpl(m_decoderId, builder.ToString()))
            {
                Debug.LogError("H264Decoder: initializing failed! Create a new instance to try again!");
            }
            else
            {
                this.m_updateFpsText = null; // no fps text initially
                m_initFine = true;
                m_streamFormatChangedNotifyCallback = null; // use none initially                                
                m_callback = new StreamFormatChangedCallback(this.FormatChangedNotify); // set internal callback                 
                RegisterCallback(this.m_callback); // register internal callback                
                this.m_sourceBufferSize = 4194304; //4 mb
                m_unmanagedSourceBuffer = (System.IntPtr)Unity.Collections.LowLevel.Unsafe.UnsafeUtility.Malloc(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<byte>() * m_sourceBufferSize,
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.AlignOf<int>(), Unity.Collections.Allocator.Persistent);
                /* wrap the unamanged source buffer memory in managed memory to provide spans over it */
                unsafe
                {
                    m_sourceArray = Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(m_unmanagedSourceBuffer.ToPointer(), (int)m_sourceBufferSize,
                        Unity.Collections.Allocator.Invalid);
                } 
                success = true;
            }
        }

        /// <summary>
        /// Constructor for rendering into renderer (not as a sprite)
        /// </summary>
        /// <param name="decoderId">The decoder id (0-255)</param>
        /// <param name="renderer">The renderer</param>
        /// <param name="success">True if initalize succeeded, false otherwise to destroy the instance.</param>
        public H264Decoder(byte decoderId, Renderer renderer, out bool success, DecoderConfiguration config = null)
        {
            Init(decoderId, out success, config);
            if (success)
            {
                this.m_renderer = renderer; // render only into the renderer
            }
        }

        /// <summary>
        /// Constructor for rendering via sprite (to render a runtime billboard towards camera) 
        /// </summary>
        /// <param name="decoderId">The decoder id (0-255)</param>
        /// <param name="spriteHolder">a gameobject that can be tracked in unity to render the runtime sprite as a billboard into it</param>
        /// <param name="success">True if initalize succeeded, false otherwise to destroy the instance.</param>
        public H264Decoder(byte decoderId, GameObject spriteHolder, out bool success, DecoderConfiguration config = null)
        {
            m_refreshTime = 0.5f; // update fps display 2 times per second
            Init(decoderId, out success, config);            
            if (success) // no fail before 
            {
                this.m_spriteholder = spriteHolder;                
                if (!this.m_spriteholder.TryGetComponent(out this.m_spriterenderer))                
                    this.m_spriterenderer = this.m_spriteholder.AddComponent<SpriteRenderer>();                
                m_spriterenderer.enabled = false; // initially hide the sprite, until the h264 format is received                                               
            }
        }

        /// <summary>
        /// Destroy batch textures and reset post processing stage rendering textures 
        /// </summary>
        internal void ResetRenderTexture()
        {
            if (this.m_renderer != null)
            {
                this.m_renderer.material.mainTexture = null;
            }
            if (this.m_spriteholder != null && this.m_spriterenderer != null)
            {
                GameObject.DestroyImmediate(this.m_spriterenderer.sprite);
                this.m_spriterenderer.sprite = null;
                this.m_spriterenderer.enabled = false;
            }
            if (this.m_frameTexture != null)
            {
                /* clear old texture */
                GameObject.DestroyImmediate(this.m_frameTexture);
                this.m_frameTexture = null;
            }
        }

        /// <summary>
        /// Registers the callback notification function to be called when the h264 video format changes (resolution changes mainly)<para/> 
        /// Note: ONLY ONE H264Decoder callback may be registered at once in the exclusive mode. Only when forwarding is flagged as true multiple callbacks can be registered.
        /// </summary>
        /// <param name="callback">Callback delegate that conforms to the H264Decoder StreamFormatChangedCallback prototype.</param>
        /// <param name="forwarding">Exclusivevly sets the callback only for this decoder! To use it on multiple decoder instances forwarding needs to be set to true!
        /// Note: Creating a forwarded callback means that a helper singleton will ensure that every decoder callback known to it will receive the callback notifications.
        /// </param>
        /// <returns>True if registering the callback succeeded, false otherwise.</returns>
        internal bool RegisterCallback(StreamFormatChangedCallback callback, bool forwarding = false)
        {
            Debug.Log("Registering callback!");
            if (this.m_initFine == false)
            {
                Debug.LogError("H264Decoder: Initalization failed! Create a new Decoder Instance to set a new callback!");
                return false;
            }
            if (this.m_hasCallback == true)
            {
                Debug.LogError("H264Decoder: Callback has already been registered! Create a new Decoder Instance to set a new callback!");
                return false;
            }

            if (forwarding)
            {
                if (!H264Decoder_registerCallbackImpl(m_decoderId, callback))
                {
                    Debug.LogError("H264Decoder: registering forwarding callback failed!");
                    return false;
                }
            }
            else
            {
                H264Decoder.InternalCallbackHelper.Instance.m_callbackDictionary[this.m_decoderId] = callback;
                if (!H264Decoder_registerCallbackImpl(m_decoderId, m_internalCallback))
                {
                    Debug.LogError("H264Decoder: registering internal callback failed!");
                    return false;
                }
            }
            m_hasCallback = true;
            return true;
        }

        /// <summary>
        /// Gets the source input buffer (buffer that refers to the original unamanged byte source buffer that links/borows to the native decoder).<para />
        /// This buffer can then be copied with native memcpy operation directly into the native decoder buffer and committed via <see cref="CommitFrame" />.<para />
        /// We do not setup the own buffer that are sourced from the deocoder because it is necessary to <br />
        /// (A) CHANGE buffer size on RUNTIME TO HANDLE MULTIPLE RESOLUTIONS <br />
        /// (B) GIVE direct access to the NATIVE buffer that holds the H264 encoded frames
        /// </summary>
        /// <param name="inputArray">Source unamanged byte array buffer that borrows memory from the native decoder</param>
        /// <param name="inputArraySize">The size of the source unamanaged buffer in native memory</param>
        /// <returns>True if copying the buffer succeeded, false otherwise.</returns>
        public bool GetInputBuffer(out NativeArray<byte> inputArray, out uint inputArraySize)
        {
            if (this.m_initFine == false)
            {
                Debug.LogError("H264Decoder: Initialization failed! Can't retrieve buffers! Create a new Decoder Instance and try again!");
                inputArray = new NativeArray<byte>(0, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                inputArraySize = 0;
                return false;
            }
            inputArray = this.m_sourceArray;
            inputArraySize = this.m_sourceBufferSize;
            return true;
        }

        /// <summary>
        /// Commit the frame to decode back to the native H264 decoder.
        /// </summary>
        /// <param name="offset">Start of the frame</param>
        /// <param name="length">The length of raw H264 encoded data</param>
        /// <param name="pts">The timestamp of the H264 frame in milliseconds - if not set to 0, the framebuffer will be tracked with the pts/timestamp</param>
        /// <returns>True if committing the buffer succeeded, false otherwise.</returns>
        public bool CommitFrame(uint offset, uint length, uint pts = 0)
        {
            if (this.m_initFine == false)
            {
                Debug.LogError("H264Decoder: Initalization failed! Create a new Decoder Instance and try again!");
                return false;
            }
            if (H264Decoder_commitFrameImpl(m_decoderId, m_unmanagedSourceBuffer, m_sourceBufferSize, offset, length, pts) == false)
            {
                Debug.LogError("H264Decoder: Committing frame to decoder failed!");
                return false;                
            }
            return true;
        }

        /// <summary>
        /// Asynchronous native OpenGL rendering or DirectX rendering event handler that decodes again the latest h264 frame buffer when being fired. 
        /// A texture buffer sampling for the gpu must be setup before this event handler will do its job!<para />
        /// Method must be called once per frame in order to process the last commited h264 raw frame!
        /// </summary>
        public void HandleUpdate()
        {          
            if (m_running)
                GL.IssuePluginEvent(H264Decoder_nativeRenderEventFuncImpl(), 1);

            /* count fps */
            if (this.m_timeCounter < this.m_refreshTime)
            {
                this.m_timeCounter += Time.deltaTime;
                this.m_frameCounter++;
            }
            else
            {
                this.m_lastFramerate = (this.m_frameCounter) / this.m_timeCounter;
                this.m_frameCounter = 0;
                this.m_timeCounter = 0.0f;
            }
            this.m_updateFpsText?.Invoke(this.m_lastFramerate + " fps");
        }
    }
}
