// Stand-in for the COM stream (UCOMIStream) a frame hands the DTM for import and export: a stream over a file.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Hosts
{
#pragma warning disable 618
    public class FileComStream : UCOMIStream
    {
        private readonly string path;
        private long position;

        public FileComStream(string path)
        {
            this.path = path;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            int count = (int)Math.Max(0, Math.Min(cb, data.Length - position));
            Array.Copy(data, position, pv, 0, count);
            position += count;
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, count);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            using (System.IO.FileStream file = new System.IO.FileStream(path, position == 0 ? FileMode.Create : FileMode.Open))
            {
                file.Position = position;
                file.Write(pv, 0, cb);
            }
            position += cb;
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG { cbSize = File.Exists(path) ? new FileInfo(path).Length : 0, type = 2 };
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // Origin 2 (from the end) acts as 1 (current) here, and plibNewPosition is never
            // written, unlike IStream::Seek.
            position = dwOrigin == 0 ? dlibMove : position + dlibMove;
        }

        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) { }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
        /// <summary>
        /// The clone starts at offset 0, not at this stream's seek position as IStream::Clone does.
        /// </summary>
        public void Clone(out UCOMIStream ppstm) { ppstm = new FileComStream(path); }
    }
#pragma warning restore 618
}
