/*
 * Starts the WinUI application and keeps errors from ending it silently. The constructor
 * subscribes a handler for unhandled exceptions, and OnLaunched merges the standard control
 * resources and then creates and activates the main window. Both the handler and a failed launch
 * write the full exception text to the error log beside the executable, then show a native message
 * box that names that file. The handler marks the error as handled so the app keeps running, while
 * a launch failure exits.
 */
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;

namespace CalendarWidget
{
    public partial class App : Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// Holds the main window so it stays referenced for the life of the app.
        /// </summary>
        private Window? m_window;

        public App()
        {
            InitializeComponent();
            UnhandledException += OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            var ex = e.Exception;
            var path = AppPaths.ErrorLogPath;
            try
            {
                // Overwrites the log, so it holds only the latest exception; a failed write is
                // swallowed so the message box still appears.
                File.WriteAllText(path, ex.ToString(), System.Text.Encoding.UTF8);
            }
            catch
            {
            }

            try
            {
                ShowErrorBox("Ошибка: " + ex.Message, path);
            }
            catch
            {
            }

            // Marking the error handled stops the runtime from ending the process.
            e.Handled = true;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        private static void ShowErrorBox(string message, string path)
        {
            // A zero owner handle gives a standalone box, so it still shows when no window exists.
            MessageBoxW(IntPtr.Zero, message + "\n\nПодробности в: " + path, "Расписание",
                Program.MB_ICONERROR);
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            try
            {
                if (Resources == null)
                {
                    Resources = new ResourceDictionary();
                }

                if (Resources.MergedDictionaries != null)
                {
                    // Inserted at index 0 so the standard control styles come first and any
                    // dictionaries merged after them can override them.
                    Resources.MergedDictionaries.Insert(0, new Microsoft.UI.Xaml.Controls.XamlControlsResources());
                }

                m_window = new MainWindow();
                m_window.Activate();
            }
            catch (Exception ex)
            {
                var path = AppPaths.ErrorLogPath;
                try
                {
                    File.WriteAllText(path, ex.ToString(), System.Text.Encoding.UTF8);
                }
                catch
                {
                }

                ShowErrorBox("Ошибка при создании окна: " + ex.Message, path);
                // The window could not be built, so the app exits after the user has seen the
                // message.
                Exit();
            }
        }
    }
}
