using System;
using System.IO;
using System.Reflection;

namespace BravoDex {
    // The 7z archive of the release files (modern\ and legacy\, each with WELVALIO-Fleet.exe),
    // carried inside Setup as the resource payload.7z, with its unpacked size in payload.size.
    // BravoDex.csproj puts both in when it is built with PayloadDir.
    sealed class Payload {
        static readonly byte[] Signature = { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C };
        const string Damaged = "The installer file is damaged. Download it again.";

        public long UnpackedBytes { get; private set; }
        long _length;

        public static Payload Open() {
            var asm = Assembly.GetExecutingAssembly();
            using (Stream archive = asm.GetManifestResourceStream("payload.7z"), size = asm.GetManifestResourceStream("payload.size")) {
                if (archive == null || size == null) throw new InvalidOperationException("The installer is incomplete (the WELVALIO Fleet files are missing from it). Download it again.");
                var p = new Payload { _length = archive.Length };
                long bytes;
                if (!long.TryParse(new StreamReader(size).ReadToEnd().Trim(), out bytes)) throw new InvalidOperationException(Damaged);
                p.UnpackedBytes = bytes;
                // A 7z archive starts with its signature, and its 32-byte start header gives the
                // offset and size of the closing header: the archive must be exactly that long.
                var head = new byte[32];
                if (archive.Read(head, 0, 32) != 32) throw new InvalidOperationException(Damaged);
                for (int i = 0; i < Signature.Length; i++) if (head[i] != Signature[i]) throw new InvalidOperationException(Damaged);
                if (32 + BitConverter.ToInt64(head, 12) + BitConverter.ToInt64(head, 20) != p._length) throw new InvalidOperationException(Damaged);
                return p;
            }
        }

        public void CopyArchiveTo(string path, Action<int> percent) {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.7z"))
            using (var output = File.Create(path)) {
                var buffer = new byte[1 << 16];
                long done = 0;
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    output.Write(buffer, 0, n);
                    done += n;
                    percent((int)(done * 100 / _length));
                }
            }
        }
    }
}
