/*
 * Keeps float-pair samples or raw bytes in a scratch file under the system temp folder, in a
 * subfolder named after the executing assembly and then in one folder per process id. When the key
 * is nonzero, every byte written is XORed with the key's low byte and every byte read is XORed
 * back. Writes and reads share one FileStream and its current position, and the At readers seek
 * first. WriteSamples also tracks the largest absolute sample value seen, and Dispose deletes the
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal partial class FileDataStore : IDisposable
{
   private string filePath;
   /// <summary>
   /// Only the low 8 bits take part in the XOR; zero turns masking off.
   /// </summary>
   private int xorKey;
   private FileStream stream;
   /// <summary>
   /// Reused between calls and reallocated only when the needed size changes.
   /// </summary>
   private byte[] writeBuffer;
   private byte[] readBuffer;
   /// <summary>
   /// Largest absolute X or Y written so far across all WriteSamples calls; never negative.
   /// </summary>
   private float maxAbs;

   public FileDataStore(string name, int key)
   {
      if (name == null)
      {
         throw new ArgumentNullException("name");
      }
      xorKey = key;
      filePath = GetFilePath(name);
      writeBuffer = new byte[0];
      readBuffer = new byte[0];
      maxAbs = 0f;
   }

   public static string GetFilePath(string name)
   {
      string folder = GetProcessFolder();
      if (!Directory.Exists(folder))
      {
         Utility.EnsureDirectory(folder);
      }
      return Path.Combine(folder, name);
   }

   public static string GetAppTempFolder()
   {
      Assembly assembly = Assembly.GetExecutingAssembly();
      return Path.Combine(Path.GetTempPath(), assembly.GetName().Name);
   }

   public static string GetProcessFolder()
   {
      // For process id 4120 the folder is the temp path, then the assembly name, then pid_4120,
      // which keeps concurrent processes apart.
      int processId = Process.GetCurrentProcess().Id;
      return Path.Combine(GetAppTempFolder(), "pid" + "_" + processId);
   }

   public void CloseFile()
   {
      this.FlushAndClose();
   }

   public void FlushAndClose()
   {
      if (stream != null)
      {
         stream.Flush();
         stream.Close();
         stream = null;
      }
   }

   public void WriteSamples(FloatPair[] data)
   {
      if (data == null)
      {
         throw new ArgumentNullException("data");
      }
      // Each FloatPair takes 8 bytes, so 100 pairs need 800.
      int byteCount = data.Length << 3;
      if (writeBuffer.Length != byteCount)
      {
         writeBuffer = new byte[byteCount];
      }
      this.OpenFile();
      // Starting both at zero keeps maxAbs non-negative; a batch holding (-3, 2) gives max 2 and
      // min -3, which raises maxAbs to at least 3.
      float max = 0f;
      float min = 0f;
      for (int i = 0; i < data.Length; i++)
      {
         float x = data[i].X;
         if (x > max)
         {
            max = x;
         }
         if (x < min)
         {
            min = x;
         }
         float y = data[i].Y;
         if (y > max)
         {
            max = y;
         }
         if (y < min)
         {
            min = y;
         }
      }
      maxAbs = Math.Max(maxAbs, Math.Max(max, -min));
      CopySamplesToBytes(data, 0, writeBuffer, 0, writeBuffer.Length);
      // With a key, WriteData XORs writeBuffer in place, because its length already matches.
      this.WriteData(writeBuffer);
   }

   public void WriteBytes(byte[] data)
   {
      if (data == null)
      {
         throw new ArgumentNullException("data");
      }
      this.OpenFile();
      this.WriteData(data);
   }

   public float GetMaxAbs()
   {
      return maxAbs;
   }

   public void OpenFile()
   {
      if (stream == null)
      {
         // OpenOrCreate starts at position 0, so the first write overwrites from the start of the
         // file and later writes follow on.
         stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
      }
   }

   public void WriteData(byte[] data)
   {
      // The stream must already be open; WriteSamples and WriteBytes call OpenFile first.
      Debug.Assert(data != null);
      if (xorKey != 0)
      {
         if (writeBuffer.Length != data.Length)
         {
            writeBuffer = new byte[data.Length];
         }
         for (int i = 0; i < data.Length; i++)
         {
            writeBuffer[i] = (byte)(data[i] ^ (byte)xorKey);
         }
         stream.Write(writeBuffer, 0, writeBuffer.Length);
      }
      else
      {
         stream.Write(data, 0, data.Length);
      }
   }

   public long GetLength()
   {
      if (this.EnsureOpen())
      {
         return stream.Length;
      }
      return 0L;
   }

   public long GetSampleCount()
   {
      if (this.EnsureOpen())
      {
         // Counts whole samples only: 803 bytes give 100.
         return stream.Length >> 3;
      }
      return 0L;
   }

   public void ReadSamples(FloatPair[] data)
   {
      if (data == null)
      {
         throw new ArgumentNullException("data");
      }
      this.EnsureOpen();
      int byteCount = data.Length << 3;
      if (readBuffer.Length != byteCount)
      {
         readBuffer = new byte[byteCount];
      }
      this.ReadDecrypted(readBuffer, 0, readBuffer.Length);
      CopyBytesToSamples(readBuffer, 0, data, 0, readBuffer.Length);
   }

   public void ReadSamplesAt(int index, FloatPair[] data)
   {
      if (data == null)
      {
         throw new ArgumentNullException("data");
      }
      int byteCount = data.Length << 3;
      if (readBuffer.Length != byteCount)
      {
         readBuffer = new byte[byteCount];
      }
      this.EnsureOpen();
      // Seeks by whole samples, so sample index 5 starts at byte 40.
      stream.Position = (long)(index << 3);
      stream.Flush();
      this.ReadDecrypted(readBuffer, 0, readBuffer.Length);
      CopyBytesToSamples(readBuffer, 0, data, 0, readBuffer.Length);
   }

   public void ReadBytes(byte[] data)
   {
      if (data == null)
      {
         throw new ArgumentNullException("data");
      }
      this.EnsureOpen();
      this.ReadDecrypted(data, 0, data.Length);
   }

   public void ReadBytesAt(int offset, byte[] data)
   {
      if (data == null)
      {
         throw new ArgumentNullException("data");
      }
      this.EnsureOpen();
      stream.Position = (long)offset;
      this.ReadDecrypted(data, 0, data.Length);
   }

   public bool EnsureOpen()
   {
      // Unlike OpenFile, this never creates the file; a missing file returns false and leaves
      // stream as it was.
      if (File.Exists(filePath))
      {
         if (stream == null)
         {
            stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
         }
         return true;
      }
      return false;
   }

   public void Read(byte[] data)
   {
      this.ReadDecrypted(data, 0, data.Length);
   }

   public void ReadDecrypted(byte[] buffer, int offset, int count)
   {
      Debug.Assert(buffer != null);
      if (xorKey != 0)
      {
         // ReadExactly throws EndOfStreamException when fewer than count bytes remain; the bytes
         // are unmasked only after a full read.
         stream.ReadExactly(buffer, offset, count);
         int end = offset + count;
         for (int i = offset; i < end; i++)
         {
            buffer[i] = (byte)(buffer[i] ^ (byte)xorKey);
         }
      }
      else
      {
         stream.ReadExactly(buffer, offset, count);
      }
   }

   public void ReadInto(byte[] data)
   {
      this.ReadDecrypted(data, 0, data.Length);
   }

   private void Release()
   {
      this.Delete();
   }

   /// <summary>
   /// Deletes this store's file, then removes the other pid folders that sit beside the current
   /// one.
   /// </summary>
   private void DeleteStaleFolders()
   {
      this.Delete();
      try
      {
         DirectoryInfo current = new DirectoryInfo(GetProcessFolder());
         string[] folders = Directory.GetDirectories(GetAppTempFolder());
         for (int i = 0; i < folders.Length; i++)
         {
            string folder = folders[i];
            if (!new DirectoryInfo(folder).Name.Equals(current.Name, StringComparison.OrdinalIgnoreCase))
            {
               // A non-recursive Directory.Delete fails on non-empty folders, and the catch sits
               // outside the loop, so the first failure ends the sweep.
               Directory.Delete(folder);
            }
         }
      }
      catch (Exception)
      {
      }
   }

   public void Delete()
   {
      if (stream != null)
      {
         stream.Close();
      }
      try
      {
         if (File.Exists(filePath))
         {
            File.Delete(filePath);
         }
      }
      catch (Exception)
      {
      }
      // Cleared so the next OpenFile creates a fresh file.
      stream = null;
   }

   protected virtual void DisposeResources(bool disposing)
   {
      if (disposing)
      {
         this.Delete();
      }
      else
      {
         this.DeleteStaleFolders();
      }
   }

   public void Dispose()
   {
      this.DisposeResources(true);
      GC.SuppressFinalize(this);
   }
}
