/*
 * Static helpers for XOR-masking array contents, parsing numbers with the invariant culture,
 * creating directories and converting a native buffer to a managed string.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

internal class Utility
{
   public static unsafe string PtrToString(NativeHandleBuffer* buffer)
   {
      return Module1.ToManagedString(buffer);
   }

   public static void XorArray(Array data, string key)
   {
      if (data.Length == 0)
      {
         return;
      }
      int sum = 0;
      for (int i = 0; i < key.Length; i++)
      {
         sum = sum + key[i];
      }
      // The key byte is the sum of the key's characters modulo 256: "AB" gives 65 + 66 = 131.
      // XORing a second time restores the data.
      int xorKey = sum & 255;
      // Element size comes from the first element, so all elements must share one blittable size,
      // and Buffer.BlockCopy also requires a primitive array.
      int elementSize = Marshal.SizeOf(data.GetValue(0));
      int totalBytes = data.Length * elementSize;
      // Works in chunks of at most 102400 bytes and shrinks the last one to the remainder, so
      // 250000 bytes run as 102400, 102400 and 45200.
      byte[] buffer = new byte[Math.Min(102400, totalBytes)];
      int offset = 0;
      while (offset < totalBytes)
      {
         int remaining = totalBytes - offset;
         if (remaining < buffer.Length)
         {
            buffer = new byte[remaining];
         }
         Buffer.BlockCopy(data, offset, buffer, 0, buffer.Length);
         for (int j = 0; j < buffer.Length; j++)
         {
            buffer[j] = (byte)(buffer[j] ^ (byte)xorKey);
         }
         Buffer.BlockCopy(buffer, 0, data, offset, buffer.Length);
         offset = offset + buffer.Length;
      }
   }

   public static bool TryParseDouble(string text, ref double value)
   {
      // Uses the invariant culture and allows thousands separators, so "1,234.5" parses as 1234.5.
      return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out value);
   }

   public static bool TryParseInt(string text, ref int value)
   {
      return int.TryParse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out value);
   }

   public static void EnsureDirectory(string path)
   {
      if (string.IsNullOrEmpty(path))
      {
         return;
      }
      path = path.Replace('/', Path.DirectorySeparatorChar);
      // A bare separator or a drive such as "C:" needs nothing created.
      if (path == Path.DirectorySeparatorChar.ToString() || path.EndsWith(":", StringComparison.Ordinal))
      {
         return;
      }
      try
      {
         string fullPath = Path.GetFullPath(path).TrimEnd(new char[] { Path.DirectorySeparatorChar });
         if (Directory.Exists(fullPath))
         {
            return;
         }
         int index = fullPath.LastIndexOf(Path.DirectorySeparatorChar);
         // When the only separator is at index 0, as in "/data" on Unix, nothing is created.
         if (index > 0)
         {
            string parent = fullPath.Substring(0, index);
            if (!Directory.Exists(parent))
            {
               Directory.CreateDirectory(parent);
            }
            Directory.CreateDirectory(path);
         }
      }
      catch (IOException ex)
      {
         // Only an IOException is traced; other failures propagate to the caller.
         Trace.WriteLine(ex.Message);
      }
   }
}
