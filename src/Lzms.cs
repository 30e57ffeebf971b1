/*
 * Reads the embedded payload: Unpack undoes the Windows Compression API's LZMS buffer through
 * cabinet.dll, and Unbundle splits the result into its files. The bundle is the entry count, then
 * each entry's relative path, length and bytes, as BinaryWriter writes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

static class Lzms {
    const uint COMPRESS_ALGORITHM_LZMS = 5;
    [DllImport("cabinet.dll", SetLastError = true)]
    static extern bool CreateDecompressor(uint algorithm, IntPtr allocationRoutines, out IntPtr handle);
    [DllImport("cabinet.dll", SetLastError = true)]
    static extern bool Decompress(IntPtr handle, byte[] data, UIntPtr dataSize, byte[] buffer, UIntPtr bufferSize, out UIntPtr size);
    [DllImport("cabinet.dll")]
    static extern bool CloseDecompressor(IntPtr handle);

    /// <summary>
    /// The first Decompress call has no output buffer and only learns the size, so its failure is
    /// expected; the second must succeed.
    /// </summary>
    public static byte[] Unpack(byte[] packed) {
        IntPtr h;
        UIntPtr size;
        if (!CreateDecompressor(COMPRESS_ALGORITHM_LZMS, IntPtr.Zero, out h)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            Decompress(h, packed, (UIntPtr)packed.Length, null, UIntPtr.Zero, out size);
            byte[] b = new byte[(long)size.ToUInt64()];
            if (!Decompress(h, packed, (UIntPtr)packed.Length, b, (UIntPtr)b.Length, out size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return b;
        }
        finally { CloseDecompressor(h); }
    }

    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] bundle) {
        List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();
        using (BinaryReader r = new BinaryReader(new MemoryStream(bundle), Encoding.UTF8)) {
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++) {
                string path = r.ReadString();
                entries.Add(new KeyValuePair<string, byte[]>(path, r.ReadBytes(r.ReadInt32())));
            }
        }
        return entries;
    }
}
