/*
 * Integration tests for the launcher executable. Each test builds a throwaway folder, runs the
 * copied executable as a child process, and checks its exit code and the files that the script or
 * the launcher writes. Folder prepares the layout, Start launches the process, and Verify waits
 * for the --verify mode to finish. The last test drives the launcher's window with xdotool. Every
 * test builds its own folder, so the tests share no state.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the built MapaOffline.exe under Mono from a fresh folder holding the test's own
// ABRIR_PC_FULL.ps1, with stubs/ as the working directory so that the PowerShell stand-in is found.
public class LauncherTests
{
    private static string Folder(string script, bool runtime)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "Runtime"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapaOffline.exe"), Path.Combine(dir, "MapaOffline.exe"));
        // The script writes $NoBrowser to ran.txt before the test's own lines run, so ran.txt
        // proves the script ran and shows whether -NoBrowser was passed ("True" or "False").
        File.WriteAllText(Path.Combine(dir, "ABRIR_PC_FULL.ps1"), "param([switch]$NoBrowser)\nSet-Content \"$PSScriptRoot/ran.txt\" \"$NoBrowser\"\n" + script);
        // An empty file is enough here; the tests that pass false expect the launcher to stop
        // because this file is absent.
        if (runtime) File.WriteAllText(Path.Combine(dir, "Runtime", "pythonw.exe"), "");
        return dir;
    }

    private static Process Start(string folder, string args)
    {
        string stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
        return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "MapaOffline.exe") + "\" " + args)
        { UseShellExecute = false, WorkingDirectory = Path.Combine(stubs, "stubs") });
    }

    private static int Verify(string folder)
    {
        using (Process p = Start(folder, "--verify")) { p.WaitForExit(); return p.ExitCode; }
    }

    [Fact]
    public void VerifyRunsTheScriptWithNoBrowser()
    {
        string dir = Folder("exit 0", true);
        Assert.Equal(0, Verify(dir));
        Assert.Equal("True", File.ReadAllText(Path.Combine(dir, "ran.txt")).Trim());
    }

    [Fact]
    public void VerifyFailsWithoutRuntimeAndRunsNothing()
    {
        string dir = Folder("exit 0", false);
        Assert.Equal(1, Verify(dir));
        Assert.False(File.Exists(Path.Combine(dir, "ran.txt")));
    }

    [Fact]
    public void VerifyLogsStderrWhenTheScriptFails()
    {
        // More than a pipe buffer of stderr must still reach the log.
        string dir = Folder("[Console]::Error.Write('x' * 100000)\n[Console]::Error.WriteLine('mapa roto')\nexit 3", true);
        // The script exits with 3, but the launcher still reports 1.
        Assert.Equal(1, Verify(dir));
        Assert.Contains("mapa roto", File.ReadAllText(Path.Combine(dir, "Logs", "acceso.log")));
    }

    [Fact]
    public void VerifyKillsAScriptPastTheLimit()
    {
        string dir = Folder("Start-Sleep 90\nexit 0", true);
        Stopwatch watch = Stopwatch.StartNew();
        Assert.Equal(1, Verify(dir));
        // A 90-second sleep that ends between 29 and 60 seconds shows the launcher cut the script
        // off instead of waiting for it.
        Assert.InRange(watch.Elapsed.TotalSeconds, 29, 60);
    }

    [Fact]
    public void WindowRetriesAfterMissingFilesAndClosesOnSuccess()
    {
        string dir = Folder("exit 0", false);
        using (Process p = Start(dir, ""))
            try
            {
                // The retry prompt appearing while the process is still running shows that a
                // missing runtime keeps the window open instead of exiting.
                Assert.True(Process.Start("xdotool", "search --sync --onlyvisible --name \"Volver a intentar\"").WaitForExit(30000));
                Assert.False(p.HasExited);
                File.WriteAllText(Path.Combine(dir, "Runtime", "pythonw.exe"), "");
                // Clicks at a fixed point, 380,251, inside the window whose title starts with
                // "Mapa Offline ", which is taken to be the retry button.
                Process.Start("xdotool", "search --name \"^Mapa Offline .\" mousemove --window %1 380 251 click 1").WaitForExit();
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
                // Window mode runs the script without -NoBrowser.
                Assert.Equal("False", File.ReadAllText(Path.Combine(dir, "ran.txt")).Trim());
            }
            finally { if (!p.HasExited) p.Kill(); }
    }
}
