namespace GarbageCleaner
{
    public class StartupItem
    {
        public int Id;
        public string Name;
        public string Command;
        public string Location;   // HKCU注册表 / HKLM注册表 / 启动文件夹 / 任务计划
        public bool Enabled;
        /// <summary>
        /// A protected item cannot be disabled.
        /// </summary>
        public bool Protected;    // 受保护的不能禁用
        public string RegValue;   // 注册表值名(用于删除)
        public string RegKeyPath; // 注册表路径
        public string FilePath;   // 启动文件夹文件路径
    }
}
