/*
 * Tests run the installer as a child process with the data root (XDG_DATA_HOME) pointed at a
 * private temp directory and the portal address (DALTAVEL_API) pointed at a loopback port, then
 * check exit codes, files under the DaltaVel folder and current-user registry keys. Portal picks
 * the port and optionally starts the Python stub there, Installer launches the process, Answer
 * presses keys in its dialogs through xdotool, and Exit waits for the result. xUnit disposes each
 * test instance afterwards, so Dispose kills that test's stub and deletes its data directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Cada teste roda o instalador como o usuario: mono, sob o Xvfb, numa pasta de dados so sua.
public class InstallerTests : IDisposable
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Root = Path.GetFullPath(Path.Combine(Here, "../../../.."));
    /// <summary>
    /// A fresh GUID per instance keeps each test's install from colliding with another's.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "daltavel-" + Guid.NewGuid().ToString("N"));
    string Folder => Path.Combine(data, "DaltaVel");
    Process portal;

    public void Dispose()
    {
        // Stays null when the test used Portal(false), so no stub is running.
        if (portal != null) portal.Kill();
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    [Fact]
    public void SilentInstall()
    {
        Assert.Equal(0, Exit(Installer(Portal(true), "/S")));
        foreach (var f in new[] { "connect.ps1", "connect.cmd", "uninstall.cmd", "Moonlight/Moonlight.exe", "Moonlight/dados.bin" })
            Assert.True(File.Exists(Path.Combine(Folder, f)), f);
        // Only Moonlight may sit beside the scripts, and it has no subfolders, so the archive's
        // contents must land directly in Moonlight.
        Assert.Single(Directory.GetDirectories(Folder));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Folder, "Moonlight")));
        Assert.False(File.Exists(Path.Combine(Folder, "moonlight.zip")));
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\daltavel\shell\open\command"))
            Assert.Equal("\"" + Path.Combine(Folder, "connect.cmd") + "\" \"%1\"", k.GetValue(""));
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DaltaVelLauncher"))
            Assert.Equal("\"" + Path.Combine(Folder, "uninstall.cmd") + "\"", k.GetValue("UninstallString"));
    }

    [Fact]
    public void InteractiveInstallAndCancel()
    {
        string api = Portal(true);
        var p = Installer(api, "");
        // Escape on the first dialog cancels: exit code 2 and no folder created.
        Answer("Escape");
        Assert.Equal(2, Exit(p));
        Assert.False(Directory.Exists(Folder));

        p = Installer(api, "");
        // Two dialogs appear in turn, each accepted with Return.
        Answer("Return");
        Answer("Return");
        Assert.Equal(0, Exit(p));
        Assert.True(File.Exists(Path.Combine(Folder, "Moonlight/Moonlight.exe")));
    }

    [Fact]
    public void ReinstallWithPortalDown()
    {
        // An empty Moonlight.exe stands for an earlier install; with nothing listening on the
        // portal port the silent run must still succeed.
        Directory.CreateDirectory(Path.Combine(Folder, "Moonlight"));
        File.WriteAllText(Path.Combine(Folder, "Moonlight/Moonlight.exe"), "");
        Assert.Equal(0, Exit(Installer(Portal(false), "/S")));
        Assert.True(File.Exists(Path.Combine(Folder, "connect.cmd")));
    }

    [Fact]
    public void FailureShowsMessageAndExits1()
    {
        // With no earlier install and no portal, even /S shows an error box that must be dismissed
        // before exit code 1.
        var p = Installer(Portal(false), "/S");
        Answer("Return");
        Assert.Equal(1, Exit(p));
    }

    [Fact]
    public void LinkStartsMoonlight()
    {
        Assert.Equal(0, Exit(Installer(Portal(true), "/S")));
        // The script must be able to execute the installed Moonlight.exe under Linux.
        Run("chmod", "+x " + Path.Combine(Folder, "Moonlight/Moonlight.exe"));
        foreach (var link in new[] { "daltavel://pc1.example/Steam%20Big%20Picture", "daltavel://pc1.example:47989/" })
            Run("dotnet", "pwsh -NoProfile -File " + Path.Combine(Folder, "connect.ps1") + " " + link);
        // "Steam%20Big%20Picture" arrives decoded as "Steam Big Picture", the port stays on the
        // host, and an empty path becomes Desktop.
        Assert.Equal("stream pc1.example Steam Big Picture\nstream pc1.example:47989 Desktop\n",
                     File.ReadAllText(Path.Combine(Folder, "Moonlight/moonlight.log")));
    }

    // o portal substituto numa porta livre; fora do ar, nada escuta nela
    string Portal(bool up)
    {
        // Port 0 makes the OS choose a free port; stopping the listener frees it for the stub.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        if (up) {
            portal = Process.Start(new ProcessStartInfo("python3", "stubs/portal.py " + port) {
                WorkingDirectory = Root, UseShellExecute = false
            });
            // Up to 100 retries 100 ms apart; after that the filter fails and the SocketException
            // propagates.
            for (int i = 0; ; i++) {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }
        return "http://127.0.0.1:" + port;
    }

    Process Installer(string api, string args)
    {
        var info = new ProcessStartInfo("mono", "DaltaVelLauncher.exe " + args) {
            WorkingDirectory = Here, UseShellExecute = false
        };
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        info.EnvironmentVariables["DALTAVEL_API"] = api;
        return Process.Start(info);
    }

    static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(60000), "o instalador nao terminou");
        return p.ExitCode;
    }

    // responde com a tecla a caixa "DaltaVel" e espera ela sumir; a tecla se perde se a caixa
    // ainda nao a atende, e entao vai de novo, so para a mesma caixa
    static void Answer(string key)
    {
        string box = null;
        // At most 100 passes 300 ms apart, about 30 s.
        for (int i = 0; i < 100; i++, Thread.Sleep(300)) {
            var shown = Run("xdotool", "search --onlyvisible --name ^DaltaVel$").Split('\n');
            // An empty search trims to "", so Split yields one empty entry, which means no window
            // yet.
            if (box == null && shown[0] != "")
                box = shown[0];
            if (box == null)
                continue;
            if (Array.IndexOf(shown, box) < 0)
                return;
            Run("xdotool", "key --window " + box + " " + key);
        }
        throw new TimeoutException("nenhuma caixa DaltaVel apareceu ou sumiu");
    }

    static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) {
            WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true
        });
        // Stdout is read to the end before waiting so a full pipe cannot block the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }
}
