using System;
using System.Windows.Forms;

namespace HiveDownloader
{
    // 骨架
    internal static class Updater
    {
        public static void CleanupOldFiles() { }
        public static int CheckInteractively(Action<string> say) { throw new NotImplementedException(); }
        public static int SelfTest(string manifest, bool apply) { throw new NotImplementedException(); }
        public static void StartBackgroundCheck(string[] args) { }
        public static void AttachToForm(Form f) { }
    }
}
