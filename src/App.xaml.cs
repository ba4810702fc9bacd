using System.Windows;

namespace Msu2GifWriter.Windows;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Startup failures are caught and reported instead of letting the process exit silently; the
    /// exit code is 1 in both failure paths.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += App_DispatcherUnhandledException;

        try
        {
            MainWindow window = new();
            MainWindow = window;
            window.Show();
        }
        catch (Exception error)
        {
            ShowStartupError(error);
            Shutdown(1);
        }
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled stops WPF from terminating abruptly, so the error box can
        // still be shown before the explicit shutdown.
        e.Handled = true;
        ShowStartupError(e.Exception);
        Shutdown(1);
    }

    private static void ShowStartupError(Exception error)
    {
        string? diagnosticPath = null;

        // Writing the diagnostic file is best effort; the path is kept only once the file has been
        // written, so a failed write omits the desktop hint from the message.
        try
        {
            string path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "KU-1-启动错误.txt");
            System.IO.File.WriteAllText(path, error.ToString());
            diagnosticPath = path;
        }
        catch
        {
            // The visible error box below is the primary diagnostic.
        }

        string message = "程序启动失败：\n\n" + error.Message;
        if (diagnosticPath is not null)
        {
            message += $"\n\n详细错误已保存到桌面：KU-1-启动错误.txt";
        }

        System.Windows.MessageBox.Show(
            message,
            "KU-1小工具启动错误",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
    }
}
