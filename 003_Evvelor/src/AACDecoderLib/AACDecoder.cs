/*
 * Wraps a native AAC decoder, addressed by a one-byte decoder id, behind a managed object that
 * owns a 1 MiB input buffer and routes native format-change notifications back to managed code.
 * The constructor starts the native decoder, registers a callback and allocates the buffer.
 * Callers then repeatedly take the buffer from GetInputBuffer, write a frame into it and pass its
 * offset, length and pts to CommitFrame. Notifications come through one static delegate that looks
 * up the per-id managed callback in a process-wide dictionary. Dispose unregisters the callback,
 * stops the decoder, frees the buffer and removes the dictionary entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using AOT;
using Evvelor.H264DecoderLib.Utils;

namespace Evvelor.AACDecoderLib
{
    public sealed class AACDecoder : IDisposable
    {

        /// <summary>
        /// Process-wide singleton mapping decoder id to managed callback; Lazy&lt;T&gt; with the
        /// default mode creates it once even under concurrent first access. Ids are bytes, so at
        /// most 256 entries can exist, and registering an id again replaces its entry.
        /// </summary>
        internal sealed class InternalCallbackHelper
        {
            static readonly Lazy<InternalCallbackHelper> lazy = new Lazy<InternalCallbackHelper>(() => new InternalCallbackHelper()); //'instance' is a static property that's used to access the singleton

            internal Dictionary<byte, Evvelor.AACDecoderLib.AACDecoder.StreamFormatChangedCallback> m_callbackDictionary;
            public static Evvelor.AACDecoderLib.AACDecoder.InternalCallbackHelper Instance
            {
                get
                {
                    return lazy.Value;
                }
            }
            
            InternalCallbackHelper() //Constructor is 'private'
            {
                this.m_callbackDictionary = new Dictionary<byte, Evvelor.AACDecoderLib.AACDecoder.StreamFormatChangedCallback>();
            }

            /// <summary>
            /// Clears the entries of every decoder, not only one instance.
            /// </summary>
            public void Reset()
            {
                this.m_callbackDictionary?.Clear();
            }
        }

        /// <summary>
        /// Native code calls this with Cdecl; the message arrives as a wide-character string and
        /// the decoder id by reference, so the native side tells which decoder is reporting.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void StreamFormatChangedCallback(ref byte decoderId, [MarshalAs(UnmanagedType.LPWStr)] String msg);

        const string NativeLibraryName = "aacdecoder";
        
         /// <summary>
         /// Returns false when the native decoder for this id can't be started; the constructor
         /// then leaves the instance unusable.
         /// </summary>
         [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AACDecoder_start")]
        internal extern static bool AACDecoder_startImpl(byte decoderId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AACDecoder_registerCallback")]
        internal extern static bool AACDecoder_registerCallbackImpl(byte decoderId, [MarshalAs(UnmanagedType.FunctionPtr)]StreamFormatChangedCallback callback);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AACDecoder_unregisterCallback")]
        internal extern static bool AACDecoder_unregisterCallbackImpl(byte decoderId);

        /// <summary>
        /// Receives the base pointer and total size of the shared input buffer, plus the offset and
        /// length of the frame inside it.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AACDecoder_commitFrame")]
        internal extern static bool AACDecoder_commitFrameImpl(byte decoderId, IntPtr srcbuf, UInt32 rawbytessize, UInt32 offset, UInt32 length, UInt32 pts);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AACDecoder_stop")]
        internal extern static void AACDecoder_stopImpl(byte decoderId);


        internal bool m_hasCallback;
        internal AACDecoder.StreamFormatChangedCallback m_callback;
        /// <summary>
        /// One static delegate serves all instances, so native code always gets the same function
        /// pointer and the decoder id selects the target.
        /// </summary>
        internal static readonly StreamFormatChangedCallback m_internalCallback = InternalCallbackDelegate; // kept alive while native code holds it
        
        /// <summary>
        /// Set only after the native start succeeds; every public operation checks it first.
        /// </summary>
        internal bool m_initFine;
        /// <summary>
        /// View over m_unmanagedSourceBuffer created with Allocator.None, so it owns no memory; the
        /// block is released in Dispose.
        /// </summary>
        internal NativeArray<byte> m_sourceArray;

        internal IntPtr m_unmanagedSourceBuffer;
        /// <summary>
        /// Non-zero only while the buffer is allocated; Dispose uses it to decide whether to free.
        /// </summary>
        internal UInt32 m_sourceBufferSize;

        internal bool m_running;

        internal byte m_decoderId;

        /// <summary>
        /// May be called from a native thread, so the log call is queued to the Unity main-thread
        /// dispatcher rather than run here.
        /// </summary>
        internal void FormatChangedNotify(ref byte decoderId, String msg)
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => UnityEngine.Debug.Log("AACDecoder: Format change message received! "+msg));
        }

        /// <summary>
        /// On native start failure, success stays false, no buffer is allocated and m_initFine
        /// stays false, so the other methods refuse to work.
        /// </summary>
        public unsafe AACDecoder(byte decoderId, out bool success)
        {
            m_decoderId = decoderId;
            m_initFine = false;
            success = false;
            m_sourceBufferSize = 0;
            m_hasCallback = false;

            if (!AACDecoder_startImpl(this.m_decoderId))
            {
                UnityEngine.Debug.LogError("AACDecoder: initializing failed! Create a new instance to try again!");
                return;
            }

            m_initFine = true;

            // The field holds the delegate so it stays reachable; RegisterCallback's return value
            // isn't checked.
            m_callback = new StreamFormatChangedCallback(FormatChangedNotify);
            this.RegisterCallback(m_callback);
            

            // 1024 * 1024 = 1,048,576 bytes, allocated with int alignment from the persistent
            // allocator.
            m_sourceBufferSize = 1024 * 1024;                        
            m_unmanagedSourceBuffer = (IntPtr)UnsafeUtility.Malloc(UnsafeUtility.SizeOf<byte>() * m_sourceBufferSize, UnsafeUtility.AlignOf<int>(), Unity.Collections.Allocator.Persistent);
            m_sourceArray = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(m_unmanagedSourceBuffer.ToPointer(), (int)m_sourceBufferSize, Allocator.None);

            success = true;
        }

        /// <summary>
        /// Only one registration per instance. With forwarding the caller's delegate goes to native
        /// code directly; otherwise it is stored under this id and the shared static delegate is
        /// registered. The dictionary entry is written before the native call, so it stays in place
        /// if that call fails.
        /// </summary>
        public bool RegisterCallback(StreamFormatChangedCallback callback, bool forwarding = false)
        {
            UnityEngine.Debug.Log("Registering callback!");

            if (!m_initFine)
            {
                UnityEngine.Debug.LogError("AACDecoder: Initalization failed! Create a new Decoder Instance to set a new callback!");
                return false;
            }

            if (m_hasCallback)
            {
                UnityEngine.Debug.LogError("AACDecoder: Callback has already been registered! Create a new Decoder Instance to set a new callback!");
                return false;

            }

            if (forwarding)
            {
                if (!AACDecoder_registerCallbackImpl(this.m_decoderId, callback))
                {
                    UnityEngine.Debug.LogError("AACDecoder: registering forwarding callback failed!");
                    return false;
                }
            }
            else
            {
                InternalCallbackHelper.Instance.m_callbackDictionary[this.m_decoderId] = callback;

                if (!AACDecoder_registerCallbackImpl(this.m_decoderId, m_internalCallback))
                {
                    UnityEngine.Debug.LogError("AACDecoder: registering internal callback failed!");
                    return false;
                }
            }

            m_hasCallback = true;
            return true;
           
        }

        /// <summary>
        /// Marked for AOT platforms that require static callbacks. An id without a dictionary entry
        /// makes the indexer throw KeyNotFoundException.
        /// </summary>
        [MonoPInvokeCallback(typeof(StreamFormatChangedCallback))]
        internal static void InternalCallbackDelegate(ref byte decoderId, [MarshalAs(UnmanagedType.LPWStr)] String msg)
        {
            InternalCallbackHelper.Instance.m_callbackDictionary[decoderId](ref decoderId, msg);
        }

        /// <summary>
        /// Always hands out the same buffer; on failure it returns a new zero-length persistent
        /// array and size 0.
        /// </summary>
        public bool GetInputBuffer(out NativeArray<byte> inputArray, out UInt32 inputArraySize)
        {
            if (!m_initFine)
            {
                UnityEngine.Debug.LogError("AACDecoder: Initialization failed! Can't retrieve buffers! Create a new Decoder Instance and try again!");
                inputArray = new NativeArray<byte>(0, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                inputArraySize = 0;
                return false;

            }

            inputArray = m_sourceArray;
            inputArraySize = m_sourceBufferSize;
            return true;
        }
        

        /// <summary>
        /// The frame must already be written into the input buffer at offset..offset+length; the
        /// full buffer size goes along with it.
        /// </summary>
        public bool CommitFrame(UInt32 offset, UInt32 length, UInt32 pts)
        {
            if (!m_initFine)
            {
                UnityEngine.Debug.LogError("AACDecoder: Initalization failed! Create a new Decoder Instance and try again!");
                return false;

            }

            if (!AACDecoder_commitFrameImpl(this.m_decoderId, this.m_unmanagedSourceBuffer, this.m_sourceBufferSize, offset, length, pts))
            {
                UnityEngine.Debug.LogError("AACDecoder: Committing frame to decoder failed!");
                return false;
            }

            return true;
        }
                
        /// <summary>
        /// The native callback is unregistered before the native decoder is stopped. Zeroing the
        /// size first means a second Dispose won't free the block again.
        /// </summary>
        public unsafe void Dispose()
        {

            m_running = false;

            AACDecoder_unregisterCallbackImpl(this.m_decoderId);
            
            AACDecoder_stopImpl(this.m_decoderId);
            
            if (this.m_sourceBufferSize > 0)
            {
                this.m_sourceBufferSize = 0;
                UnsafeUtility.Free(this.m_unmanagedSourceBuffer.ToPointer(), Allocator.Persistent);
            }

            this.m_callback = null;
            InternalCallbackHelper.Instance.m_callbackDictionary.Remove(this.m_decoderId);

        }
        

        public void HandleUpdate()
        {

        }
    }
}
