using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Waste.PkgTools
{
    /// <summary>
    /// Applies xpq3 patches to the packages in one folder. A patch is itself a zip archive (the
    /// plainest working form): an entry "PACKAGE/ASSET" replaces or adds the asset ASSET in the
    /// package file PACKAGE of the folder; a package not there yet is created. Each package is
    /// rebuilt in a temporary copy and then moved over the original, so a failed patch leaves it
    /// as it was.
    /// </summary>
    public class Xpq3Updater : IDisposable
    {
        private String mTargetDir;

        public Xpq3Updater(String targetDir)
        {
            this.mTargetDir = targetDir;
        }

        public void applyPatch(String patchFile)
        {
            if (this.mTargetDir == null)
                throw new ObjectDisposedException("Xpq3Updater");

            using (ZipArchive patch = ZipFile.OpenRead(patchFile))
            {
                // Entries grouped by target package, in patch order.
                var groups = new Dictionary<String, List<ZipArchiveEntry>>(StringComparer.Ordinal);
                var order = new List<String>();
                foreach (ZipArchiveEntry e in patch.Entries)
                {
                    String path = e.FullName;
                    if (path.EndsWith("/", StringComparison.Ordinal))
                        continue;

                    Int32 slash = path.IndexOf('/');
                    if (slash <= 0 || slash == path.Length - 1)
                        throw new InvalidDataException("patch entry without package folder : " + path);

                    String pkgName = path.Substring(0, slash);
                    if (pkgName == "." || pkgName == "..")
                        throw new InvalidDataException("bad package name in patch : " + path);

                    List<ZipArchiveEntry> l;
                    if (!groups.TryGetValue(pkgName, out l))
                    {
                        l = new List<ZipArchiveEntry>();
                        groups[pkgName] = l;
                        order.Add(pkgName);
                    }
                    l.Add(e);
                }

                foreach (String pkgName in order)
                    PatchPackage(pkgName, groups[pkgName]);
            }
        }

        private void PatchPackage(String pkgName, List<ZipArchiveEntry> entries)
        {
            String target = Path.Combine(this.mTargetDir, pkgName);
            String tmp = target + ".patching";
            if (File.Exists(tmp))
                File.Delete(tmp);
            if (File.Exists(target))
                File.Copy(target, tmp);

            try
            {
                using (ZipArchive zip = ZipFile.Open(tmp, ZipArchiveMode.Update))
                {
                    foreach (ZipArchiveEntry src in entries)
                    {
                        String name = src.FullName.Substring(pkgName.Length + 1);
                        ZipArchiveEntry old = zip.GetEntry(name);
                        if (old != null)
                            old.Delete();

                        // Bundles stay uncompressed so that they can be opened in place.
                        Xpq3FileType type = PkgFunctions.GetFileType(src);
                        ZipArchiveEntry dst = zip.CreateEntry(name,
                            type == Xpq3FileType.AssetBundle ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                        dst.Comment = src.Comment;
                        using (Stream i = src.Open())
                        using (Stream o = dst.Open())
                            i.CopyTo(o);
                    }
                }
                File.Move(tmp, target, true);
            }
            finally
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            FWDebugUtil.Log("Xpq3Updater : patched {0} entries of {1}", entries.Count, target);
        }

        public void Dispose()
        {
            this.mTargetDir = null;
        }
    }
}
