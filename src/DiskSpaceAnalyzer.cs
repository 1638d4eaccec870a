using System;
using System.Collections.Generic;
using System.IO;

namespace GarbageCleaner
{
    public class FolderSizeInfo
    {
        public string Name;
        public long Size;
    }

    public static class DiskSpaceAnalyzer
    {
        public static List<FolderSizeInfo> GetFolderSizes(string root)
        {
            var list = new List<FolderSizeInfo>();
            try {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    string name;
                    try { name = Path.GetFileName(dir); } catch { continue; }
                    long size = DirSize(dir);
                    list.Add(new FolderSizeInfo { Name = name, Size = size });
                }
                // Sorted largest first.
                list.Sort(delegate (FolderSizeInfo a, FolderSizeInfo b) { return b.Size.CompareTo(a.Size); });
            } catch {}
            return list;
        }

        private static long DirSize(string path)
        {
            long total = 0;
            try {
                foreach (var f in Directory.EnumerateFiles(path)) {
                    try { total += new FileInfo(f).Length; } catch {}
                    // Counting stops once a folder passes 2 GiB (2147483648 bytes), so sizes above
                    // that are floors and the ranking among such folders is unreliable.
                    if (total > 2147483648L) break; // 超过2GB先截断, 避免卡死
                }
                // Each subfolder is summed on its own, so one that cannot be opened is skipped
                // instead of ending the count. Links (reparse points) are not followed, so no
                // folder is counted twice and link cycles end.
                foreach (var d in new DirectoryInfo(path).EnumerateDirectories()) {
                    if (total > 2147483648L) break;
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0) total += DirSize(d.FullName);
                }
            } catch {}
            return total;
        }
    }
}
