using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SolriTia.ArchiCADInstaller.Tests
{
    // Runs the installer and the stand-in ArchiCAD as processes under Mono, each test with its own
    // registry and a copy of the installer with add-on files beside it.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits) per instance, and xUnit makes one instance per
        /// test, so no two tests share folders or registry.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "ArchiCADInstallerTests", Guid.NewGuid().ToString("N"));
        readonly string setupDir;

        public InstallerTests()
        {
            setupDir = Path.Combine(root, "setup");
            Directory.CreateDirectory(setupDir);
            // The assembly holding DirectoryListComparer is what runs as the installer, under the
            // name the installer process is started by.
            File.Copy(typeof(DirectoryListComparer).Assembly.Location, Path.Combine(setupDir, "ArchiCADInstaller.exe"));
        }

        public void Dispose()
        {
            // Recursive, so the private registry under root goes too, leaving no registrations for
            // later tests.
            Directory.Delete(root, true);
        }

        // With no display, a message box fails to open and ends the program instead of waiting.
        string Run(string exe, string arguments, int exitCode = 0)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true };
            // Mono then matches paths without regard to case or backslashes, so paths built in
            // Windows style still resolve.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            start.EnvironmentVariables.Remove("DISPLAY");
            using (Process process = Process.Start(start))
            {
                // Reading stderr before waiting keeps a child that writes much error output from
                // blocking on a full pipe.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                // A hung process fails the test after 60 seconds instead of stalling the run.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(exitCode, process.ExitCode);
                return errors.Result;
            }
        }

        string Installer(string arguments = "", int exitCode = 0)
        {
            return Run(Path.Combine(setupDir, "ArchiCADInstaller.exe"), arguments, exitCode);
        }

        string ArchiCAD(string version, string registration = "")
        {
            string folder = Path.Combine(root, "ArchiCAD" + version);
            // For version 27 with "legacy" this passes: 27 "<root>/ArchiCAD27" legacy.
            Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArchiCAD.exe"), version + " \"" + folder + "\" " + registration);
            return folder;
        }

        string AddOnBeside(string version)
        {
            // For "27" the name is SolriTia_ArchiCAD27_Extension.apx; the content names the
            // version so a test can tell which copy landed where.
            string name = "SolriTia_ArchiCAD" + version + "_Extension.apx";
            File.WriteAllText(Path.Combine(setupDir, name), "add-on " + version);
            return name;
        }

        static string Installed(string installation, string name)
        {
            return Path.Combine(installation, "Add-Ons", "SolriTia", name);
        }

        static string Place(string installation, string name)
        {
            string path = Installed(installation, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void InstallCopiesEachVersionsAddOnAndRemovesOldSchemeFiles()
        {
            // Versions 27 and 24 use the 64-bit open-command key, and 25 the legacy DefaultIcon
            // key, so both registry forms are found.
            string v27 = ArchiCAD("27"), v25 = ArchiCAD("25", "legacy"), v24 = ArchiCAD("24");
            // An older-style name; it must go even though no version 24 add-on sits beside the
            // installer.
            string oldFile = Place(v24, "SolriTia24_64.apx");
            string addOn27 = AddOnBeside("27"), addOn25 = AddOnBeside("25");

            Installer();

            Assert.Equal("add-on 27", File.ReadAllText(Installed(v27, addOn27)));
            Assert.Equal("add-on 25", File.ReadAllText(Installed(v25, addOn25)));
            Assert.False(File.Exists(oldFile));
        }

        [Fact]
        public void InstallErrorIsShownInAMessageBox()
        {
            string v27 = ArchiCAD("27");
            // A file where the add-on folder belongs, so that the folder can't be created.
            File.WriteAllText(Path.Combine(v27, "Add-Ons", "SolriTia"), "");
            AddOnBeside("27");

            // Exit code 1 plus the failed MessageBox.Show call in stderr shows the error reached a
            // message box.
            Assert.Contains("MessageBox.Show", Installer("", 1));
        }

        [Fact]
        public void AddOnGoesBelowTheSubfolderHoldingMostApxFiles()
        {
            string v27 = ArchiCAD("27");
            string extensions = Path.Combine(v27, "Extensions");
            Directory.CreateDirectory(extensions);
            // Three .apx files here outrank Import-Export and Tools, which hold one each.
            for (int i = 0; i < 3; i++)
            {
                File.WriteAllText(Path.Combine(extensions, i + ".apx"), "");
            }
            string addOn = AddOnBeside("27");

            Installer();

            Assert.True(File.Exists(Path.Combine(extensions, "SolriTia", addOn)));
            Assert.False(File.Exists(Installed(v27, addOn)));
        }

        [Fact]
        public void UninstallRemovesAddOnsAndKeepsFoldersWithForeignFiles()
        {
            string v27 = ArchiCAD("27"), v25 = ArchiCAD("25", "legacy");
            string addOn27 = Place(v27, "SolriTia_ArchiCAD27_Extension.apx");
            string addOn25 = Place(v25, "SolriTia_ArchiCAD25_Extension.apx");
            // This file keeps version 25's SolriTia folder alive, while version 27's folder,
            // holding only the add-on, must vanish.
            string foreign = Place(v25, "notes.txt");

            Installer("/UNINST");

            Assert.False(Directory.Exists(Path.GetDirectoryName(addOn27)));
            Assert.False(File.Exists(addOn25));
            Assert.True(File.Exists(foreign));
        }

        [Fact]
        public void InstallWithNothingRegisteredCreatesNoFolder()
        {
            AddOnBeside("27");

            Installer();

            // No SolriTia folder anywhere under root, including inside the setup folder.
            Assert.Empty(Directory.GetDirectories(root, "SolriTia", SearchOption.AllDirectories));
        }
    }
}
