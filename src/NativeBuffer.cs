/*
 * Opaque 32-byte native buffer; Initialize resets it through Module1.TidyBuffer.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal unsafe struct NativeBuffer
{
   private long storage;

   public static void Initialize(NativeBuffer* buffer)
   {
      Module1.TidyBuffer(buffer, true, 0ul);
   }
}
