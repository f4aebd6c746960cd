/*
 * Drives the built Setup.exe as its user does: the package check and the silent install run as
 * Mono processes, and the dialog runs through Setup's own Main on this thread, under Xvfb. The
 * stand-in payload in stubs/ never matches Payload, so each job must end in its refusal. Prints
 * "N passed, N failed" and exits 1 if any test failed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

static class SetupTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
    /// <summary>
    /// Loads Setup.exe into this process, so the tests can reach its non-public members through
    /// reflection as well as run it as a separate Mono process.
    /// </summary>
    static readonly Assembly Program = Assembly.LoadFrom(Exe);
    static readonly Type Setup = Program.GetType("Setup");
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    static void Check(bool condition, string what)
    {
        if (!condition) throw new Exception(what);
    }

    static T Field<T>(object owner, string name)
    {
        // Pass null as owner for a static field such as Texts, and a form instance for its
        // controls.
        return (T)Setup.GetField(name, Any).GetValue(owner);
    }

    static object Call(string method, params object[] args)
    {
        // Invoke passes null as the target, so only static methods work here; unwrapping
        // TargetInvocationException lets callers catch the method's own exception type, as the
        // InvalidDataException check below needs.
        try { return Setup.GetMethod(method, Any).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static int Run(string args, string temporary)
    {
        // The executable path is quoted so a path with spaces stays one argument; there is no
        // timeout, so a hung child blocks the test run.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
        // Mono takes its temporary folder from TMPDIR, so the child's temporary files land in the
        // given directory, where the caller can inspect them.
        info.EnvironmentVariables["TMPDIR"] = temporary;
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static void VerifyPackageRefusesStandIns()
    {
        Check(Run("/verify-package", Path.GetTempPath()) == 13, "exit code is not 13");
    }

    static void QuietInstallRefusesStandInAndCleansUp()
    {
        // A fresh, uniquely named directory means the leftover check below only sees folders made
        // by this run, and it is deleted whatever the outcome.
        string temporary = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // The system keeps the low byte of an exit code, so 1603 (0x643) reads back as 67.
            Check(Run("/quiet /desktop", temporary) == (1603 & 0xFF), "exit code is not 1603");
            Check(Directory.GetDirectories(temporary, "NorvoTra-*").Length == 0, "a NorvoTra-* folder was left behind");
        }
        finally { Directory.Delete(temporary, true); }
    }

    static void ResourcesPassOnlyWithTheirLowercaseDigest()
    {
        // The package check and Install rest on these: a matching digest passes and gives an exact
        // copy, a missing resource or another digest fails.
        byte[] image;
        using (Stream input = Program.GetManifestResourceStream("gameplay.jpg")) using (MemoryStream copy = new MemoryStream()) { input.CopyTo(copy); image = copy.ToArray(); }
        string digest;
        // Formatting each byte with "x2" gives 64 lowercase hex characters for the 32-byte hash.
        using (SHA256 sha = SHA256.Create()) digest = string.Concat(sha.ComputeHash(image).Select(b => b.ToString("x2")));
        Check((bool)Call("ResourceMatches", "gameplay.jpg", digest), "a matching digest is refused");
        Check(!(bool)Call("ResourceMatches", "missing.bin", digest), "a missing resource passes");
        string destination = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            Call("Extract", "gameplay.jpg", destination, digest);
            Check(File.ReadAllBytes(destination).SequenceEqual(image), "the extracted copy differs");
            // Removed so the second Extract starts with no file at the destination; the finally
            // block deletes again, which is harmless if nothing is there.
            File.Delete(destination);
            // The uppercase digest must raise InvalidDataException; the exception thrown by
            // Check(false) is not of that type, so it escapes the catch and fails the test.
            try { Call("Extract", "gameplay.jpg", destination, digest.ToUpperInvariant()); Check(false, "another digest passes Extract"); }
            catch (InvalidDataException) { }
        }
        finally { File.Delete(destination); }
    }

    static void DialogFollowsLanguageAndReportsFailedInstall()
    {
        string[][] texts = Field<string[][]>(null, "Texts");
        // An unlisted UI culture starts the list on English; a listed one on its own language.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
        // Passing true allows a non-public constructor; the form is only built to read its first
        // selection and is disposed right away, without being shown.
        using (Form unlisted = (Form)Activator.CreateInstance(Setup, true)) Check(Field<ComboBox>(unlisted, "language").SelectedIndex == 0, "an unlisted culture does not start on English");
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
        Exception failure = null;
        bool clicked = false, refused = false;
        DateTime deadline = DateTime.Now.AddSeconds(60);
        // A Windows Forms timer ticks on this thread inside the message loop that Main starts
        // below, so the handler can read and drive the dialog's controls.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType() == Setup);
            if (dialog == null) return;
            try
            {
                ComboBox language = Field<ComboBox>(dialog, "language");
                Label note = Field<Label>(dialog, "note"), status = Field<Label>(dialog, "status");
                Button action = Field<Button>(dialog, "action");
                if (!clicked)
                {
                    // Under de-DE the dialog is expected to open on row 3 of Texts.
                    Check(language.SelectedIndex == 3, "the UI culture's language is not selected");
                    language.SelectedIndex = 2;
                    string[] row = texts[2];
                    Check(note.Text == row[8] && Field<CheckBox>(dialog, "shortcut").Text == row[1] && action.Text == row[0] && status.Text == row[5], "the texts do not follow the language");
                    clicked = true;
                    // PerformClick runs the click handler before returning, so the busy state can
                    // be checked at once while the install carries on.
                    action.PerformClick();
                    Check(!action.Enabled && status.Text == row[3], "the install does not show it is busy");
                    return;
                }
                // The failure message box is closed as its user would close it.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != dialog).ToList()) { refused = true; box.Close(); }
                // Closing the dialog ends its message loop, so Main returns; until the failure
                // text appears, each tick only checks that 60 seconds have not passed.
                if (refused && action.Enabled && status.Text == texts[2][6]) dialog.Close();
                else Check(DateTime.Now < deadline, "the install did not end in the failure text");
            }
            catch (Exception e) { failure = e; timer.Stop(); dialog.Close(); }
        };
        timer.Start();
        // The cast to object makes the empty array the single argument of Main, rather than the
        // params array itself. An exception caught in a tick is kept, the dialog is closed so this
        // call returns, and the exception is rethrown afterwards.
        Check((int)Call("Main", (object)new string[0]) == 0, "the dialog's exit code is not 0");
        timer.Dispose();
        if (failure != null) throw failure;
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the thread that runs the dialog.
    /// </summary>
    [STAThread]
    static int Main()
    {
        int passed = 0, failed = 0;
        // Tests run in this order, and a thrown exception fails only its own test, so the later
        // tests still run.
        foreach (Action test in new Action[] { VerifyPackageRefusesStandIns, QuietInstallRefusesStandInAndCleansUp, ResourcesPassOnlyWithTheirLowercaseDigest, DialogFollowsLanguageAndReportsFailedInstall })
        {
            try { test(); passed++; Console.WriteLine("PASS " + test.Method.Name); }
            catch (Exception e) { failed++; Console.WriteLine("FAIL " + test.Method.Name + ": " + e.Message); }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed == 0 ? 0 : 1;
    }
}
