/*
 * Walks the folder tree under a root, depth-first with an explicit stack, and reports each file of
 * at least minSize bytes through onFound as soon as it is seen, so results arrive unsorted.
 * Folders and files that cannot be read are skipped without notice, and isCancelled is checked
 * once per folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GarbageCleaner
{
    public class BigFileInfo
    {
        public string Path;
        public long Size;
        public DateTime LastWrite;
    }

    public static class LargeFileScanner
    {
        /// <summary>
        /// minSize is in bytes; 0 reports every file.
        /// </summary>
        public static void Find(string root, long minSize, Action<BigFileInfo> onFound, Func<bool> isCancelled)
        {
            var ps = new Stack<string>();
            ps.Push(root);
            int dirCount = 0;
            // The cap counts directories popped and stops after 500000 directories.
            // Any folders left on the stack are silently skipped.
            while (ps.Count > 0 && dirCount++ < 500000)
            {
                if (isCancelled != null && isCancelled()) return;
                string dir = ps.Pop();
                IEnumerable<string> dirs = null;
                try { dirs = Directory.EnumerateDirectories(dir); } catch {}
                if (dirs != null) { foreach (var d in dirs)
                { string name; try { name = Path.GetFileName(d); } catch { continue; } if (name == "System Volume Information" || name == "$RECYCLE.BIN") continue; ps.Push(d); } }
                IEnumerable<string> fs = null;
                try { fs = Directory.EnumerateFiles(dir); } catch {}
                // LastWrite holds local time from FileInfo.LastWriteTime.
                if (fs != null) { foreach (var f in fs)
                { try { var fi = new FileInfo(f); if (fi.Length >= minSize && onFound!=null) onFound(new BigFileInfo { Path = f, Size = fi.Length, LastWrite = fi.LastWriteTime }); } catch {} } }
            }
        }
    }
}
