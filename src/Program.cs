/*
 * Starts the WinForms app only after taking a named mutex, so a second launch shows a warning and
 * exits. Debug and preview switches are read first because they pick the mutex name; the mutex is
 * released once the main form closes.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LiveAssistant
{
    internal static class Program
    {
        private static Mutex instanceMutex;

        [STAThread]
        static void Main()
        {
            bool createdNew = true;

            // 先看命令行 —— 调试开关必须早于全部逻辑。
            string[] cmd = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so the > 0 test counts only real arguments.
            bool debugMode = Array.IndexOf(cmd, "--debug") > 0 || Environment.GetEnvironmentVariable("LA_DEBUG") == "1";
            MainForm.DebugMode = debugMode;
            // UI 预览模式：--debug 且带 --ui-preview 时使用独立实例锁。
            bool uiPreview = debugMode && Array.IndexOf(cmd, "--ui-preview") > 0;

            // 二次启动保护：拒绝同一份 UserData 被两个金算盘智播进程共用浏览器的场景。
            // 调试带 --ui-preview 时用独立锁，不和主程序互斥。
            try
            {
                // The Local prefix scopes the name to the current session; initiallyOwned lets the
                // first process own it at once.
                instanceMutex = new Mutex(
                    initiallyOwned: true,
                    name: uiPreview ? "Local\\LiveAssistant.UIPreview" : "Local\\LiveAssistant.UserDataFolder",
                    createdNew: out createdNew);
            }
            catch
            {
                // 创建 Mutex 失败（受限环境）—— 宁可放行也不让正常用户卡死。
                createdNew = true;
            }
            if (!createdNew)
            {
                MessageBox.Show("金算盘智播已经在运行。\n\n两个实例会共用同一个浏览器数据目录，导致面板/自动化实例初始化失败（空白/未连接），请先关闭已打开的实例再启动。",
                    "dralato", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            finally
            {
                // The empty catches absorb failures when the mutex was never created or is not
                // owned.
                try { instanceMutex.ReleaseMutex(); } catch { }
                try { instanceMutex.Dispose(); } catch { }
            }
        }
    }
}
