// Stand-in of Unity's Unity.Collections (NativeArray, Allocator), its LowLevel.Unsafe utilities and
// AOT.MonoPInvokeCallbackAttribute: native memory through System.Runtime.InteropServices.NativeMemory.
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal T* buffer;
        internal int length;
        internal Allocator allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            this.buffer = (T*)UnsafeUtility.Malloc((long)length * sizeof(T), UnsafeUtility.AlignOf<T>(), allocator);
            this.length = length;
            this.allocator = allocator;
            if (options == NativeArrayOptions.ClearMemory) NativeMemory.Clear(this.buffer, (nuint)((long)length * sizeof(T)));
        }

        public int Length => this.length;

        private Span<T> Span => new Span<T>(this.buffer, this.length);

        public T this[int index]
        {
            get => this.Span[index];
            set => this.Span[index] = value;
        }

        public T[] ToArray() => this.Span.ToArray();

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) =>
            new Span<T>(src, srcIndex, length).CopyTo(dst.Span.Slice(dstIndex, length));

        public static void Copy(T[] src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);

        public void Dispose()
        {
            if (this.allocator > Allocator.None) UnsafeUtility.Free(this.buffer, this.allocator);
            this.buffer = null;
            this.length = 0;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        private struct AlignOfHelper<T> where T : struct
        {
            public byte dummy;
            public T data;
        }

        /// <summary>
        /// The allocator is ignored, so every allocation lasts until Free is called, whereas Unity
        /// reclaims Temp memory at the end of the frame.
        /// </summary>
        public static void* Malloc(long size, int alignment, Allocator allocator) => NativeMemory.AlignedAlloc((nuint)size, (nuint)alignment);

        public static void Free(void* memory, Allocator allocator) => NativeMemory.AlignedFree(memory);

        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

        public static int AlignOf<T>() where T : struct => SizeOf<AlignOfHelper<T>>() - SizeOf<T>();
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : unmanaged =>
            new NativeArray<T> { buffer = (T*)dataPointer, length = length, allocator = allocator };
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
