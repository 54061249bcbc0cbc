/*
 * Builds a text crash report and appends it to desktop-error.log, returning the log path whether
 * or not the write succeeded. The report has a UTC timestamp, the app version, the OS and runtime
 * descriptions, and up to 8 exceptions along the InnerException chain. Each exception is listed
 * with its type, HRESULT and up to 30 stack frames.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Pelnoren.Desktop;

internal static class Diagnostics
{
    /// <summary>
    /// The PELNOREN_SMOKE_OUTPUT environment variable, when set, replaces the default Diagnostics
    /// folder under DataDirectory.
    /// </summary>
    public static string Folder=>Environment.GetEnvironmentVariable("PELNOREN_SMOKE_OUTPUT")??Path.Combine(App.DataDirectory,"Diagnostics");

    public static string Report(Exception error)
    {
        System.Text.StringBuilder report=new();
        report.AppendLine(DateTimeOffset.UtcNow.ToString("O"));
        report.AppendLine("Pelnoren "+Assembly.GetExecutingAssembly().GetName().Version);
        report.AppendLine(RuntimeInformation.OSDescription);
        report.AppendLine(RuntimeInformation.FrameworkDescription);
        int depth=0;
        // depth++ < 8 stops the loop after the eighth exception, even if the chain goes deeper.
        for(Exception? item=error;item is not null&&depth++<8;item=item.InnerException)
        {
            // The HRESULT is shown as eight hex digits, so -1 appears as 0xFFFFFFFF.
            report.AppendLine(item.GetType().FullName+" · HRESULT 0x"+item.HResult.ToString("X8"));
            foreach(StackFrame frame in new StackTrace(item,true).GetFrames().Take(30))
            {
                MethodBase? method=frame.GetMethod();
                // Only type names, method names and line numbers are written, not exception
                // messages. The line number is 0 when no symbol information is available.
                report.AppendLine("  "+method?.DeclaringType?.FullName+"."+method?.Name+" · line "+frame.GetFileLineNumber());
            }
        }

        string directory=Folder;
        string path=Path.Combine(directory,"desktop-error.log");
        // Write failures are swallowed so that reporting never throws inside the
        // unhandled-exception handler.
        try{Directory.CreateDirectory(directory);File.AppendAllText(path,report+Environment.NewLine);}
        catch(IOException){}catch(UnauthorizedAccessException){}
        return path;
    }
}
