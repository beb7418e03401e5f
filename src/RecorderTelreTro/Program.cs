/*
 * Runs Velopack startup without auto-applying updates, then shows the recorder window unless
 * another instance in this session holds the mutex.
 */
using Velopack;

namespace RecorderTelreTro;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        using var mutex = new Mutex(true, @"Local\TelreTroRecorder", out bool first);
        if (!first) return;
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new RecorderWindow());
    }
}
