/*
 * Holds one row of a software list as plain public fields without behavior; SizeMB stays text and
 * Selected marks chosen rows.
 */
using System;

namespace GarbageCleaner
{
    // 数据模型
    public class SoftwareItem
    {
        public int Id;
        public string Status;
        public string Name;
        public string Publisher;
        public string Version;
        public string SizeMB;
        public string InstallLoc;
        public string UninstallStr;
        public string RegPath;
        public bool Selected;
    }
}
