using System;

public partial struct MemoryArena
{
    // Every allocation is rounded up to this, so each offset handed out stays a multiple of it.
    public const int Alignment = 16;

    public ref byte AllocateBytes(nint size)
    {
        var alignedSize = Align(size, Alignment);
        if (currentSize + alignedSize > maxSize)
        {
            throw new InvalidOperationException($"MemoryArena is full: {alignedSize} bytes asked, {maxSize - currentSize} of {maxSize} left.");
        }

        var offset = currentSize;
        currentSize += alignedSize;
        return ref buffer[offset];
    }
}
