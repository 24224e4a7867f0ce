/*
 * Wraps a fixed 24-byte native record whose static helpers take raw pointers and hand copying and
 * releasing to Module1.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct NativeDescriptor
{
    private long recordData;

    public static unsafe void CopyFrom(NativeDescriptor* target, NativeDescriptor* source)
    {
        Module1.CopyDescriptor(target, source);
    }

    public static unsafe void ReleaseRecord(NativeDescriptor* record)
    {
        Module1.ReleaseDescriptor(record);
    }
}
