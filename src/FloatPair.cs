/*
 * Copies float pairs to and from byte arrays by viewing the pair arrays as raw bytes.
 */
using System;
using System.Runtime.InteropServices;

internal struct FloatPair
{
   public float X;
   public float Y;
}

internal partial class FileDataStore
{
   // Offsets and count are in bytes.
   private static void CopySamplesToBytes(FloatPair[] source, int sourceOffset, byte[] target, int targetOffset, int count)
   {
      // Each pair is 8 bytes, so offset 16 starts at the third pair; a range running past either
      // array throws.
      MemoryMarshal.AsBytes(source.AsSpan()).Slice(sourceOffset, count).CopyTo(target.AsSpan(targetOffset));
   }

   private static void CopyBytesToSamples(byte[] source, int sourceOffset, FloatPair[] target, int targetOffset, int count)
   {
      source.AsSpan(sourceOffset, count).CopyTo(MemoryMarshal.AsBytes(target.AsSpan()).Slice(targetOffset));
   }
}
