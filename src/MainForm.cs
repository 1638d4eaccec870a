/*
 * Builds a tabbed window in which each tab lists what a scanner or manager finds and offers
 * buttons that start its work. Long work runs on a new background thread per click through
 * RunBackground, which first resets the shared cancelled flag and progress. Results return to the
 * UI through BeginInvoke, either directly or by queuing rows in pendingRows, which a 300 ms UI
 * timer drains in batches. The clean, software and startup lists are filled in the same order as
 * their item lists, so a row index maps straight to an item. The stop button only sets cancelled,
 * and only the scans that are given a cancel callback poll it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarbageCleaner
{
    /// <summary>主窗口: 每个功能一个选项卡, 底部共用进度条、停止按钮和日志</summary>
    public class MainForm : Form
    {
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Fill };
        private readonly TextBox logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        // 停止按钮置位, 扫描通过 isCancelled 读取
        private volatile bool cancelled;
        /// <summary>
        /// Last percent sent to the bar. SetProgress swaps it atomically so repeated calls with the
        /// same value post nothing, and RunBackground resets it to 0.
        /// </summary>
        private int shownProgress;
        /// <summary>
        /// Rows found on background threads, each paired with the list it belongs to. Access is
        /// guarded by locking this list, and FlushRows empties it.
        /// </summary>
        private readonly List<KeyValuePair<ListView, ListViewItem>> pendingRows = new List<KeyValuePair<ListView, ListViewItem>>();

        /// <summary>
        /// Fixed for the form's lifetime. Row i of cleanList is item i, and ScanClean and
        /// StartClean rely on that.
        /// </summary>
        private readonly List<CleanItem> cleanItems = Cleaner.GetCleanItems();
        private BufferedListView cleanList;
        private BufferedListView driveList;
        private BufferedListView folderList;
        private BufferedListView softwareList;
        /// <summary>
        /// Replaced by each FillSoftware call, so row i of softwareList always matches index i
        /// here.
        /// </summary>
        private List<SoftwareItem> softwareItems;
        private BufferedListView startupList;
        /// <summary>
        /// Replaced by each FillStartup call, so row i of startupList matches index i here.
        /// </summary>
        private List<StartupItem> startupItems;
        // 程序旁的 backup 目录: 软件残留的 .reg 备份, 以及 StartupManager 的 backup\startup
        private readonly string backupDir = Path.Combine(Application.StartupPath, "backup");

        /// <summary>
        /// Shared shape of the uninstall, residue-cleaning, disable and enable actions: returns
        /// whether the item was handled and always yields a message for the log.
        /// </summary>
        private delegate bool ItemAction<T>(T item, out string message);

        public MainForm()
        {
            // The title shows whether the process runs as administrator, because some items need
            // it.
            Text = "GarbageCleaner 垃圾清理 - " + (Cleaner.IsAdministrator() ? "管理员" : "非管理员(部分项目需要管理员权限)");
            Size = new Size(1000, 700);

            var stopButton = new Button { Text = "停止", Dock = DockStyle.Right };
            stopButton.Click += (s, e) => cancelled = true;
            var progressRow = new Panel { Dock = DockStyle.Top, Height = 26 };
            progressRow.Controls.Add(progressBar);
            // Controls dock in reverse order of addition, so the Right-docked button claims its
            // width first and the bar fills the rest.
            progressRow.Controls.Add(stopButton);
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 180 };
            bottom.Controls.Add(logBox);
            bottom.Controls.Add(progressRow);
            Controls.Add(tabs);
            // The tabs are added before the bottom panel so that the panel docks first and keeps
            // its 180 px, and the tabs fill what is left.
            Controls.Add(bottom);

            // A WinForms timer ticks on the UI thread, so FlushRows can touch the ListViews
            // directly.
            var rowTimer = new System.Windows.Forms.Timer { Interval = 300 };
            rowTimer.Tick += (s, e) => FlushRows();
            rowTimer.Start();

            AddCleanTab();
            AddDiskTab();
            AddLargeFileTab();
            AddDuplicateTab();
            // Set before AddStartupTab runs its first StartupManager.Scan.
            StartupManager.SetBackupDir(backupDir);
            AddSoftwareTab();
            AddStartupTab();
        }

        // ---------- 共用 ----------

        private FlowLayoutPanel AddTab(string title, Control body)
        {
            var page = new TabPage(title);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            body.Dock = DockStyle.Fill;
            page.Controls.Add(body);
            page.Controls.Add(bar);
            tabs.TabPages.Add(page);
            return bar;
        }

        private static void AddButton(FlowLayoutPanel bar, string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => click();
            bar.Controls.Add(b);
        }

        /// <summary>
        /// The box starts at the user profile folder. Scans read its text only when their button is
        /// clicked.
        /// </summary>
        private static TextBox AddFolderBox(FlowLayoutPanel bar)
        {
            bar.Controls.Add(new Label { Text = "文件夹:", AutoSize = true, Anchor = AnchorStyles.Left });
            var box = new TextBox { Text = Cleaner.UserProfile, Width = 400 };
            bar.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Every column starts at 150 px, and callers widen some of them afterward.
        /// </summary>
        private static BufferedListView NewList(params string[] columns)
        {
            var list = new BufferedListView { View = View.Details, FullRowSelect = true };
            foreach (var c in columns) list.Columns.Add(c, 150);
            return list;
        }

        /// <summary>
        /// Posts without waiting, so background threads never block on the UI, and posted actions
        /// run in order. It needs the window handle to exist.
        /// </summary>
        private void Ui(Action action) => BeginInvoke(action);

        /// <summary>
        /// Callable from any thread. Lines appear in the order they were posted.
        /// </summary>
        private void Log(string line) => Ui(() => logBox.AppendText(line + Environment.NewLine));

        // 只在百分比变化时更新, 免得逐次 BeginInvoke 把界面堵死
        private void SetProgress(int percent)
        {
            // Example: calls with 3, 3, 3, 4 post only two updates. The value is clamped to 0..100
            // because the bar throws outside its range.
            if (Interlocked.Exchange(ref shownProgress, percent) != percent)
                Ui(() => progressBar.Value = Math.Max(0, Math.Min(100, percent)));
        }

        /// <summary>后台找到的行先攒起来, 由界面定时器每次加入一批, 免得逐行 BeginInvoke 把界面堵死</summary>
        private void AddRows(ListView list, params ListViewItem[] rows)
        {
            // The lock is needed because scanner callbacks add rows on a background thread while
            // FlushRows reads them on the timer.
            lock (pendingRows) foreach (var row in rows) pendingRows.Add(new KeyValuePair<ListView, ListViewItem>(list, row));
        }

        private void FlushRows()
        {
            KeyValuePair<ListView, ListViewItem>[] rows;
            // Takes a snapshot and clears it under the lock, so the ListView work below runs
            // unlocked and producers are not held up.
            lock (pendingRows) { rows = pendingRows.ToArray(); pendingRows.Clear(); }
            // GroupBy keeps first-seen order, so rows appear in the order they were found. One
            // AddRange per list limits the redraws.
            foreach (var g in rows.GroupBy(r => r.Key)) g.Key.Items.AddRange(g.Select(r => r.Value).ToArray());
        }

        /// <summary>耗时工作放到后台线程, 结果经 BeginInvoke 回到界面</summary>
        private void RunBackground(Action work)
        {
            // Runs on the UI thread, so the bar can be reset directly before the job starts.
            cancelled = false;
            progressBar.Value = shownProgress = 0;
            // IsBackground keeps this thread from holding the process open after the window
            // closes. An exception is logged rather than left unhandled.
            var t = new Thread(() =>
            {
                try { work(); }
                catch (Exception ex) { Log("[错误] " + ex.Message); }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>后台逐项执行, 结果写入日志, 然后在界面线程重新扫描列表</summary>
        private void RunOnItems<T>(List<T> items, Func<T, string> name, ItemAction<T> action, Action rescan)
        {
            RunBackground(() =>
            {
                // Items are handled one by one in list order. A false result logs the item as
                // skipped and the loop goes on. An exception ends the loop, is logged by
                // RunBackground, and skips the rescan.
                foreach (var it in items)
                {
                    bool ok = action(it, out string message);
                    Log(string.Format("[{0}] {1}: {2}", ok ? "完成" : "跳过", name(it), message));
                }
                // The rescan is sent back to the UI thread because the Fill methods rebuild
                // ListViews.
                Ui(rescan);
            });
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is TB. Bytes get no decimals.
        /// Example: 1572864 becomes 1536 KB and then 1.5 MB. Sizes past 1024 TB stay in TB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 ? "0" : "0.0") + " " + units[u];
        }

        // ---------- 垃圾清理 ----------

        private void AddCleanTab()
        {
            cleanList = NewList("清理项目", "大小", "说明");
            cleanList.CheckBoxes = true;
            cleanList.Columns[0].Width = 300;
            cleanList.Columns[2].Width = 350;
            foreach (var it in cleanItems)
            {
                // A group is created the first time its key is seen, so items that share a Group
                // string share one header, in order of first appearance.
                ListViewGroup group = cleanList.Groups[it.Group] ?? cleanList.Groups.Add(it.Group, it.Group);
                // The size column stays empty until a scan fills it.
                cleanList.Items.Add(new ListViewItem(new[] { it.Label, "", it.Note ?? "" }, group) { Checked = it.Checked });
            }
            var bar = AddTab("垃圾清理", cleanList);
            AddButton(bar, "扫描", ScanClean);
            AddButton(bar, "开始清理", StartClean);
        }

        private void ScanClean()
        {
            RunBackground(() =>
            {
                for (int i = 0; i < cleanItems.Count; i++)
                {
                    // Copied because the lambda runs later on the UI thread, by which time i has
                    // moved on.
                    int row = i;
                    long size = ItemSize(cleanItems[i]);
                    Ui(() => cleanList.Items[row].SubItems[1].Text = FormatSize(size));
                    // Example: with 8 items, the third one reports 3*100/8 = 37. The last one
                    // always reports 100.
                    SetProgress((i + 1) * 100 / cleanItems.Count);
                }
                Log("扫描完成");
            });
        }

        private void StartClean()
        {
            // Ticks are copied into cleanItems on the UI thread, because RunClean reads Checked
            // from the background thread, which must not read the ListView.
            for (int i = 0; i < cleanItems.Count; i++) cleanItems[i].Checked = cleanList.Items[i].Checked;
            RunBackground(() => Cleaner.RunClean(cleanItems, Log, SetProgress));
        }

        /// <summary>按 RunClean 选择清理方式的顺序(先标志和名称, 再目录)计算大小, 显示的就是清理能释放的</summary>
        private static long ItemSize(CleanItem it)
        {
            if (it.IsRecycle) return Cleaner.RecycleBinSize();
            if (it.IsWinOld) return Cleaner.WinOldSize();
            if (it.IsHiber) return Cleaner.HiberFileSize();
            if (it.Label.StartsWith("微信缓存")) return Cleaner.WeChatCacheSize();
            if (it.Label.StartsWith("QQ缓存")) return Cleaner.QQCacheSize();
            if (it.Label.StartsWith("开发环境缓存")) return Cleaner.DevCacheSize();
            if (it.Label.StartsWith("浏览器缓存")) return Cleaner.BrowserCacheSize();
            if (it.Label.StartsWith("缩略图缓存")) return Cleaner.FileSizeSum(it.Path, "thumbcache_*");
            // The dump file's length, or 0 when it is absent.
            if (it.Label.StartsWith("蓝屏转储")) return File.Exists(@"C:\Windows\MEMORY.DMP") ? new FileInfo(@"C:\Windows\MEMORY.DMP").Length : 0;
            // Any item without a flag or a known label prefix is measured as a whole folder.
            return Cleaner.DirSize(it.Path);
        }

        // ---------- 磁盘分析 ----------

        private void AddDiskTab()
        {
            driveList = NewList("分区", "卷标", "总容量", "已用", "可用", "使用率");
            // Single selection, so SelectedDrive's first selected row is the only one.
            driveList.MultiSelect = false;
            driveList.Dock = DockStyle.Top;
            driveList.Height = 160;
            folderList = NewList("文件夹", "大小");
            folderList.Columns[0].Width = 400;
            folderList.Dock = DockStyle.Fill;
            var body = new Panel();
            // folderList fills the space left after the top-docked driveList, which is added
            // second and so docks first.
            body.Controls.Add(folderList);
            body.Controls.Add(driveList);
            var bar = AddTab("磁盘分析", body);
            AddButton(bar, "刷新", FillDrives);
            AddButton(bar, "优化", OptimizeDrive);
            AddButton(bar, "文件夹占用", ShowFolderSizes);
            // Runs at build time, synchronously on the UI thread.
            FillDrives();
        }

        private void FillDrives()
        {
            // Rebuilt in place on the UI thread. DiskAnalyzer.GetDrives is called synchronously.
            driveList.Items.Clear();
            foreach (var d in DiskAnalyzer.GetDrives())
                driveList.Items.Add(new ListViewItem(new[] { d.Name, d.Label, FormatSize(d.Total), FormatSize(d.Used), FormatSize(d.Free), d.PercentUsed + "%" }));
        }

        private string SelectedDrive()
        {
            // Logs a message and returns null when nothing is selected, and callers stop on null.
            if (driveList.SelectedItems.Count == 0) { Log("请先选择一个分区"); return null; }
            // Returns the first column, which is the drive Name as FillDrives listed it.
            return driveList.SelectedItems[0].Text;
        }

        private void OptimizeDrive()
        {
            string drive = SelectedDrive();
            if (drive == null) return;
            // Optimize 自己记录失败后再抛出, 这里不再重复记录
            RunBackground(() => { try { DiskOptimizer.Optimize(drive, Log); } catch { } });
        }

        private void ShowFolderSizes()
        {
            string drive = SelectedDrive();
            if (drive == null) return;
            // "C:" 是当前目录相对路径, 加上分隔符才是根目录
            string root = drive.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Cleared on the UI thread before the new rows are queued.
            folderList.Items.Clear();
            Log("正在统计 " + root + " 下的文件夹占用...");
            RunBackground(() =>
            {
                var sizes = DiskSpaceAnalyzer.GetFolderSizes(root);
                // Rows are queued in the order GetFolderSizes returns them, which is largest
                // first, as the scanner tests check.
                AddRows(folderList, sizes.Select(f => new ListViewItem(new[] { f.Name, FormatSize(f.Size) })).ToArray());
                Log("文件夹占用统计完成: " + sizes.Count + " 个文件夹");
            });
        }

        // ---------- 大文件 ----------

        private void AddLargeFileTab()
        {
            var list = NewList("路径", "大小", "修改时间");
            list.Columns[0].Width = 600;
            var bar = AddTab("大文件", list);
            var folder = AddFolderBox(bar);
            bar.Controls.Add(new Label { Text = "最小(MB):", AutoSize = true, Anchor = AnchorStyles.Left });
            // The limit is in MB: 0 to 1,000,000, defaulting to 100.
            var minMB = new NumericUpDown { Minimum = 0, Maximum = 1000000, Value = 100, Width = 80 };
            bar.Controls.Add(minMB);
            AddButton(bar, "扫描", () =>
            {
                // Read on the UI thread at click time, before the work moves to the background.
                string root = folder.Text;
                // Example: 100 MB gives 104857600 bytes. The cast to long comes before the
                // multiply, and even the maximum of 1,000,000 MB fits.
                long minSize = (long)minMB.Value * 1048576;
                list.Items.Clear();
                RunBackground(() =>
                {
                    // Each file found is queued as a row at once. The scan polls cancelled to stop
                    // early.
                    LargeFileScanner.Find(root, minSize,
                        f => AddRows(list, new ListViewItem(new[] { f.Path, FormatSize(f.Size), f.LastWrite.ToString("yyyy-MM-dd HH:mm") })),
                        () => cancelled);
                    // The flag only chooses the final message. Rows already queued stay in the
                    // list.
                    Log(cancelled ? "大文件扫描已停止" : "大文件扫描完成");
                });
            });
        }

        // ---------- 重复文件 ----------

        private void AddDuplicateTab()
        {
            var list = NewList("组", "路径", "大小", "SHA256");
            list.Columns[1].Width = 500;
            var bar = AddTab("重复文件", list);
            var folder = AddFolderBox(bar);
            AddButton(bar, "扫描", () =>
            {
                string root = folder.Text;
                // Captured by the callback and counted up on the background thread. Numbering
                // restarts with each scan.
                int groupNo = 0;
                list.Items.Clear();
                RunBackground(() =>
                {
                    DuplicateFileScanner.Find(root, g =>
                    {
                        // 候选组里哈希不同的也会报告: 只显示非空哈希与组内其他路径相同的那些
                        var sets = Enumerable.Range(0, g.Paths.Count)
                            .Where(i => g.PathHashes[i] != "")
                            .GroupBy(i => g.PathHashes[i])
                            .Where(set => set.Count() > 1);
                        // Example: hashes [A, A, "", B] give one set, indices 0 and 1. The empty
                        // hash is dropped, and B alone is dropped too.
                        foreach (var set in sets)
                        {
                            // Each matching hash set gets its own number, so one candidate group
                            // can produce several numbered groups.
                            string no = (++groupNo).ToString();
                            AddRows(list, set.Select(i => new ListViewItem(new[] { no, g.Paths[i], FormatSize(g.Size), set.Key })).ToArray());
                        }
                    }, SetProgress, () => cancelled);
                    Log(cancelled ? "重复文件扫描已停止" : "重复文件扫描完成");
                });
            });
        }

        // ---------- 软件管理 ----------

        private void AddSoftwareTab()
        {
            softwareList = NewList("编号", "状态", "名称", "发布者", "版本", "大小(MB)", "安装位置");
            softwareList.CheckBoxes = true;
            softwareList.Columns[0].Width = 60;
            softwareList.Columns[2].Width = 250;
            var bar = AddTab("软件管理", softwareList);
            AddButton(bar, "刷新", FillSoftware);
            AddButton(bar, "清理残留", () =>
            {
                // The folder is created on the UI thread before the background run writes .reg
                // backups into it.
                Directory.CreateDirectory(backupDir);
                // A lambda is needed because CleanResidue takes an extra backupDir argument, so it
                // does not match ItemAction.
                RunOnItems(TickedSoftware(), s => s.Name, (SoftwareItem s, out string m) => SoftwareScanner.CleanResidue(s, backupDir, out m), FillSoftware);
            });
            // SoftwareScanner.Uninstall already matches ItemAction, so it is passed directly.
            AddButton(bar, "卸载", () => RunOnItems(TickedSoftware(), s => s.Name, SoftwareScanner.Uninstall, FillSoftware));
            FillSoftware();
        }

        private void FillSoftware()
        {
            // Rescans synchronously on the UI thread and replaces softwareItems, so indices match
            // the rows again.
            softwareItems = SoftwareScanner.Scan();
            softwareList.Items.Clear();
            foreach (var s in softwareItems)
                softwareList.Items.Add(new ListViewItem(new[] { s.Id.ToString(), s.Status, s.Name, s.Publisher, s.Version, s.SizeMB, s.InstallLoc }) { Checked = s.Selected });
        }

        private List<SoftwareItem> TickedSoftware()
        {
            // Writes the ticks back by index, relying on rows and softwareItems matching one to
            // one. The result is a new list, so a later refresh does not change what the
            // background run iterates.
            for (int i = 0; i < softwareItems.Count; i++) softwareItems[i].Selected = softwareList.Items[i].Checked;
            return softwareItems.Where(s => s.Selected).ToList();
        }

        // ---------- 启动项 ----------

        private void AddStartupTab()
        {
            startupList = NewList("编号", "名称", "命令", "位置", "已启用", "受保护");
            startupList.Columns[0].Width = 50;
            startupList.Columns[2].Width = 350;
            var bar = AddTab("启动项", startupList);
            AddButton(bar, "刷新", FillStartup);
            // Disable and enable act on highlighted rows, because this list has no check boxes.
            AddButton(bar, "禁用", () => RunOnItems(SelectedStartup(), s => s.Name, StartupManager.Disable, FillStartup));
            AddButton(bar, "启用", () => RunOnItems(SelectedStartup(), s => s.Name, StartupManager.Enable, FillStartup));
            FillStartup();
        }

        private void FillStartup()
        {
            startupItems = StartupManager.Scan();
            startupList.Items.Clear();
            foreach (var s in startupItems)
                startupList.Items.Add(new ListViewItem(new[] { s.Id.ToString(), s.Name, s.Command, s.Location, s.Enabled ? "是" : "否", s.Protected ? "是" : "否" }));
        }

        /// <summary>
        /// Maps each selected row index to startupItems, in the order SelectedIndices gives.
        /// </summary>
        private List<StartupItem> SelectedStartup() => startupList.SelectedIndices.Cast<int>().Select(i => startupItems[i]).ToList();
    }
}
