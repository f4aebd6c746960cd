/*
 * Installs a game package for the current Windows user, either from a small Windows Forms dialog
 * or from the command line. Main picks the mode: a package check that only hashes the embedded
 * resources, a silent install, or the dialog. Both install paths call Install, which checks free
 * space and unpacks the embedded installer into a fresh temporary folder, verifying its hash after
 * writing. If the runtime is missing it unpacks, verifies and runs the runtime installer with
 * elevation, then runs msiexec and confirms the game executable exists. The dialog runs Install on
 * a worker thread and uses the shared busy and finished flags to block closing and to turn the
 * button into a launcher.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Expected lowercase hex SHA-256 digests of the two embedded resources, plus the product code
/// passed to MsiQueryProductState to tell an upgrade from a first install.
/// </summary>
static class Payload
{
    public const string MsiHash = "81c34781e29a100c1aa8b098788fba6b3974116ef3cb501004cccd90d4c89326";
    public const string RuntimeHash = "6ffdeeff6aae9f5dcd52217571b2c2a47de367af8aa3db953542bf25c4c29a0d";
    public const string ProductCode = "{D1963D70-9A2B-5EDB-A8D2-4FBCBACE0A9B}";
}

sealed class Setup : Form
{
    /// <summary>
    /// Per-user folder under local application data; it is shown read-only in the dialog, and
    /// Install fails if the game executable is not there after msiexec succeeds.
    /// </summary>
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NorvoTra", "City Underground");
    static readonly string Game = Path.Combine(Root, "CityUnderground.exe");

    static readonly string[] Languages = { "English", "Nederlands", "Français", "Deutsch", "Español", "Português", "Bahasa Indonesia" };
    static readonly string[] Codes = { "en", "nl", "fr", "de", "es", "pt", "id" };
    /// <summary>
    /// One row per entry in Languages, in the same order. Column meanings: 0 button, 1 shortcut
    /// label, 2 play, 3 installing, 4 done, 5 space hint, 6 failure, 7 restart needed, 8 intro
    /// note.
    /// </summary>
    static readonly string[][] Texts =
    {
        new[] { "Install", "Create a desktop shortcut", "Play", "Installing…", "Installation complete", "Allow 2 GB of free space to install.", "Installation could not finish. Close the game and retry.", "Restart Windows before playing.", "Install City Underground for this Windows account. You can also start the game from the Start menu." },
        new[] { "Installeren", "Snelkoppeling op het bureaublad", "Spelen", "Bezig met installeren…", "Installatie voltooid", "Maak 2 GB vrij voor de installatie.", "De installatie is niet voltooid. Sluit de game en probeer opnieuw.", "Start Windows opnieuw op voordat je speelt.", "Installeer City Underground voor dit Windows-account. Je kunt het spel ook via het Startmenu openen." },
        new[] { "Installer", "Créer un raccourci sur le Bureau", "Jouer", "Installation en cours…", "Installation terminée", "Prévoyez 2 Go d’espace libre.", "Installation incomplète. Fermez le jeu et réessayez.", "Redémarrez Windows avant de jouer.", "Installez City Underground pour ce compte Windows. Le jeu sera aussi disponible dans le menu Démarrer." },
        new[] { "Installieren", "Desktopverknüpfung erstellen", "Spielen", "Installation läuft…", "Installation abgeschlossen", "Halte 2 GB Speicher frei.", "Installation unvollständig. Schließe das Spiel und versuche es erneut.", "Starte Windows vor dem Spielen neu.", "Installiere City Underground für dieses Windows-Konto. Das Spiel ist danach auch im Startmenü verfügbar." },
        new[] { "Instalar", "Crear acceso directo en el escritorio", "Jugar", "Instalando…", "Instalación completada", "Reserva 2 GB de espacio libre.", "No se completó la instalación. Cierra el juego e inténtalo de nuevo.", "Reinicia Windows antes de jugar.", "Instala City Underground para esta cuenta de Windows. También podrás abrirlo desde el menú Inicio." },
        new[] { "Instalar", "Criar atalho no ambiente de trabalho", "Jogar", "A instalar…", "Instalação concluída", "Reserve 2 GB de espaço livre.", "Não foi possível concluir. Feche o jogo e tente de novo.", "Reinicie o Windows antes de jogar.", "Instale City Underground para esta conta do Windows. Também poderá abrir o jogo no menu Iniciar." },
        new[] { "Pasang", "Buat pintasan desktop", "Main", "Sedang memasang…", "Pemasangan selesai", "Sediakan 2 GB ruang kosong.", "Pemasangan belum selesai. Tutup permainan dan coba lagi.", "Mulai ulang Windows sebelum bermain.", "Pasang City Underground untuk akun Windows ini. Anda juga dapat menjalankan permainan dari menu Start." }
    };

    ComboBox language = new ComboBox();
    Label note = new Label(), status = new Label();
    CheckBox shortcut = new CheckBox();
    Button action = new Button();
    ProgressBar progress = new ProgressBar();
    bool busy, finished;

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected, so that case falls back to row 0, English.
    /// </summary>
    int lang { get { return Math.Max(0, language.SelectedIndex); } }
    string[] L { get { return Texts[lang]; } }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern int MsiQueryProductState(string product);

    static string Hash(Stream file)
    {
        // Formatted as lowercase hex without dashes so it can be compared directly with the
        // Payload constants.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    static bool ResourceMatches(string resource, string expected)
    {
        // A missing resource counts as a mismatch instead of being hashed.
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) return input != null && Hash(input) == expected;
    }

    static void Extract(string resource, string destination, string expected)
    {
        // CreateNew makes the copy fail instead of overwriting if the file already exists, which
        // cannot happen in the fresh folder Install creates.
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
        // The hash is taken from the written file, not the resource, so a truncated or altered
        // copy on disk is caught before it is run.
        using (FileStream file = File.OpenRead(destination)) if (Hash(file) != expected) throw new InvalidDataException(resource);
    }

    static bool HasRuntime()
    {
        // Both registry views are checked, so the runtime is found whichever view holds its key.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                Version version;
                // Installed must be the integer 1, as a DWORD reads back. The version may carry a
                // leading "v" and must be at least 14.50.35719.0; a missing Version value becomes
                // an empty string and fails to parse.
                if (key != null && object.Equals(key.GetValue("Installed"), 1) && Version.TryParse(Convert.ToString(key.GetValue("Version")).TrimStart('v', 'V'), out version) && version >= new Version(14, 50, 35719, 0)) return true;
            }
        return false;
    }

    static int Run(string exe, string args, bool elevate)
    {
        // Elevation needs shell execute with the "runas" verb, which shows the UAC prompt. The
        // non-elevated path starts the process directly.
        ProcessStartInfo info = new ProcessStartInfo(exe, args) { UseShellExecute = elevate };
        if (elevate) info.Verb = "runas";
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static int Install(bool desktop, bool quiet, Action<int> stage, string spaceMessage)
    {
        string temporary = Path.GetTempPath();
        // The temp drive and the target drive each need 2,000,000,000 bytes free; Distinct skips a
        // second check when both paths share a root, such as C:\ and c:\.
        foreach (string drive in new[] { Path.GetPathRoot(temporary), Path.GetPathRoot(Root) }.Distinct(StringComparer.OrdinalIgnoreCase))
            if (new DriveInfo(drive).AvailableFreeSpace < 2000000000L) throw new IOException(spaceMessage);
        // A new GUID-named folder per run keeps extracted files from clashing with earlier runs.
        string work = Path.Combine(temporary, "NorvoTra-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        string msi = Path.Combine(work, "CityUnderground-x64.msi");
        string runtime = Path.Combine(work, "vc_redist.x64.exe");
        bool pending = false;
        try
        {
            stage(10);
            Extract("game.msi", msi, Payload.MsiHash);
            stage(35);
            if (!HasRuntime())
            {
                Extract("vc.exe", runtime, Payload.RuntimeHash);
                // Only the runtime installer is elevated; msiexec runs unelevated because the
                // product installs per user.
                int runtimeCode = Run(runtime, "/install " + (quiet ? "/quiet" : "/passive") + " /norestart", true);
                // 3010 means success with a restart needed, and 1638 means a version is already
                // installed; either passes, but HasRuntime must still report true afterwards.
                pending = runtimeCode == 3010;
                if ((runtimeCode != 0 && runtimeCode != 1638 && !pending) || !HasRuntime()) throw new InvalidOperationException("Microsoft Visual C++: " + runtimeCode);
            }
            stage(55);
            // State 5 means the product is already installed for this user, so it is reinstalled
            // rather than added.
            bool upgrade = MsiQueryProductState(Payload.ProductCode) == 5;
            string options = " /norestart " + (quiet ? "/qn" : "/qb!");
            // On upgrade, Core is reinstalled with files, registry and shortcuts forced, and the
            // Desktop feature is added or removed to match the checkbox. A first install adds Core
            // and optionally Desktop.
            if (upgrade) options += " REINSTALL=Core REINSTALLMODE=amus " + (desktop ? "ADDLOCAL=Desktop" : "REMOVE=Desktop");
            else options += desktop ? " ADDLOCAL=Core,Desktop" : " ADDLOCAL=Core";
            int code = Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + msi + "\"" + options, false);
            // Other msiexec failure codes are returned unchanged for the caller to report; only
            // exceptions signal other failures.
            if (code != 0 && code != 3010) return code;
            if (!File.Exists(Game)) throw new FileNotFoundException(Game);
            stage(100);
            // A restart needed by either installer is reported as 3010. For example, runtime 3010
            // plus msiexec 0 still returns 3010.
            return pending || code == 3010 ? 3010 : 0;
        }
        finally
        {
            // Runs even after failure. Deleting a file that was never extracted does not throw,
            // and removing the folder is left alone if it is not empty.
            foreach (string file in new[] { msi, runtime }) try { File.Delete(file); } catch (IOException) { }
            try { Directory.Delete(work, false); } catch (IOException) { }
        }
    }

    static Label Caption(string text, int height)
    {
        return new Label { Text = text, Width = 420, Height = height, AutoEllipsis = false, TextAlign = ContentAlignment.MiddleLeft };
    }

    void RefreshLanguage()
    {
        // After an install starts or finishes, the status and button show progress or results, so
        // a language change must not reset them.
        if (busy || finished) return;
        note.Text = L[8];
        shortcut.Text = L[1];
        action.Text = L[0];
        status.Text = L[5];
    }

    Setup()
    {
        Text = "City Underground";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(480, 545);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScroll = true;

        PictureBox hero = new PictureBox { Dock = DockStyle.Top, Height = 130, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(17, 31, 34) };
        // The image is copied into a new Bitmap so the resource stream and the decoded image can
        // both be disposed.
        using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("gameplay.jpg")) using (Image source = Image.FromStream(image)) hero.Image = new Bitmap(source);
        FlowLayoutPanel content = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20, 8, 12, 8) };
        // WinForms docks controls in reverse order of addition, so the top picture docks first and
        // the content panel fills the space below it.
        Controls.Add(content);
        Controls.Add(hero);

        Label title = Caption("City Underground", 38);
        title.Font = new Font(Font.FontFamily, 19F, FontStyle.Bold);
        content.Controls.Add(title);

        language.DropDownStyle = ComboBoxStyle.DropDownList;
        language.Width = 200;
        language.AccessibleName = "Language";
        language.Items.AddRange(Languages);
        // An unlisted UI culture makes IndexOf return -1, which falls back to English.
        language.SelectedIndex = Math.Max(0, Array.IndexOf(Codes, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
        content.Controls.Add(language);

        note = Caption("", 52);
        content.Controls.Add(note);

        TextBox destination = new TextBox { ReadOnly = true, Width = 414, Text = Root, AccessibleName = "City Underground" };
        content.Controls.Add(destination);

        shortcut.AutoSize = true;
        // Ticked by default only when a desktop shortcut with this name already exists.
        shortcut.Checked = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "City Underground.lnk"));
        content.Controls.Add(shortcut);

        status = Caption("", 53);
        content.Controls.Add(status);

        progress.Width = 414;
        progress.Height = 12;
        content.Controls.Add(progress);

        action.AutoSize = true;
        action.MinimumSize = new Size(145, 34);
        content.Controls.Add(action);
        AcceptButton = action;

        language.SelectedIndexChanged += delegate { RefreshLanguage(); };
        RefreshLanguage();
        // Closing is refused while an install runs, so the temporary files are cleaned up and the
        // dialog is not disposed under the worker.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        action.Click += async delegate
        {
            // After a successful install the same button launches the game from its folder and
            // closes the dialog.
            if (finished) { Process.Start(new ProcessStartInfo(Game) { WorkingDirectory = Root }); Close(); return; }
            bool desktop = shortcut.Checked;
            // The checkbox state and the space message are read here on the UI thread, so the
            // worker never touches controls.
            string message = L[5];
            busy = true;
            action.Enabled = false; shortcut.Enabled = false; language.Enabled = false;
            status.Text = L[3];
            try
            {
                int code = await System.Threading.Tasks.Task.Run(() => Install(desktop, false, delegate(int p)
                {
                    // Install calls this from a pool thread, so the progress update is posted back
                    // to the UI thread.
                    BeginInvoke(new Action(delegate { progress.Value = p; }));
                }, message));
                // The dialog treats any result other than 0 or 3010 as an error; the catch block
                // shows it and re-enables the controls.
                if (code != 0 && code != 3010) throw new InvalidOperationException("Windows Installer: " + code);
                finished = true;
                progress.Value = 100; status.Text = code == 3010 ? L[7] : L[4];
                // When a restart is needed, Play stays disabled and the language box stays locked.
                action.Text = L[2]; action.Enabled = code == 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, L[6] + "\n\n" + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // finished stays false, so the next click runs the whole install again.
                action.Enabled = true; language.Enabled = true; shortcut.Enabled = true;
                status.Text = L[6];
            }
            finally { busy = false; }
        };
    }

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("/verify-package", StringComparer.OrdinalIgnoreCase))
        {
            // Exit code 0 means both resources match their digests; 13 means a mismatch or a read
            // error.
            try { return ResourceMatches("game.msi", Payload.MsiHash) && ResourceMatches("vc.exe", Payload.RuntimeHash) ? 0 : 13; }
            catch (IOException) { return 13; }
        }
        if (args.Contains("/quiet", StringComparer.OrdinalIgnoreCase))
        {
            // Silent mode has no progress display, and any exception becomes 1603. Otherwise the
            // exit code is Install's result, such as 0, 3010 or a failing msiexec code.
            try { return Install(args.Contains("/desktop", StringComparer.OrdinalIgnoreCase), true, delegate { }, "2 GB"); }
            catch (Exception) { return 1603; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Setup());
        return 0;
    }
}
