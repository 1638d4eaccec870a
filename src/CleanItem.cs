/*
 * Holds one cleanable entry: its display text, path, group and tick state, plus flags that pick a
 * special cleaning method.
 */
namespace GarbageCleaner
{
    // 清理项
    public class CleanItem
    {
        public string Label;
        public string Path;
        public string Note;
        public string Group;
        public bool Checked;
        public bool IsFile;      // 目录中的一组文件(缩略图缓存)
        public bool IsRecycle;   // 回收站
        public bool IsApp;       // 应用缓存(微信/QQ/开发环境)
        public bool IsWinOld;    // 旧版Windows
        public bool IsHiber;     // 休眠文件
    }
}
