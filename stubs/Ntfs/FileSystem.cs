/*
 * STAND-IN for the NTFS alternate data streams package, compiled into the client in its place
 * when it is not built on Windows. A stream named N of a file is kept with that file as the Linux
 * extended attribute user.N, through libc's getxattr and setxattr. Only the members the client
 * calls are here.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Trinet.Core.IO.Ntfs
{
    public static class FileSystem
    {
        public static bool AlternateDataStreamExists(this FileSystemInfo file, string streamName)
        {
            return AlternateDataStreamInfo.getxattr(file.FullName, "user." + streamName, null, UIntPtr.Zero).ToInt64() >= 0;
        }

        public static AlternateDataStreamInfo GetAlternateDataStream(this FileSystemInfo file, string streamName)
        {
            return new AlternateDataStreamInfo(file.FullName, "user." + streamName);
        }
    }

    public sealed class AlternateDataStreamInfo
    {
        private readonly string _filePath;
        private readonly string _attributeName;

        internal AlternateDataStreamInfo(string filePath, string attributeName)
        {
            _filePath = filePath;
            _attributeName = attributeName;
        }

        public Stream OpenRead()
        {
            return new MemoryStream(ReadAll(), false);
        }

        public Stream OpenWrite()
        {
            return new AttributeWriteStream(this);
        }

        // Two streams are equal when they hold the same bytes.
        public override bool Equals(object obj)
        {
            var other = obj as AlternateDataStreamInfo;
            return other != null && ReadAll().SequenceEqual(other.ReadAll());
        }

        public override int GetHashCode()
        {
            return _attributeName.GetHashCode();
        }

        private byte[] ReadAll()
        {
            long size = getxattr(_filePath, _attributeName, null, UIntPtr.Zero).ToInt64();
            if (size < 0)
                throw new FileNotFoundException("No stream " + _attributeName, _filePath);
            var data = new byte[size];
            getxattr(_filePath, _attributeName, data, (UIntPtr)data.Length);
            return data;
        }

        private sealed class AttributeWriteStream : MemoryStream
        {
            private readonly AlternateDataStreamInfo _owner;

            public AttributeWriteStream(AlternateDataStreamInfo owner)
            {
                _owner = owner;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && CanRead)
                {
                    var data = ToArray();
                    if (setxattr(_owner._filePath, _owner._attributeName, data, (UIntPtr)data.Length, 0) != 0)
                        throw new IOException("Cannot write stream " + _owner._attributeName + " of " + _owner._filePath + ", errno " + Marshal.GetLastWin32Error());
                }
                base.Dispose(disposing);
            }
        }

        [DllImport("libc", SetLastError = true)]
        internal static extern IntPtr getxattr(string path, string name, byte[] value, UIntPtr size);

        [DllImport("libc", SetLastError = true)]
        private static extern int setxattr(string path, string name, byte[] value, UIntPtr size, int flags);
    }
}
