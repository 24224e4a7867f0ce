using System;
using System.Runtime.InteropServices;

/// <summary>
/// Must keep the same values as AcclLicenseType, because ExplorerInitialize casts one to the other.
/// </summary>
internal enum NativeLicenseType {
  NodeLockOnlyLicense = 1,
  NodeLockFloatingLicense = 2
}

// Holds the GCHandle of a SourceWfmExplorerEx handed to a native caller.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ExplorerHandle {
  private long value;
}

internal partial class Module1 {
  internal static sbyte waveformPackDigit;
  /// <summary>
  /// uint.MaxValue marks a lock state never set; see IsLockStateUndefined.
  /// </summary>
  internal static uint lockState = uint.MaxValue;

  /// <summary>
  /// Zero is the empty handle and gives null. Any other value must come from GCHandle.ToIntPtr and
  /// must not have been freed yet.
  /// </summary>
  internal static SourceWaveformServices.SourceWfmExplorerEx GetExplorerEx(long value) {
    if (value == 0) {
      return null;
    }

    return GCHandle.FromIntPtr((IntPtr) value).Target as SourceWaveformServices.SourceWfmExplorerEx;
  }

  /// <summary>
  /// Disposes the explorer, frees its GCHandle and zeroes the handle. A second release of the same
  /// handle then does nothing.
  /// </summary>
  internal static unsafe void ReleaseExplorerEx(ExplorerHandle* handle) {
    long value = *(long*) handle;
    if (value != 0) {
      GCHandle explorer = GCHandle.FromIntPtr((IntPtr) value);
      ((IDisposable) explorer.Target).Dispose();
      explorer.Free();
      *(long*) handle = 0;
    }
  }

  /// <summary>
  /// AllocHGlobal memory is not cleared, and must be returned through FreeMemory.
  /// </summary>
  internal static unsafe void* AllocateMemory(ulong size) {
    return (void*) Marshal.AllocHGlobal((IntPtr) (long) size);
  }

  internal static unsafe void FreeMemory(void* memory) {
    Marshal.FreeHGlobal((IntPtr) memory);
  }

  internal static unsafe void FreeNative(void* memory) {
    FreeMemory(memory);
  }

  // Empties a text buffer: its bytes from keptLength on are cleared.
  internal static unsafe void TidyBuffer<T>(T* buffer, [MarshalAs(UnmanagedType.U1)] bool clear, ulong keptLength) where T : unmanaged {
    if (clear) {
      new Span<byte>((byte*) buffer + keptLength, sizeof(T) - (int) keptLength).Clear();
    }
  }

  // The text held in the buffer, up to its first NUL.
  internal static unsafe string ToManagedString(NativeHandleBuffer* buffer) {
    // Reads the whole struct as UTF-16 chars; a buffer with no NUL yields all of them.
    string text = Marshal.PtrToStringUni((IntPtr) buffer, sizeof(NativeHandleBuffer) / sizeof(char));
    int end = text.IndexOf('\0');
    return end < 0 ? text : text.Substring(0, end);
  }

  internal static unsafe void CopyBufferState(NativeBufferState* target, NativeBufferState* source) {
    Buffer.MemoryCopy(source, target, sizeof(NativeBufferState), sizeof(NativeBufferState));
  }

  internal static unsafe void ReleaseBufferState(NativeBufferState* block) {
    new Span<byte>(block, sizeof(NativeBufferState)).Clear();
  }

  internal static unsafe void CopyDescriptor(NativeDescriptor* target, NativeDescriptor* source) {
    Buffer.MemoryCopy(source, target, sizeof(NativeDescriptor), sizeof(NativeDescriptor));
  }

  internal static unsafe void ReleaseDescriptor(NativeDescriptor* record) {
    new Span<byte>(record, sizeof(NativeDescriptor)).Clear();
  }
}
