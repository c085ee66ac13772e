/*
 * Installs a per-user launcher. Unless it is run with /S or /quiet, it asks for confirmation
 * first, then shows a small fixed window while a worker thread runs Install. Install copies three
 * embedded scripts into a folder under local application data. It downloads and unpacks the
 * Moonlight archive when Moonlight.exe is missing, and registers a daltavel: URL scheme and an
 * uninstall entry in the current user's registry. The worker reports progress through SetStatus
 * and closes the form when it ends, which lets Application.Run return; Main then returns 0 on
 * success, 1 on failure or 2 on cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;


internal static class Program
{
    /// <summary>
    /// Server root for the download; the environment variable, when set, replaces the built-in
    /// default.
    /// </summary>
    static string Api = Environment.GetEnvironmentVariable("DALTAVEL_API") ?? "https://portal.example";
    /// <summary>
    /// Install folder; Install, WriteResource and every registry value build their paths from it.
    /// </summary>
    static string Base = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaVel");
    /// <summary>
    /// Assigned in Main before the worker starts, so SetStatus always finds a label.
    /// </summary>
    static Label status;

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Forces TLS 1.2 for the WebClient download in Install.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        bool silent =
            Array.IndexOf(args, "/S") >= 0 ||
            Array.IndexOf(args, "/quiet") >= 0;
        // sem /S, avisa o que vai acontecer antes de tocar no computador
        if (!silent &&
            MessageBox.Show(
                "Instalar o DaltaVel Launcher neste computador?\n\n" +
                "Ele permite abrir o seu DALTAVEL com um clique a " +
                "partir do site portal.example.",
                "DaltaVel",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question) != DialogResult.OK)
            return 2;

        var form = new Form {
            Text = "DaltaVel Launcher", Width = 420, Height = 150,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false, MinimizeBox = false, ControlBox = false
        };
        status = new Label {
            Left = 20, Top = 25, Width = 380, Height = 60,
            Text = "Preparando...", Font = new Font("Segoe UI", 10)
        };
        form.Controls.Add(status);

        int code = 0;
        // The worker writes code here, and Main reads it only after Application.Run returns, which
        // happens once the finally block has closed the form.
        var t = new Thread(delegate () {
            try {
                Install();
                code = 0;
            } catch (Exception e) {
                code = 1;
                MessageBox.Show(
                    "A instalacao falhou: " + e.Message +
                    "\n\nTente de novo ou fale com o suporte.",
                    "DaltaVel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Close has to run on the UI thread; the empty catch ignores the case where the
                // form can no longer be invoked.
                try { form.Invoke(new Action(() => form.Close())); }
                catch { }
            }
        });
        // Starting on Shown rather than earlier guarantees the form's handle exists, so the
        // worker's Invoke calls have a target.
        form.Shown += (s, e) => t.Start();
        Application.Run(form);
        // Silent runs skip this success box, but a failure still shows the worker's error box.
        if (code == 0 && !silent) {
            MessageBox.Show(
                "DaltaVel Launcher instalado.\n\n" +
                "Volte ao site portal.example e clique em 'Abrir meu DALTAVEL'.",
                "DaltaVel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return code;
    }

    static void SetStatus(string s)
    {
        // Invoke blocks the worker until the label changes; swallowing exceptions keeps a status
        // update from aborting the install.
        try { status.Invoke(new Action(() => status.Text = s)); }
        catch { }
    }

    static void Install()
    {
        Directory.CreateDirectory(Base);
        SetStatus("Gravando arquivos...");
        WriteResource("connect.ps1");
        WriteResource("connect.cmd");
        WriteResource("uninstall.cmd");

        string mlDir = Path.Combine(Base, "Moonlight");
        string mlExe = Path.Combine(mlDir, "Moonlight.exe");
        // If Moonlight.exe already exists, the download is skipped entirely, so a repeat install
        // only rewrites the scripts and the registry.
        if (!File.Exists(mlExe)) {
            SetStatus("Baixando o Moonlight (30 MB)...");
            string zip = Path.Combine(Base, "moonlight.zip");
            using (var wc = new WebClient()) {
                wc.DownloadProgressChanged += (s, e) =>
                    SetStatus("Baixando o Moonlight... " +
                        e.ProgressPercentage + "%");
                // Turns the async download into a blocking one: the completion handler stores any
                // error and sets the event this thread waits on.
                var done = new ManualResetEvent(false);
                Exception err = null;
                wc.DownloadFileCompleted += (s, e) => {
                    err = e.Error;
                    done.Set();
                };
                wc.DownloadFileAsync(
                    new Uri(Api +
                            "/agent/drivers/moonlight-portable-x64.zip"),
                    zip);
                done.WaitOne();
                if (err != null)
                    throw new Exception("download do Moonlight: " +
                                        err.Message);
            }
            // A file under 10 × 1024 × 1024 = 10,485,760 bytes is treated as a truncated download.
            if (new FileInfo(zip).Length < 10 * 1024 * 1024)
                throw new Exception("download do Moonlight incompleto");

            SetStatus("Instalando o Moonlight...");
            // Removes any earlier extraction first, because ExtractToDirectory fails on files that
            // already exist.
            if (Directory.Exists(mlDir)) {
                Directory.Delete(mlDir, true);
            }
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, mlDir);
            File.Delete(zip);
            // Handles archives that wrap everything in a subfolder: the folder of the first
            // Moonlight.exe found has its entries moved up into mlDir, and is then deleted;
            // mlDir\x64\Moonlight.exe becomes mlDir\Moonlight.exe.
            if (!File.Exists(mlExe)) {
                var encontrado = Directory.GetFiles(mlDir, "Moonlight.exe",
                    SearchOption.AllDirectories);
                if (encontrado.Length == 0)
                    throw new Exception("Moonlight.exe nao encontrado");
                string origem = Path.GetDirectoryName(encontrado[0]);
                foreach (var item in Directory.GetFileSystemEntries(origem)) {
                    var destino = Path.Combine(mlDir, Path.GetFileName(item));
                    if (Directory.Exists(item))
                        Directory.Move(item, destino);
                    else
                        File.Move(item, destino);
                }
                Directory.Delete(origem, true);
            }
        }

        SetStatus("Registrando o link daltavel://...");
        // Per-user registration of the daltavel: scheme; opening a link runs connect.cmd with the
        // whole link as %1.
        using (var k = Registry.CurrentUser.CreateSubKey(
                   @"Software\Classes\daltavel")) {
            k.SetValue("", "URL:DaltaVel");
            k.SetValue("URL Protocol", "");
            using (var icon = k.CreateSubKey("DefaultIcon"))
                icon.SetValue("", "\"" + mlExe + "\",0");
            using (var cmd = k.CreateSubKey(@"shell\open\command"))
                cmd.SetValue("", "\"" +
                    Path.Combine(Base, "connect.cmd") + "\" \"%1\"");
        }
        // Adds the per-user installed-programs entry that runs uninstall.cmd; the two DWORD flags
        // hide modify and repair.
        using (var k = Registry.CurrentUser.CreateSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion" +
                   @"\Uninstall\DaltaVelLauncher")) {
            k.SetValue("DisplayName", "DaltaVel Launcher");
            k.SetValue("DisplayVersion", "1.0.0");
            k.SetValue("Publisher", "DaltaVel");
            k.SetValue("InstallLocation", Base);
            k.SetValue("DisplayIcon", mlExe);
            k.SetValue("UninstallString",
                       "\"" + Path.Combine(Base, "uninstall.cmd") + "\"");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        SetStatus("Pronto.");
    }

    static void WriteResource(string name)
    {
        var asm = Assembly.GetExecutingAssembly();
        // The name must match the embedded resource exactly; a missing resource throws, and the
        // worker in Main reports it as a failure.
        using (var src = asm.GetManifestResourceStream(name)) {
            if (src == null) throw new Exception("recurso ausente: " + name);
            using (var dst = File.Create(Path.Combine(Base, name)))
                src.CopyTo(dst);
        }
    }
}
