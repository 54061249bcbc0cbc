/*
 * Starts the desktop app and catches every unhandled UI-thread exception, which is written to a
 * diagnostic report. In smoke-test mode an error ends the app with exit code 1; otherwise the
 * first error shows one message box. It then creates the data folder and shows the main window,
 * and in smoke-test mode runs the smoke test once the window has loaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Pelnoren.Desktop;

public partial class App : Application
{
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(2) ?? "preview";
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnorenDesktop");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        bool smoke=e.Args.Contains("--smoke-test");
        bool reported=false;
        // Marking the exception handled keeps the app running after the error has been logged.
        DispatcherUnhandledException+=(_,args)=>{args.Handled=true;
            string log=Diagnostics.Report(args.Exception);
            if(smoke){Shutdown(1);return;}
            // Only the first error in a run shows a dialog; later errors are still written to the
            // log but stay silent.
            if(reported)return;
            reported=true;
            MessageBox.Show("Pelnoren encountered a desktop error ("+args.Exception.GetType().Name+", 0x"+args.Exception.HResult.ToString("X8")+").\n\nA safe diagnostic report was saved to:\n"+log+"\n\nThis report excludes credentials and stream URLs.","Pelnoren Desktop");};
        Directory.CreateDirectory(DataDirectory);
        MainWindow window=new();
        MainWindow=window;
        if(smoke)window.Loaded+=async(_,_)=>await WindowsSmoke.Run(window);
        MainWindow.Show();
    }
}
