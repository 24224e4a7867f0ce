/*
 * Opaque 32-byte native buffer that Utility.PtrToString converts to a managed string.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal unsafe struct NativeHandleBuffer
{
   private long storage;

   public static void Initialize(NativeHandleBuffer* buffer)
   {
      Module1.TidyBuffer(buffer, true, 0ul);
   }
}
