// Stand-in for the imaging library's stream and licensing types: an image stream is a plain .NET
// stream, opened on a file or on bytes in memory.
using System;
using System.IO;

namespace CoreIO
{
    public enum LicenseComponent
    {
        Twain
    }

    public sealed class ImageStream : IDisposable
    {
        internal readonly Stream BaseStream;

        private ImageStream(Stream stream)
        {
            BaseStream = stream;
        }

        public static ImageStream Open(string path, Options.StreamFileMode mode, Options.StreamAccess access, Options.StreamShare share)
        {
            return new ImageStream(new FileStream(path,
                mode == Options.StreamFileMode.Open ? FileMode.Open : FileMode.Create,
                access == Options.StreamAccess.Read ? FileAccess.Read : FileAccess.ReadWrite,
                FileShare.Read));
        }

        public static ImageStream FromBytes(byte[] bytes, int offset, int count, Options.StreamAccess access)
        {
            return new ImageStream(new MemoryStream(bytes, offset, count, access != Options.StreamAccess.Read));
        }

        /// <summary>Everything in the stream from the given position on.</summary>
        internal byte[] ReadAll(long position)
        {
            MemoryStream copy = new MemoryStream();
            BaseStream.Position = position;
            BaseStream.CopyTo(copy);
            return copy.ToArray();
        }

        /// <summary>Replaces the stream's content with the given bytes.</summary>
        internal void Replace(byte[] bytes)
        {
            BaseStream.SetLength(0);
            BaseStream.Write(bytes, 0, bytes.Length);
            BaseStream.Flush();
        }

        public void Dispose()
        {
            BaseStream.Dispose();
        }
    }
}

namespace CoreIO.Options
{
    public enum StreamFileMode
    {
        Open,
        Create
    }

    public enum StreamAccess
    {
        Read,
        ReadWrite
    }

    public enum StreamShare
    {
        Read
    }
}
