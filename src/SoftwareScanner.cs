/*
 * Lists installed programs from the Uninstall keys in the 64-bit and 32-bit machine views and the
 * current user hive, and labels each as normal, suspected residue or system component. The label
 * is decided in order: a missing uninstaller file, then a missing install folder, then a keyword
 * match that overrides both. CleanResidue acts only on residue items, exporting the key to a .reg
 * file before deleting it. Uninstall acts only on normal items and launches the program's
 * registered uninstall command. Both actions check the Status and RegPath that Scan sets, so items
 * should come from Scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GarbageCleaner
{
    /// <summary>扫描、清理残留、卸载已安装的软件</summary>
    public static class SoftwareScanner
    {
        /// <summary>
        /// Order matters: Scan pairs index 0 with the 64-bit machine view, 1 with the 32-bit view
        /// and 2 with the current user hive, so entries 0 and 2 share the same text.
        /// </summary>
        private static readonly string[] Roots = new string[] {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",                // HKLM 64位/通用
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",    // HKLM 32位(WOW64)
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"                 // HKCU
        };

        // —— 绝对不能删除 / 碰的系统核心关键词(优先于"卸载"按钮) ——
        // 安全软件、驱动、主板硬件、Update/更新、OEM捆绑 等
        private const string SystemKeywords =
            "安全|杀毒|defender|驱动|driver|运行库|Visual C\\+\\+|\\.NET|Update|更新|显卡|芯片组|Intel|NVIDIA|AMD|Realtek|系统|Windows|OEM|备份|恢复|远程|防火墙|VPN|加密|身份|主板|声卡|网卡|服务|KB";

        /// <summary>
        /// For an unquoted command, like Windows: the first space that ends a prefix which is a file
        /// (so C:\Program Files\... is not cut there); 0 or less when there is none.
        /// </summary>
        private static int ProgramEnd(string command)
        {
            int sp = command.IndexOf(' ');
            while (sp > 0 && !File.Exists(Environment.ExpandEnvironmentVariables(command.Substring(0, sp)))) sp = command.IndexOf(' ', sp + 1);
            return sp;
        }

        /// <summary>扫描注册表中所有已安装的软件</summary>
        public static List<SoftwareItem> Scan()
        {
            var list = new List<SoftwareItem>();
            int id = 0;
            // id is shared by all three hive scans, so ids in one Scan result start at 1 and do
            // not repeat.
            Action<RegistryKey, string, string> scanOne = (baseKey, rootName, hivePrefix) =>
            {
                if (baseKey == null) return;
                try {
                    foreach (string keyName in baseKey.GetSubKeyNames()) {
                        try {
                            using (RegistryKey k = baseKey.OpenSubKey(keyName)) {
                                if (k == null) continue;
                                // A DisplayName that is not a string makes the cast throw; the
                                // inner catch skips that entry before id advances.
                                string name = (string)k.GetValue("DisplayName");
                                if (string.IsNullOrEmpty(name)) continue;   // 没有显示名的不是软件, 跳过
                                id++;
                                var item = new SoftwareItem();
                                item.Id = id;
                                item.Name = name;
                                item.Publisher = (string)k.GetValue("Publisher") ?? "";
                                item.Version = (string)k.GetValue("DisplayVersion") ?? "";
                                // EstimatedSize 单位是 KB, 很多软件不登记, 不足 1MB 时留空
                                object sizeObj = k.GetValue("EstimatedSize");
                                long sizeMB = 0;
                                // EstimatedSize in KB becomes whole MB, e.g. 524288 becomes 512,
                                // while 800 becomes 0 and is shown blank.
                                if (sizeObj != null) { try { sizeMB = Convert.ToInt64(sizeObj) / 1024; } catch {} }
                                item.SizeMB = sizeMB > 0 ? sizeMB.ToString() : "";
                                item.InstallLoc = (string)k.GetValue("InstallLocation") ?? "";
                                item.UninstallStr = (string)k.GetValue("UninstallString") ?? "";
                                // Gives e.g. "HKLM:\SOFTWARE\...\Uninstall\{key}"; both machine
                                // views get the same prefix, and CleanResidue splits this path at
                                // its last backslash.
                                item.RegPath = hivePrefix + rootName + "\\" + keyName;
                                // ---- 智能判定: 正常安装 / 疑似残留 / 系统组件 ----
                                string state = "正常安装";
                                string us = item.UninstallStr;
                                // 1) 卸载exe直接指向已不存在的文件 → 残留
                                if (!string.IsNullOrEmpty(us)) {
                                    // Commands run through msiexec or rundll32 skip the file check
                                    // because their first word is not the program's own file.
                                    string usLow = us.ToLower();
                                    // msiexec 类的直接给过
                                    if (!usLow.Contains("msiexec") && !usLow.Contains("rundll32")) {
                                        string exe = "";
                                        int q1 = us.IndexOf('"');
                                        int q2 = us.IndexOf('"', q1 + 1);
                                        if (q1 >= 0 && q2 > q1) exe = us.Substring(q1 + 1, q2 - q1 - 1);
                                        else {
                                            int sp = ProgramEnd(us);
                                            // When no prefix exists the whole command, arguments
                                            // included, is checked, so a missing program still
                                            // leads to residue.
                                            exe = sp > 0 ? us.Substring(0, sp) : us;
                                        }
                                        if (!string.IsNullOrEmpty(exe)) {
                                            string fullPath = Environment.ExpandEnvironmentVariables(exe);
                                            if (!File.Exists(fullPath)) state = "疑似残留";
                                        }
                                    }
                                }
                                // 2) 安装文件夹不存在 → 残留
                                if (state == "正常安装" && !string.IsNullOrEmpty(item.InstallLoc)) {
                                    // Only paths with a drive letter are tested; UNC or relative
                                    // locations keep the normal state.
                                    string loc = Environment.ExpandEnvironmentVariables(item.InstallLoc);
                                    // 只检查带盘符的路径
                                    if (loc.Length >= 2 && loc[1] == ':' && !Directory.Exists(loc)) state = "疑似残留";
                                }
                                // 3) 系统核心组件 → 建议保留, 优先级最高
                                if (Regex.IsMatch(name + " " + item.Publisher, SystemKeywords, RegexOptions.IgnoreCase))
                                    state = "系统组件(建议保留)";
                                // Because the keyword test comes last, a system component is never
                                // labelled residue even when its files are gone.
                                item.Status = state;
                                list.Add(item);
                            }
                        } catch {}
                    }
                } catch {}
            };
            // HKLM 64位
            using (RegistryKey hkM64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                // OpenSubKey returns null when the key is absent, and scanOne then returns at
                // once.
                scanOne(hkM64.OpenSubKey(Roots[0]), Roots[0], @"HKLM:\");
            }
            // HKLM 32位
            using (RegistryKey hkM32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                scanOne(hkM32.OpenSubKey(Roots[1]), Roots[1], @"HKLM:\");
            }
            // HKCU
            using (RegistryKey hkC = Registry.CurrentUser) {
                scanOne(hkC.OpenSubKey(Roots[2]), Roots[2], @"HKCU:\");
            }
            // Items follow hive order, then the registry's subkey order.
            return list;
        }

        /// <summary>清理疑似残留的登记(先备份为.reg, 再删除注册表项)</summary>
        public static bool CleanResidue(SoftwareItem item, string backupDir, out string message)
        {
            message = "";
            try {
                // Normal and system-component entries are refused here.
                if (item.Status != "疑似残留") { message = "状态不是疑似残留, 拒绝清理"; return false; }
                // RegPath 格式: HKLM:\SOFTWARE\...\Uninstall\Guid
                string regPath = item.RegPath;
                // This prefix check makes Substring(6) below strip exactly "HKLM:\" or "HKCU:\".
                if (!regPath.StartsWith("HKLM:\\") && !regPath.StartsWith("HKCU:\\")) { message = "注册表路径异常, 拒绝清理"; return false; }
                // 1) 先备份(reg export)
                string keyName = regPath.Substring(regPath.LastIndexOf('\\') + 1);
                // Key name, Id and a second-level timestamp keep backup file names apart.
                string ts = DateTime.Now.ToString("yyyyMMddHHmmss");
                string backupFile = Path.Combine(backupDir, keyName + "_" + item.Id + "_" + ts + ".reg");
                string hiveName = regPath.StartsWith("HKLM:\\") ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
                // E.g. "HKLM:\SOFTWARE\...\Uninstall\App" becomes
                // "HKEY_LOCAL_MACHINE\SOFTWARE\...\Uninstall\App", the form reg export expects.
                string fullKeyPath = hiveName + "\\" + regPath.Substring(6).Replace('/', '\\');
                // Both paths are wrapped in quotes on the reg command line, so a quote inside
                // either is refused.
                if (fullKeyPath.Contains("\"") || backupFile.Contains("\"")) { message = "注册表路径异常, 拒绝清理"; return false; }
                var psi = new ProcessStartInfo("reg.exe",
                    "export \"" + fullKeyPath + "\" \"" + backupFile + "\" /y");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                    // The key is deleted only after reg exits with 0 and the backup file exists;
                    // otherwise its output is returned as the reason.
                    if (p.ExitCode != 0 || !File.Exists(backupFile)) {
                        message = "注册表备份失败, 已中止删除 (reg exit=" + p.ExitCode + " " + (e.Trim().Length>0?e.Trim():o.Trim()) + ")"; return false;
                    }
                }
                // 2) 删除对应 Uninstall 子项(只删自己那一条, 不碰父项)
                if (regPath.StartsWith("HKLM:\\")) {
                    string subPath = regPath.Substring(6);
                    // Machine entries are reopened in the 64-bit view.
                    using (RegistryKey hkM64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                        int sep = subPath.LastIndexOf('\\');
                        using (RegistryKey parent = hkM64.OpenSubKey(subPath.Substring(0, sep), true)) {
                            if (parent == null) { message = "父键不存在"; return false; }
                            // Removes the entry and all its subkeys; false means a key already
                            // gone raises no error.
                            parent.DeleteSubKeyTree(subPath.Substring(sep + 1), false);
                        }
                    }
                } else {
                    string subPath = regPath.Substring(6);
                    int sep = subPath.LastIndexOf('\\');
                    using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(subPath.Substring(0, sep), true)) {
                        if (parent == null) { message = "父键不存在"; return false; }
                        parent.DeleteSubKeyTree(subPath.Substring(sep + 1), false);
                    }
                }
                // On success, message carries the backup file path instead of a status text.
                message = backupFile;
                return true;
            } catch (Exception ex) { message = ex.Message; return false; }
        }

        // ====================== 卸载软件 ======================
        // 安全的官方卸载: 只运行登记表里该软件自己的 UninstallString
        // 绝不删除文件夹 (把文件清理交给 Revo/IObit/CCleaner 等官方工具)
        public static bool Uninstall(SoftwareItem item, out string message)
        {
            message = "";
            try {
                // Only entries labelled normal may be uninstalled.
                if (item.Status != "正常安装")
                { message = "状态不是【正常安装】(疑似残留/系统组件), 拒绝卸载"; return false; }
                // 双保险: 名字/发布者还带系统关键词也不卸
                if (Regex.IsMatch((item.Name + " " + item.Publisher), SystemKeywords, RegexOptions.IgnoreCase))
                { message = "疑似系统组件/安全软件/驱动, 拒绝卸载(请通过软件官方渠道处理)"; return false; }
                // A null command counts as empty. An msiexec command such as MsiExec.exe /I{ABC}
                // is then rewritten to MsiExec.exe /X{ABC}, keeping the space or slash before the
                // letter.
                string us = (item.UninstallStr ?? "").Trim();
                if (string.IsNullOrEmpty(us))
                { message = "该软件没有卸载命令(UninstallString), 无法自动卸载"; return false; }
                // MSI 的 UninstallString 常为 /I{GUID}; 我们要改成 /X{GUID} 才是卸载
                if (Regex.IsMatch(us, "(?i)msiexec") && Regex.IsMatch(us, @"(?i)([\s/])I(\{)"))
                    us = Regex.Replace(us, @"(?i)([\s/])I(\{)", "$1X$2");
                // 拆分 程序路径 和 参数
                string exe = "";
                string args = "";
                if (us.StartsWith("\""))
                {
                    int q = us.IndexOf('"', 1);
                    if (q > 0) { exe = us.Substring(1, q - 1); args = us.Substring(q + 1).Trim(); }
                    else exe = us.Trim('"');
                }
                else
                {
                    // With no file prefix, a bare name such as msiexec ends at the first space.
                    int sp = ProgramEnd(us);
                    // E.g. MsiExec.exe /X{ABC} has no existing prefix and is not a file as a
                    // whole, so it splits at the first space into MsiExec.exe and /X{ABC}. A whole
                    // string that is a file, even one with spaces, stays in one piece.
                    if (sp < 0 && !File.Exists(Environment.ExpandEnvironmentVariables(us))) sp = us.IndexOf(' ');
                    if (sp > 0) { exe = us.Substring(0, sp); args = us.Substring(sp + 1); }
                    else exe = us;
                }
                exe = Environment.ExpandEnvironmentVariables(exe);
                // A bare name is looked up in the system directory, with ".exe" added when it is
                // missing.
                if (!File.Exists(exe) && !exe.Contains("\\")) // 仅文件名(如 msiexec), 使用系统目录
                {
                    string sys = Path.Combine(Environment.SystemDirectory, exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe : exe + ".exe");
                    if (File.Exists(sys)) exe = sys;
                }
                if (!File.Exists(exe))
                { message = "卸载程序不存在: " + exe + " (可能已损坏, 请手动通过控制面板卸载)"; return false; }
                // The uninstaller runs from its own folder and is not waited for, so true means it
                // was launched, not that it finished.
                var psi = new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) };
                Process.Start(psi);
                // Reports the command as run, including any /X rewrite.
                message = "已启动官方卸载程序: " + us;
                return true;
            }
            catch (Exception ex) { message = ex.Message; return false; }
        }
    }
}
