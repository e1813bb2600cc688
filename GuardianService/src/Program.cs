/*
 * Runs a PowerShell collection script on a background thread when hosted as a Windows service, or
 * once with a check flag from the command line. StartCollector launches each run and
 * WaitForCollector polls it, killing it after 85 seconds or when the shared stop event is set.
 * Timed-out, failed or unstartable runs become warning entries, then the loop pauses up to 60
 * seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

internal sealed class GuardianService : ServiceBase
{
    private Thread worker;
    /// <summary>
    /// OnStop sets this and both the run loop and WaitForCollector poll it, so stopping ends the
    /// pause and kills a running script. OnStart resets it for restarts.
    /// </summary>
    private readonly ManualResetEvent stopping = new ManualResetEvent(false);
    internal GuardianService()
    {
        ServiceName = "TT24GuardianPilot";
        CanStop = true;
    }
    protected override void OnStart(string[] args)
    {
        stopping.Reset();
        worker = new Thread(Collect);
        worker.IsBackground = true;
        worker.Start();
    }
    protected override void OnStop()
    {
        stopping.Set();
        // Waits at most 8 seconds; as a background thread the worker cannot keep the process alive
        // after that.
        if (worker != null) worker.Join(8000);
    }
    private static Process StartCollector(bool check)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var info = new ProcessStartInfo();
        info.FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        info.Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(dir, "Collect.ps1") + "\"" + (check ? " -CheckOnly" : "");
        info.UseShellExecute = false; info.CreateNoWindow = true; info.WorkingDirectory = dir;
        return Process.Start(info);
    }
    private void Collect()
    {
        while (!stopping.WaitOne(0))
        {
            try
            {
                using (Process p = StartCollector(false))
                {
                    if (!WaitForCollector(p, stopping))
                    {
                        // A run killed by a stop did not time out.
                        if (!stopping.WaitOne(0)) WriteStatus("Сбор отчёта остановлен по таймауту.");
                    }
                    else if (p.ExitCode != 0)
                    {
                        WriteStatus("Сбор или отправка отчёта не удались. Код " + p.ExitCode);
                    }
                }
            } catch (Exception e) { WriteStatus("Не удалось запустить сбор: " + e.GetType().Name); }
            stopping.WaitOne(TimeSpan.FromSeconds(60));
        }
    }
    private static void WriteStatus(string text)
    {
        try { EventLog.WriteEntry("TT24GuardianPilot", text, EventLogEntryType.Warning); }
        catch (Exception) { }
    }
    private static bool WaitForCollector(Process process, WaitHandle stop)
    {
        var timer = Stopwatch.StartNew();
        while (!process.WaitForExit(500))
        {
            // Checked only every 500 ms, so a run can overrun 85 seconds by about half a second.
            if (timer.Elapsed >= TimeSpan.FromSeconds(85) ||
                (stop != null && stop.WaitOne(0)))
            {
                // Kill throws InvalidOperationException if the script exited just before, which is
                // ignored here.
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.WaitForExit(3000);
                return false;
            }
        }
        return true;
    }
    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--check")
        {
            // A timed-out check returns 1.
            using (Process p = StartCollector(true)) { return WaitForCollector(p, null) ? p.ExitCode : 1; }
        }
        ServiceBase.Run(new GuardianService());
        return 0;
    }
}
