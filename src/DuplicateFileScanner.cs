/*
 * Finds duplicate files under a root in two passes. The first walks the folder tree with an
 * explicit stack and groups non-empty files by lowercase file name plus byte length. The second
 * hashes every file in each group of two or more with SHA-256 and hands the group to onGroup, with
 * one hash per path in the same order. Groups are reported whether or not their hashes agree, so
 * the caller compares PathHashes to pick real copies. onProgress restarts from 0 for the second
 * pass, and isCancelled is polled once per folder and once per group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarbageCleaner
{
    public class DuplicateGroup
    {
        /// <summary>
        /// Hash of the first path in the group, or empty when that file could not be read.
        /// </summary>
        public string Hash;
        public long Size;
        public List<string> Paths = new List<string>();
        /// <summary>
        /// Matches Paths by index; an entry is empty where hashing that file failed.
        /// </summary>
        public List<string> PathHashes = new List<string>();
    }

    public static class DuplicateFileScanner
    {
        public static void Find(string root, Action<DuplicateGroup> onGroup, Action<int> onProgress, Func<bool> isCancelled)
        {
            // 第一轮: 按 文件名+大小 分组 (同名同大小才可能重复, 快速过滤大量文件)
            var map = new Dictionary<string, List<string>>();
            // Byte length for each key, stored when the key is first seen.
            var size = new Dictionary<string, long>();

            var ps = new Stack<string>();
            ps.Push(root);
            int dirCount = 0;
            // Stops after 800000 folders; any left on the stack are not scanned.
            while (ps.Count > 0 && dirCount++ < 800000)
            {
                // Progress fires every 1024 folders as a share of the cap, e.g. 409600 folders
                // gives 51, so small trees report low numbers.
                if (((dirCount & 1023) == 0) && (onProgress != null)) onProgress((int)(dirCount * 100.0 / 800000));
                if (isCancelled != null && isCancelled()) return;
                string dir = ps.Pop();
                IEnumerable<string> dirs = null;
                try { dirs = Directory.EnumerateDirectories(dir); } catch {}
                // Names of system folders that are not descended into.
                if (dirs != null) { foreach (var d in dirs)
                { string name; try { name = Path.GetFileName(d); } catch { continue; } if (name == "System Volume Information" || name == "$RECYCLE.BIN" || name == "WinSxS" || name == "Installer") continue; ps.Push(d); } }
                IEnumerable<string> fs = null;
                try { fs = Directory.EnumerateFiles(dir); } catch {}
                if (fs != null) { foreach (var f in fs)
                { try { var fi = new FileInfo(f); if (fi.Length == 0) continue;
                        // Key such as "report.docx|20480"; names match without regard to case.
                        string key = fi.Name.ToLowerInvariant() + "|" + fi.Length.ToString();
                        List<string> list;
                        if (!map.TryGetValue(key, out list)) { list = new List<string>(); map[key] = list; size[key] = fi.Length; }
                        // Files past the fiftieth for one key are not kept.
                        if (list.Count < 50) list.Add(f); // 相同 key 最多 50 个候选; 可进一步减少内存
                    } catch {} } }
            }

            // 第二轮: 对候选组算 SHA256, 相同才是重复
            int gcount = 0;
            foreach (var kv in map)
            {
                if (isCancelled != null && isCancelled()) return;
                // Second-pass progress counts keys, e.g. the 1000th of 4000 keys reports 25.
                if (kv.Value.Count < 2) { gcount++; if (onProgress != null) onProgress((int)(gcount * 100.0 / Math.Max(1,map.Count))); continue; }
                var hashes = new List<string>();
                foreach (var pth in kv.Value)
                {
                    // An empty entry keeps hashes aligned with the paths by index.
                    try { hashes.Add(Sha256(pth)); } catch { hashes.Add(""); }
                }
                if (onGroup != null) onGroup(new DuplicateGroup { Hash = hashes.Count>0?hashes[0]:"", Size = size[kv.Key], Paths = kv.Value, PathHashes = hashes });
                gcount++; if (onProgress != null) onProgress((int)(gcount * 100.0 / Math.Max(1,map.Count)));
            }
        }

        public static string Sha256(string path)
        {
            // The sharing flags let files that other programs have open for writing or deleting
            // still be read.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // Lowercase hex, two characters per byte, 64 in all.
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
