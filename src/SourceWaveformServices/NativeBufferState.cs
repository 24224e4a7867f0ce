/*
 * Wraps a fixed 152-byte native block whose static helpers take raw pointers and hand copying and
 * releasing to Module1.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The layout size is fixed at 152 bytes so sizeof matches the native block, though only the first
/// 8 bytes are named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 152)]
internal struct NativeBufferState
{
    private long blockData;

    public static unsafe void CopyFrom(NativeBufferState* target, NativeBufferState* source)
    {
        Module1.CopyBufferState(target, source);
    }

    public static unsafe void ReleaseBlock(NativeBufferState* block)
    {
        Module1.ReleaseBufferState(block);
    }
}
