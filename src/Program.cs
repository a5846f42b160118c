/*
 * Starts the XAML application after loading the Windows App SDK runtime through the bootstrapper.
 * It then registers COM wrappers and creates App on the UI thread, under a dispatcher-based
 * synchronization context. Failures are written to the error log and shown in a native message
 * box, because no XAML window exists yet.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

namespace CalendarWidget;

public static class Program
{
    /// <summary>
    /// The major version sits in the high 16 bits and the minor in the low 16, so 0x00010008 means
    /// 1.8.
    /// </summary>
    private const uint WindowsAppSDK_MajorMinor = 0x00010008; // 1.8 — как в .csproj (Windows App SDK Runtime 1.8)
    private const uint MB_OK = 0x00000000;
    internal const uint MB_ICONERROR = 0x00000010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(nint hWnd, string lpText, string lpCaption, uint uType);

    [STAThread]
    public static void Main(string[] args)
    {
        // Стартовый файл лога ошибок.
        var errorLogPath = AppPaths.ErrorLogPath;

        // Each call overwrites the log, so only the latest error is kept. Write failures are
        // swallowed so that error reporting cannot throw.
        void WriteError(string stage, string content)
        {
            try
            {
                File.WriteAllText(errorLogPath, $"[{DateTime.Now:O}] {stage}\r\n{content}", Encoding.UTF8);
            }
            catch
            {
                /* последняя попытка записи не удалась */
            }
        }

        try
        {
            // On failure, hr is shown as eight hex digits.
            if (!Bootstrap.TryInitialize(WindowsAppSDK_MajorMinor, out int hr))
            {
                var msg = $"Не удалось загрузить среду Windows App SDK (HRESULT=0x{hr:X8}).\n\nУстановите Windows App SDK Runtime или пересоберите с WindowsAppSDKSelfContained.";
                WriteError("Bootstrap.TryInitialize", $"HRESULT=0x{hr:X8}\r\n{msg}");
                try
                {
                    MessageBoxW(nint.Zero, msg + "\n\nПодробности: " + errorLogPath, "Расписание — ошибка", MB_ICONERROR);
                }
                catch { /* MessageBox */ }
                return;
            }

            WinRT.ComWrappersSupport.InitializeComWrappers();
            // The callback runs on the UI thread. The context must be set before App is
            // constructed so that awaits resume on that thread.
            Application.Start(_ =>
            {
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                new App();
            });
        }
        catch (Exception ex)
        {
            WriteError("Application.Start или позже", ex.ToString());
            try
            {
                MessageBoxW(nint.Zero, "Ошибка запуска приложения.\n\nПодробности записаны в:\n" + errorLogPath + "\n\n" + ex.Message, "Расписание — ошибка", MB_ICONERROR);
            }
            catch { /* MessageBox */ }
            // Rethrowing after logging keeps the original stack trace and still ends the process
            // with the exception.
            throw;
        }
    }
}
