/*
 * Tests run the built installer under mono in a private copy of the build output, close its
 * message boxes with xdotool, and check what the run left: printers.txt, registry.txt and
 * docuPrinter.ini in the copy, and the logs and settings.xml under the shared data folder. The
 * constructor makes the copy, and Replace swaps or removes files in it to provoke failures.
 * Install clears the data folder, runs the installer and returns the distinct box titles seen.
 * AssertSdkRegisteredAndSettingsApplied holds the checks shared by every run that ends normally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Install_docuPrinter.Tests
{
    // Each test starts the built installer as the README does, in a fresh copy of the build output,
    // and reads what the run left. They share the data folder, so they run one after another.
    public class InstallerTests : IDisposable
    {
        private const string CriticalBox = "Critical Error. Unable to continue";
        private const string PdfBox = "Skyline Cloud Printer";
        private const string DataDir = "/usr/share/zalriVex Direct/Skyline/Driver";
        private static readonly string LogDir = Path.Combine(DataDir, "Log");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// copy, which Dispose deletes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));

        public InstallerTests()
        {
            var tests = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); // tests/bin/<configuration>/net48
            // Four parents up from tests/bin/Debug/net48 is the repository root, so the build is
            // read from src/bin/Debug/net48, matching the tests' configuration and framework.
            string build = Path.Combine(tests.Parent.Parent.Parent.Parent.FullName, "src", "bin", tests.Parent.Name, tests.Name);
            Directory.CreateDirectory(_dir);
            foreach (string file in Directory.GetFiles(build))
            {
                File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
            }
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// A missing file reads as an empty string, so assertions compare against it instead of
        /// throwing.
        /// </summary>
        private string Read(string file) => File.Exists(Path.Combine(_dir, file)) ? File.ReadAllText(Path.Combine(_dir, file)) : string.Empty;

        // Replaces a file of the installation; an executable one when content is given, none when not.
        private void Replace(string file, string content)
        {
            File.Delete(Path.Combine(_dir, file));
            if (content != null)
            {
                File.WriteAllText(Path.Combine(_dir, file), content);
                // The content becomes a shell script, so it must be executable for the installer
                // to start it; with null content the file is simply left absent.
                Process.Start("chmod", "+x \"" + Path.Combine(_dir, file) + "\"").WaitForExit();
            }
        }

        // Runs the installer, closing each message box as a person would; returns the boxes' titles.
        private List<string> Install()
        {
            // Clearing the data folder first keeps logs and settings.xml from an earlier test out
            // of this run's checks.
            if (Directory.Exists(DataDir))
            {
                Directory.Delete(DataDir, true);
            }

            var start = new ProcessStartInfo("mono", "Install_docuPrinter.exe") { WorkingDirectory = _dir, UseShellExecute = false };
            // Lets mono resolve the installer's Windows-style paths, such as backslashes and
            // differing letter case, on this file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Putting the copy first means commands started by name resolve to the files in this
            // copy before any installed elsewhere.
            start.EnvironmentVariables["PATH"] = _dir + ":" + Environment.GetEnvironmentVariable("PATH");
            // Native libraries are looked up in the copy, so the docuPrinter.dll placed there is
            // the one loaded.
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = _dir;
            var boxes = new List<string>();
            using (Process installer = Process.Start(start))
            {
                // The installer is polled every 250 ms; after 240 polls, about a minute, it is
                // killed and the test fails.
                for (int wait = 0; !installer.WaitForExit(250); wait++)
                {
                    if (wait == 240)
                    {
                        installer.Kill();
                        throw new TimeoutException("The installer did not end within a minute.");
                    }

                    foreach (string title in new[] { CriticalBox, PdfBox })
                    {
                        // xdotool exits with 0 only when a window with this title was found and
                        // sent Return; each title is recorded once, in the order first seen,
                        // however often its box appears.
                        Process xdotool = Process.Start("xdotool", "search --name \"" + title + "\" key --window %1 Return");
                        xdotool.WaitForExit();
                        if (xdotool.ExitCode == 0 && !boxes.Contains(title))
                        {
                            boxes.Add(title);
                        }
                    }
                }
            }

            return boxes;
        }

        private static string Log(string file) => File.Exists(Path.Combine(LogDir, file)) ? File.ReadAllText(Path.Combine(LogDir, file)) : string.Empty;

        // Debug.txt's messages, without their times.
        private static string[] DebugMessages() =>
            Log("Debug.txt").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring(line.IndexOf('\t') + 1)).ToArray();

        private void AssertSdkRegisteredAndSettingsApplied()
        {
            // registry.txt must hold exactly one entry: the class id and the path of
            // docuPrinter.dll inside this copy.
            Assert.Equal("{3BED362E-698D-4A20-8909-E18255484DA7}\t" + Path.Combine(_dir, "docuPrinter.dll") + "\n", Read("registry.txt"));
            // One line per SDK setter, in the order the interface declares them, with the value
            // the installer set.
            Assert.Equal("DocumentOutputFormat=PDF\nDocumentOutputName=%title%\nPDFAutoRotatePage=PageByPage\nPDFEmbedAllFonts=true\n" +
                         "HideSaveAsWindow=true\nDefaultAction=1\nHideConvertingWindow=false\n", Read("docuPrinter.ini"));
            // The run must end with these two messages, the settings being applied just before
            // exit.
            Assert.Equal(new[] { "All settings applied", "Exiting installer" }, DebugMessages().Skip(DebugMessages().Length - 2));
            Assert.Equal(string.Empty, Log("Error.txt"));
        }

        [Fact]
        public void FreshInstallAddsThePrinterRegistersTheSdkAndAppliesThePdfSettings()
        {
            Assert.Empty(Install());

            // The new printer is named from settings, with status OK, neither default nor network,
            // and uses the docuPrinter driver.
            Assert.Equal("Skyline Cloud Printer\tOK\tFalse\tFalse\tNeevia docuPrinter\n", Read("printers.txt"));
            // The data folder gets an unchanged copy of the installation's settings.xml.
            Assert.Equal(Read("settings.xml"), File.ReadAllText(Path.Combine(DataDir, "settings.xml")));
            Assert.Contains("docuPrinter driver installed", DebugMessages());
            AssertSdkRegisteredAndSettingsApplied();
        }

        [Fact]
        public void InstalledDriverSkipsTheSetup()
        {
            // A printer already using the docuPrinter driver counts as an installed driver, so
            // printers.txt must come back unchanged.
            const string printers = "Office\tOK\tTrue\tFalse\tNeevia docuPrinter\n";
            File.WriteAllText(Path.Combine(_dir, "printers.txt"), printers);

            Assert.Empty(Install());

            Assert.Equal(printers, Read("printers.txt"));
            Assert.DoesNotContain("Installing docuPrinter driver.", DebugMessages());
            AssertSdkRegisteredAndSettingsApplied();
        }

        [Theory]
        [InlineData("<installation><printer name='Office PDF'/><options silent='SILENT' cancel='NOCANCEL' restart='NORESTART' macros='NOMACRO' " +
                    "context='NOCONTEXTMENU' controlpanel='NOCONTROLPANEL'/><license user='A \"B\"' company='Zal \"Co\"' serial='9876-ZYX'/></installation>",
                    "/SP /SILENT /NOCANCEL /NORESTART /NOMACRO /NOCONTEXTMENU /NOCONTROLPANEL /USER=\"A B\" /COMPANY=\"Zal Co\" /SERIAL=\"********\" /Printer=\"Office PDF\"",
                    "/SP|/SILENT|/NOCANCEL|/NORESTART|/NOMACRO|/NOCONTEXTMENU|/NOCONTROLPANEL|/USER=A B|/COMPANY=Zal Co|/SERIAL=XYZ-6789|/Printer=Office PDF")]
        // No printer name, a value that is not exactly the switch, an empty user.
        [InlineData("<installation><options silent='VERYSILENT' cancel='nocancel'/><license user=''/></installation>",
                    "/SP /VERYSILENT /Printer=\"Skyline Cloud Printer\"",
                    "/SP|/VERYSILENT|/Printer=Skyline Cloud Printer")]
        public void SetupArgumentsComeFromSettings(string settings, string logged, string received)
        {
            File.WriteAllText(Path.Combine(_dir, "settings.xml"), settings);
            File.Move(Path.Combine(_dir, "dplt.exe"), Path.Combine(_dir, "dplt.real"));
            // The real setup is renamed and wrapped by a script that writes each received argument
            // on its own line and then runs it with the same arguments.
            Replace("dplt.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > arguments.txt\nexec \"$(dirname \"$0\")/dplt.real\" \"$@\"\n");

            Install();

            // The log shows the command line with quotes and the serial masked, while
            // arguments.txt shows what the setup received after the shell removed the quotes; the
            // first case also shows embedded quotes in user and company being dropped.
            Assert.Contains("   Arguments: " + logged, DebugMessages());
            // Expected arguments are given separated by '|' and turned into one line each.
            Assert.Equal(received.Replace('|', '\n') + "\n", Read("arguments.txt"));
        }

        [Theory]
        [InlineData("dplt.exe", null, "Printer Driver installation file dplt.exe not found.")]
        [InlineData("settings.xml", null, "Configuation file settings.xml not found in ")]
        [InlineData("settings.xml", "<installation>", "Error loading the configuation file settings.xml.")]
        [InlineData("docuPrinter.dll", null, "File docuPrinter SDK was not found.")]
        [InlineData("dplt.exe", "#!/bin/sh\nexit 0\n", "Error installing the docuPrinter.")]
        public void FailureStopsTheInstallWithAMessage(string file, string content, string message)
        {
            // Each case removes a file, writes malformed XML, or replaces the setup with a script
            // that exits 0 without adding a printer.
            Replace(file, content);

            // Exactly one box, the critical one, must appear.
            Assert.Equal(new[] { CriticalBox }, Install());

            Assert.Contains(message, Log("Error.txt"));
            Assert.False(File.Exists(Path.Combine(_dir, "registry.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "docuPrinter.ini")));
            // Nothing is registered or configured and the normal exit message never appears, so
            // the failure stopped the run.
            Assert.DoesNotContain("Exiting installer", DebugMessages());
        }

        [Fact]
        public void FailingPdfSettingsAreReportedButNotFatal()
        {
            // A folder where docuPrinter.ini would be written makes applying the PDF settings
            // fail.
            Directory.CreateDirectory(Path.Combine(_dir, "docuPrinter.ini"));

            // Only the PDF box appears, and the run still reaches its normal exit.
            Assert.Equal(new[] { PdfBox }, Install());

            Assert.Contains("Error trying to set up the PDF Parameters", Log("Error.txt"));
            Assert.Equal("Exiting installer", DebugMessages().Last());
        }
    }
}
