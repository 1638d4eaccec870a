using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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

        private readonly List<CleanItem> cleanItems = Cleaner.GetCleanItems();
        private BufferedListView cleanList;

        public MainForm()
        {
            Text = "GarbageCleaner 垃圾清理 - " + (Cleaner.IsAdministrator() ? "管理员" : "非管理员(部分项目需要管理员权限)");
            Size = new Size(1000, 700);

            var stopButton = new Button { Text = "停止", Dock = DockStyle.Right };
            stopButton.Click += (s, e) => cancelled = true;
            var progressRow = new Panel { Dock = DockStyle.Top, Height = 26 };
            progressRow.Controls.Add(progressBar);
            progressRow.Controls.Add(stopButton);
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 180 };
            bottom.Controls.Add(logBox);
            bottom.Controls.Add(progressRow);
            Controls.Add(tabs);
            Controls.Add(bottom);

            AddCleanTab();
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

        private static BufferedListView NewList(params string[] columns)
        {
            var list = new BufferedListView { View = View.Details, FullRowSelect = true };
            foreach (var c in columns) list.Columns.Add(c, 150);
            return list;
        }

        private void Ui(Action action) => BeginInvoke(action);

        private void Log(string line) => Ui(() => logBox.AppendText(line + Environment.NewLine));

        private void SetProgress(int percent) => Ui(() => progressBar.Value = Math.Max(0, Math.Min(100, percent)));

        /// <summary>耗时工作放到后台线程, 结果经 BeginInvoke 回到界面</summary>
        private void RunBackground(Action work)
        {
            cancelled = false;
            progressBar.Value = 0;
            var t = new Thread(() =>
            {
                try { work(); }
                catch (Exception ex) { Log("[错误] " + ex.Message); }
            });
            t.IsBackground = true;
            t.Start();
        }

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
                ListViewGroup group = cleanList.Groups[it.Group] ?? cleanList.Groups.Add(it.Group, it.Group);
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
                    int row = i;
                    long size = ItemSize(cleanItems[i]);
                    Ui(() => cleanList.Items[row].SubItems[1].Text = FormatSize(size));
                    SetProgress((i + 1) * 100 / cleanItems.Count);
                }
                Log("扫描完成");
            });
        }

        private void StartClean()
        {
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
            if (it.Label.StartsWith("蓝屏转储")) return File.Exists(@"C:\Windows\MEMORY.DMP") ? new FileInfo(@"C:\Windows\MEMORY.DMP").Length : 0;
            return Cleaner.DirSize(it.Path);
        }
    }
}
