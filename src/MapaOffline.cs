/*
 * Runs a PowerShell script from the program's own folder through the system powershell.exe and
 * reports the outcome in a small fixed-layout window. Both the Shown event and the retry button
 * call Open, which runs the blocking RunLauncher on a worker thread. On success Open writes a
 * desktop shortcut and closes the window. On failure it shows the exception message and offers a
 * retry. With exactly the argument --verify, Main shows no window, runs the launcher synchronously
 * with -NoBrowser, and sets exit code 1 on any failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class MapaOffline : Form
{
    private readonly string root;
    private Label status;
    private Button retry;
    private ProgressBar progress;

    public MapaOffline()
    {
        // BaseDirectory normally ends with a backslash, which is trimmed so the path ends at the
        // folder name.
        root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        Text = "Mapa Offline · Recursos Hídricos";
        ClientSize = new Size(490, 285);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        PictureBox logo = new PictureBox
        {
            Location = new Point(28, 28), Size = new Size(85, 85), SizeMode = PictureBoxSizeMode.Zoom
        };
        // The embedded resource name must match exactly, or the constructor throws before the
        // window appears.
        logo.Image = Image.FromStream(typeof(MapaOffline).Assembly.GetManifestResourceStream("Mapa_Offline.png"));
        Controls.Add(logo);
        Controls.Add(new Label
        {
            Text = "Mapa Offline", Location = new Point(130, 32), Size = new Size(330, 40),
            Font = new Font("Segoe UI", 21, FontStyle.Bold)
        });
        Controls.Add(new Label
        {
            Text = "Calles, recursos y fotografías de CABA",
            Location = new Point(132, 80), Size = new Size(340, 35), Font = new Font("Segoe UI", 10)
        });
        status = new Label { Location = new Point(30, 134), Size = new Size(430, 65), Font = new Font("Segoe UI", 11) };
        Controls.Add(status);
        progress = new ProgressBar { Location = new Point(30, 211), Size = new Size(430, 8), Style = ProgressBarStyle.Marquee };
        Controls.Add(progress);
        retry = new Button { Text = "Volver a intentar" }; retry.SetBounds(300, 235, 160, 32); retry.Visible = false;
        retry.Click += async (s, e) => await Open();
        Controls.Add(retry);
        // Starting from Shown rather than the constructor lets the window paint before the launch
        // begins.
        Shown += async (s, e) => await Open();
    }

    private static void RunLauncher(string folder, bool verify)
    {
        string launcher = Path.Combine(folder, "ABRIR_PC_FULL.ps1");
        // Both the script and Runtime\pythonw.exe must exist before anything is started, and this
        // message becomes the status text in the window.
        if (!File.Exists(launcher) || !File.Exists(Path.Combine(folder, "Runtime", "pythonw.exe")))
            throw new Exception("Faltan archivos. Copiá la carpeta Mapas_PC_FULL completa y usá el acceso directo del escritorio.");
        // PowerShell is located under the system directory rather than found through PATH.
        // Redirecting stderr requires UseShellExecute to be false.
        using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -ExecutionPolicy Bypass -File \"" + launcher + "\"" + (verify ? " -NoBrowser" : ""))
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = folder, RedirectStandardError = true }))
        {
            // Waits at most 30000 ms, then kills the process, ignoring any failure to kill it.
            // Stderr is read while waiting, so a full pipe cannot block the script. A non-zero exit
            // code overwrites Logs/acceso.log with that output.
            Task<string> errRead = p.StandardError.ReadToEndAsync(); if (!p.WaitForExit(30000)) { try { p.Kill(); } catch {} throw new Exception("El inicio demoró demasiado. Volvé a intentar; si persiste, revisá la carpeta Logs."); } string err = errRead.Result; if (p.ExitCode != 0) { Directory.CreateDirectory(Path.Combine(folder, "Logs")); File.WriteAllText(Path.Combine(folder, "Logs", "acceso.log"), err); throw new Exception("No se pudo abrir el mapa. Cerrá otras copias de PC FULL y volvé a intentar. El detalle quedó en Logs/acceso.log."); }
        }
    }

    private void Shortcut()
    {
        try
        {
            // The shortcut is created through late binding to the COM object, and any failure is
            // swallowed so it never turns a successful launch into an error.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mapa Offline.lnk"));
            // The ",0" suffix picks the first icon in the executable. Save replaces any existing
            // shortcut of that name.
            shortcut.TargetPath = Application.ExecutablePath; shortcut.WorkingDirectory = root; shortcut.IconLocation = Application.ExecutablePath + ",0"; shortcut.Description = "Consultar calles, recursos y fotografías sin internet"; shortcut.Save();
        }
        catch {}
    }

    private async Task Open()
    {
        retry.Visible = false; progress.Visible = true; status.Text = "Preparando la consulta offline…";
        // After the await, execution continues on the UI thread, so the controls can be updated
        // directly. The 600 ms pause keeps the success message visible before Close ends
        // Application.Run.
        try { await Task.Run(() => RunLauncher(root, false)); Shortcut(); status.Text = "Mapa abierto. Ya podés consultar los recursos."; await Task.Delay(600); Close(); }
        catch (Exception ex) { status.Text = ex.Message; progress.Visible = false; retry.Visible = true; }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Any other arguments open the window normally.
        if (args.Length == 1 && args[0] == "--verify")
        {
            try { RunLauncher(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), true); } catch { Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MapaOffline());
    }
}
