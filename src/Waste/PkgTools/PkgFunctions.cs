using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Waste.PkgTools
{
    /// <summary>
    /// The kind of a package entry: the low nibble of its type byte in getAllFileInfo.
    /// </summary>
    public enum Xpq3FileType : byte
    {
        Raw = 0,
        Texture2D = 1,
        AssetBundle = 2,
    }

    /// <summary>
    /// The xpq3 package system. A package is a zip archive whose entry paths are the asset names
    /// (e.g. "update/clicfg"). An entry is Raw unless its zip comment says "Texture2D" or
    /// "AssetBundle"; an AssetBundle entry must be stored uncompressed so that it can be opened
    /// in place. Packages "in the app" are files of the data folder given to initPkgSystem.
    /// Handles are small numbers; buffers come from Marshal.AllocHGlobal and go back through
    /// destroyBuffer. Every call is safe from any thread.
    /// </summary>
    public static class PkgFunctions
    {
        private class Package
        {
            public String file;
            public FileStream stream;
            public ZipArchive zip;
            public ZipArchiveEntry[] entries;
            public Int64[] dataOffsets;
        }

        private static String mDataPath = String.Empty;
        private static Dictionary<Int32, Package> mPackages = new Dictionary<Int32, Package>();
        private static Int32 mNextHandle = 0;

        public static void initPkgSystem(String dataPath)
        {
            lock (mPackages)
                mDataPath = dataPath ?? String.Empty;
        }

        public static IntPtr openPkg(String file, out Int32 offset)
        {
            offset = 0;
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
                return IntPtr.Zero;

            FileStream fs = null;
            try
            {
                fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var zip = new ZipArchive(fs, ZipArchiveMode.Read, false);
                var pkg = new Package()
                {
                    file = file,
                    stream = fs,
                    zip = zip,
                    entries = new List<ZipArchiveEntry>(zip.Entries).ToArray(),
                };
                lock (mPackages)
                {
                    Int32 h = ++mNextHandle;
                    mPackages[h] = pkg;
                    return new IntPtr(h);
                }
            }
            catch (Exception e)
            {
                if (fs != null)
                    fs.Dispose();
                FWDebugUtil.LogError("PkgFunctions.openPkg failed : {0}, {1}", file, e.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Opens a package shipped with the app, i.e. a file of the data folder. The package is a
        /// file of its own there, so offset is 0.
        /// </summary>
        public static IntPtr openPkgInAssets(String nameInApk, out Int32 offset)
        {
            offset = 0;
            String name = nameInApk == null ? String.Empty : nameInApk.Trim();
            if (name.Length == 0)
                return IntPtr.Zero;

            String dataPath;
            lock (mPackages)
                dataPath = mDataPath;
            return openPkg(Path.Combine(dataPath, name), out offset);
        }

        /// <summary>
        /// The entry list: int32 count, then per entry int32 fileData (the entry's index), a type
        /// byte (low nibble Xpq3FileType, high nibble asset type, 0 here), a name length byte and
        /// the UTF-8 name. Folder entries and names over 255 bytes are left out.
        /// </summary>
        public static IntPtr getAllFileInfo(IntPtr pkgHandle)
        {
            Package pkg = Find(pkgHandle);
            if (pkg == null)
                return IntPtr.Zero;

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Int32 count = 0;
            w.Write(count);
            for (Int32 i = 0; i < pkg.entries.Length; i++)
            {
                ZipArchiveEntry e = pkg.entries[i];
                if (e.FullName.EndsWith("/", StringComparison.Ordinal))
                    continue;

                Byte[] name = Encoding.UTF8.GetBytes(e.FullName);
                if (name.Length > 255)
                {
                    FWDebugUtil.LogError("PkgFunctions : name too long, {0} in {1}", e.FullName, pkg.file);
                    continue;
                }
                w.Write(i);
                w.Write((Byte)GetFileType(e));
                w.Write((Byte)name.Length);
                w.Write(name);
                count++;
            }
            w.Flush();
            Byte[] buf = ms.ToArray();
            BitConverter.TryWriteBytes(new Span<Byte>(buf, 0, 4), count);

            IntPtr p = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, p, buf.Length);
            return p;
        }

        /// <summary>
        /// Reads an entry into a new buffer. Returns its byte count, or -1 (and no buffer) on
        /// failure.
        /// </summary>
        public static unsafe Int32 getFileContent(IntPtr pkgHandle, Int32 fileData, out IntPtr data)
        {
            data = IntPtr.Zero;
            Package pkg = Find(pkgHandle);
            if (pkg == null || fileData < 0 || fileData >= pkg.entries.Length)
                return -1;

            lock (pkg)
            {
                IntPtr p = IntPtr.Zero;
                try
                {
                    ZipArchiveEntry e = pkg.entries[fileData];
                    Int64 len = e.Length;
                    if (len > Int32.MaxValue)
                        return -1;

                    Int32 n = (Int32)len;
                    p = Marshal.AllocHGlobal(n > 0 ? n : 1);
                    using (Stream s = e.Open())
                        s.ReadExactly(new Span<Byte>(p.ToPointer(), n));
                    data = p;
                    return n;
                }
                catch (Exception ex)
                {
                    if (p != IntPtr.Zero)
                        Marshal.FreeHGlobal(p);
                    FWDebugUtil.LogError("PkgFunctions.getFileContent failed : {0}#{1}, {2}", pkg.file, fileData, ex.Message);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Where an entry's bytes start in the package file, for opening it in place
        /// (AssetBundle.LoadFromFile with an offset). 0 or less when the entry is compressed or
        /// cannot be found.
        /// </summary>
        public static Int32 getRawFileInfo(IntPtr pkgHandle, Int32 fileData)
        {
            Package pkg = Find(pkgHandle);
            if (pkg == null || fileData < 0 || fileData >= pkg.entries.Length)
                return -1;

            lock (pkg)
            {
                try
                {
                    if (pkg.dataOffsets == null)
                        pkg.dataOffsets = ReadDataOffsets(pkg.stream, pkg.entries.Length);
                    Int64 off = pkg.dataOffsets[fileData];
                    return off > Int32.MaxValue ? -1 : (Int32)off;
                }
                catch (Exception ex)
                {
                    FWDebugUtil.LogError("PkgFunctions.getRawFileInfo failed : {0}#{1}, {2}", pkg.file, fileData, ex.Message);
                    return -1;
                }
            }
        }

        public static void destroyBuffer(IntPtr buffer)
        {
            if (buffer != IntPtr.Zero)
                Marshal.FreeHGlobal(buffer);
        }

        public static void closePkg(IntPtr pkgHandle)
        {
            Package pkg;
            lock (mPackages)
            {
                Int32 h = pkgHandle.ToInt32();
                if (!mPackages.TryGetValue(h, out pkg))
                    return;
                mPackages.Remove(h);
            }
            Close(pkg);
        }

        /// <summary>
        /// Closes every package still open; their handles are no longer valid.
        /// </summary>
        public static void releaseAllPkg()
        {
            List<Package> all;
            lock (mPackages)
            {
                all = new List<Package>(mPackages.Values);
                mPackages.Clear();
            }
            foreach (Package pkg in all)
                Close(pkg);
        }

        internal static Xpq3FileType GetFileType(ZipArchiveEntry e)
        {
            String c = e.Comment;
            if (String.Equals(c, "Texture2D", StringComparison.OrdinalIgnoreCase))
                return Xpq3FileType.Texture2D;
            if (String.Equals(c, "AssetBundle", StringComparison.OrdinalIgnoreCase))
                return Xpq3FileType.AssetBundle;
            return Xpq3FileType.Raw;
        }

        private static Package Find(IntPtr pkgHandle)
        {
            Package pkg;
            lock (mPackages)
                mPackages.TryGetValue(pkgHandle.ToInt32(), out pkg);
            return pkg;
        }

        private static void Close(Package pkg)
        {
            lock (pkg)
            {
                pkg.zip.Dispose();
                pkg.stream.Dispose();
            }
        }

        /// <summary>
        /// Reads the zip central directory (in the same order as ZipArchive.Entries) and, per
        /// entry, the data start behind its local header; -1 for compressed entries.
        /// </summary>
        private static Int64[] ReadDataOffsets(FileStream fs, Int32 entryCount)
        {
            var offsets = new Int64[entryCount];
            var r = new BinaryReader(fs, Encoding.UTF8, true);

            // The end record is the last 22 bytes plus a comment of up to 65535 bytes.
            Int64 len = fs.Length;
            Int32 tail = (Int32)Math.Min(len, 22 + 65535);
            fs.Seek(len - tail, SeekOrigin.Begin);
            Byte[] buf = r.ReadBytes(tail);
            Int32 eocd = -1;
            for (Int32 i = buf.Length - 22; i >= 0; i--)
            {
                if (BitConverter.ToUInt32(buf, i) == 0x06054b50)
                {
                    eocd = i;
                    break;
                }
            }
            if (eocd < 0)
                throw new InvalidDataException("no zip end record");

            Int64 cd = BitConverter.ToUInt32(buf, eocd + 16);
            for (Int32 i = 0; i < entryCount; i++)
            {
                fs.Seek(cd, SeekOrigin.Begin);
                if (r.ReadUInt32() != 0x02014b50)
                    throw new InvalidDataException("bad zip directory entry");
                fs.Seek(cd + 10, SeekOrigin.Begin);
                UInt16 method = r.ReadUInt16();
                fs.Seek(cd + 28, SeekOrigin.Begin);
                Int32 nameLen = r.ReadUInt16();
                Int32 extraLen = r.ReadUInt16();
                Int32 commentLen = r.ReadUInt16();
                fs.Seek(cd + 42, SeekOrigin.Begin);
                Int64 local = r.ReadUInt32();
                cd += 46 + nameLen + extraLen + commentLen;

                if (method != 0)
                {
                    offsets[i] = -1;
                    continue;
                }
                fs.Seek(local + 26, SeekOrigin.Begin);
                Int32 localName = r.ReadUInt16();
                Int32 localExtra = r.ReadUInt16();
                offsets[i] = local + 30 + localName + localExtra;
            }
            return offsets;
        }
    }
}
