/*
 * Hands out typed references, spans or byte offsets into a single pinned managed byte array. Each
 * allocation goes through AllocateBytes, and its bytes are reinterpreted as the requested struct,
 * sized with Marshal.SizeOf. The offset variants return currentSize as it stood before the call,
 * for later lookup through GetAtOffset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public partial struct MemoryArena
{
    private nint currentSize;
    private nint maxSize;
    private byte[] buffer;
    private GCHandle handle;

    /// <summary>
    /// Rounds up to a multiple of alignment, which must be a power of two: Align(13, 8) is (13 + 7)
    /// &amp; ~7 = 16.
    /// </summary>
    static public nint Align(nint value, nint alignment)
    {
        return (value + alignment - 1) & ~(alignment - 1);
    }
    public MemoryArena(nint maxSize)
    {
        this.currentSize = 0;
        this.maxSize = maxSize;
        this.buffer = new byte[maxSize];
        // Pinning keeps the array at a fixed address until Dispose frees the handle.
        this.handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    }
    public ref T Allocate<T>() where T: struct
    {
        return ref Unsafe.As<byte, T>(ref AllocateBytes(Marshal.SizeOf<T>()));
    }

    public Span<T> AllocateArray<T>(nint count) where T : struct
    {
        return MemoryMarshal.CreateSpan(ref Unsafe.As<byte, T>(ref AllocateBytes(Marshal.SizeOf<T>() * count)), (int)count);
    }

    public nint AllocateOffset<T>() where T : struct
    {
        var offset = this.currentSize;
        Allocate<T>();
        return offset;
    }

    public nint AllocateArrayOffset<T>(nint count) where T : struct
    {
        var offset = this.currentSize;
        AllocateArray<T>(count);
        return offset;
    }

    public ref T GetAtOffset<T>(nint baseOffset, nint arrayOffset = 0) where T : struct
    {
        ref var bytes = ref buffer[0];
        // The byte position is baseOffset plus arrayOffset elements of T: base 16, index 2 and an
        // 8-byte T give byte 32.
        ref var element_bytes = ref Unsafe.Add<byte>(ref bytes, baseOffset + arrayOffset * Marshal.SizeOf<T>());
        return ref Unsafe.As<byte, T>(ref element_bytes);
    }

    // Clear contents of entire arena
    public void Clear()
    {
        // Only the size counter is rewound; the buffer bytes are not zeroed.
        currentSize = 0;
    }

    // Free 
    public void Dispose()
    {
        this.handle.Free();
    }
}
