/*
 * Build tool, no part of Setup.exe: bundles every file below a payload folder, keyed by its path
 * relative to that folder, in the layout Lzms.Unbundle reads, compresses the bundle with the
 * Windows Compression API's LZMS compressor and writes the result.
 * Usage: Pack.exe PAYLOAD_FOLDER OUTPUT_FILE
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

static class Pack {
    const uint COMPRESS_ALGORITHM_LZMS = 5;
    [DllImport("cabinet.dll", SetLastError = true)]
    static extern bool CreateCompressor(uint algorithm, IntPtr allocationRoutines, out IntPtr handle);
    [DllImport("cabinet.dll", SetLastError = true)]
    static extern bool Compress(IntPtr handle, byte[] data, UIntPtr dataSize, byte[] buffer, UIntPtr bufferSize, out UIntPtr size);
    [DllImport("cabinet.dll")]
    static extern bool CloseCompressor(IntPtr handle);

    static int Main(string[] args) {
        if (args.Length != 2) { Console.Error.WriteLine("Usage: Pack.exe PAYLOAD_FOLDER OUTPUT_FILE"); return 2; }
        string root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string[] all = Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        MemoryStream ms = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true)) {
            w.Write(all.Length);
            foreach (string f in all) {
                byte[] d = File.ReadAllBytes(f);
                w.Write(f.Substring(root.Length + 1));
                w.Write(d.Length);
                w.Write(d);
            }
        }
        byte[] bundle = ms.ToArray();
        IntPtr h;
        UIntPtr size;
        if (!CreateCompressor(COMPRESS_ALGORITHM_LZMS, IntPtr.Zero, out h)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            // The first call has no output buffer and only learns the largest size the result can
            // take.
            Compress(h, bundle, (UIntPtr)bundle.Length, null, UIntPtr.Zero, out size);
            byte[] packed = new byte[(long)size.ToUInt64()];
            if (!Compress(h, bundle, (UIntPtr)bundle.Length, packed, (UIntPtr)packed.Length, out size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
            using (FileStream o = File.Create(args[1])) o.Write(packed, 0, (int)size.ToUInt64());
        }
        finally { CloseCompressor(h); }
        Console.WriteLine("Packed " + all.Length + " files, " + bundle.Length + " bytes into " + size + ".");
        return 0;
    }
}
