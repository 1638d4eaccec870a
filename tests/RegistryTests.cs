/*
 * Tests SoftwareScanner and StartupManager against uninstall and Run entries written under HKCU.
 * The status the scanner gives an entry decides whether uninstall or residue cleanup is allowed.
 * Disabling a startup value moves it to a backup location, and enabling restores it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GarbageCleaner;
using Microsoft.Win32;
using Xunit;

// HKCU is the scratch HOME's; reg.exe is the stand-in of stubs/, first on PATH.
public class RegistryTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// A unique backup folder per instance. xUnit creates a new instance for each test.
    /// </summary>
    private readonly string backupDir = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Creates or opens the subkey under the uninstall key and writes its display name and
    /// uninstall command.
    /// </summary>
    private static void AddEntry(string key, string name, string uninstallString)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + @"\" + key))
        {
            k.SetValue("DisplayName", name);
            k.SetValue("UninstallString", uninstallString);
        }
    }

    [Fact]
    public void Software_StatusDecidesWhatMayBeCleanedOrUninstalled()
    {
        string uninstaller = Path.Combine(Path.GetTempPath(), "unins-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(uninstaller, "");
        AddEntry("GcOk", "测试软件甲", "\"" + uninstaller + "\" /S");
        AddEntry("GcGone", "测试软件乙", "\"/nonexistent/unins000.exe\" /S");
        // The first entry's uninstaller exists, the second's path does not, and the third has a
        // valid uninstaller but a driver-like name. The statuses expected for each are checked
        // below.
        AddEntry("GcDrv", "Test Driver 丙", "\"" + uninstaller + "\" /S");
        // Unquoted, with a space in the folder name, as under Program Files.
        string spaced = Path.Combine(Path.GetTempPath(), "Gc Apps " + Guid.NewGuid().ToString("N"), "unins.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(spaced));
        File.WriteAllText(spaced, "#!/bin/sh\n");
        // Made executable so Uninstall can launch it. The script only exits.
        Process.Start("chmod", "+x \"" + spaced + "\"").WaitForExit();
        AddEntry("GcSpace", "测试软件丁", spaced + " /S");
        Directory.CreateDirectory(backupDir);

        var items = SoftwareScanner.Scan();
        var ok = items.Single(i => i.Name == "测试软件甲");
        var gone = items.Single(i => i.Name == "测试软件乙");
        Assert.Equal("正常安装", ok.Status);
        Assert.Equal("疑似残留", gone.Status);
        Assert.Equal("系统组件(建议保留)", items.Single(i => i.Name == "Test Driver 丙").Status);
        var space = items.Single(i => i.Name == "测试软件丁");
        Assert.Equal("正常安装", space.Status);
        // An unquoted command whose folder contains a space still runs. On failure the assert
        // shows the message.
        Assert.True(SoftwareScanner.Uninstall(space, out string message), message);

        // A suspected-residue entry is refused for uninstall, and a normal install is refused for
        // cleanup.
        Assert.False(SoftwareScanner.Uninstall(gone, out message));
        Assert.Contains("拒绝卸载", message);
        Assert.False(SoftwareScanner.CleanResidue(ok, backupDir, out message));
        Assert.Contains("拒绝清理", message);

        // On success the message is the path of the .reg backup, which names the program.
        // Afterward the entry is gone from Scan, while the intact entry's key remains.
        Assert.True(SoftwareScanner.CleanResidue(gone, backupDir, out message));
        Assert.StartsWith(backupDir, message);
        Assert.Contains("测试软件乙", File.ReadAllText(message));
        Assert.DoesNotContain(SoftwareScanner.Scan(), i => i.Name == "测试软件乙");
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Uninstall + @"\GcOk"));
    }

    [Fact]
    public void Startup_DisableMovesToBackupKeyAndEnableBringsItBack()
    {
        using (var run = Registry.CurrentUser.CreateSubKey(Run))
        {
            run.SetValue("GcPlain", "/usr/bin/gc-plain --tray");
            // GcGuard's command makes it protected, as the refusal below shows.
            run.SetValue("GcGuard", "/usr/bin/defender-tray");
        }
        StartupManager.SetBackupDir(backupDir);

        var guard = StartupManager.Scan().Single(i => i.Name == "GcGuard");
        Assert.False(StartupManager.Disable(guard, out string message));
        Assert.Equal("受保护项目, 拒绝禁用", message);

        var plain = StartupManager.Scan().Single(i => i.Name == "GcPlain");
        Assert.Equal("HKCU Run", plain.Location);
        Assert.True(StartupManager.Disable(plain, out message), message);
        Assert.Null(Registry.CurrentUser.OpenSubKey(Run).GetValue("GcPlain"));
        // Disabling writes exactly one .reg backup, named after the value.
        Assert.Single(Directory.GetFiles(Path.Combine(backupDir, "startup"), "GcPlain_*.reg"));

        var disabled = StartupManager.Scan().Single(i => i.Name == "GcPlain");
        // The disabled item still appears in Scan from the backup key, and it cannot be disabled
        // again.
        Assert.Equal("备份键(已禁用)", disabled.Location);
        Assert.False(StartupManager.Disable(disabled, out message));
        // The program puts its value back and it is disabled again: both commands are kept.
        using (var run = Registry.CurrentUser.CreateSubKey(Run)) run.SetValue("GcPlain", "/usr/bin/gc-plain --v2");
        // A second disable of the same name keeps the earlier backup and stores the new command
        // under GcPlain (2).
        Assert.True(StartupManager.Disable(StartupManager.Scan().Single(i => i.Name == "GcPlain" && i.Enabled), out message), message);
        Assert.Equal("/usr/bin/gc-plain --v2", StartupManager.Scan().Single(i => i.Name == "GcPlain (2)").Command);
        // Enabling the first disabled item puts its original command back into Run.
        Assert.True(StartupManager.Enable(disabled, out message), message);
        Assert.Equal("/usr/bin/gc-plain --tray", Registry.CurrentUser.OpenSubKey(Run).GetValue("GcPlain"));
        Assert.Equal("HKCU Run", StartupManager.Scan().Single(i => i.Name == "GcPlain").Location);
        // The protected value is still in Run at the end.
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Run).GetValue("GcGuard"));
    }
}
