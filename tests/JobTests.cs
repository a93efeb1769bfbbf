/*
 * Drives the installer executable end to end against copies of a sample game folder, then checks
 * its exit codes, its messages and the files it leaves. Each test builds a fresh temporary game
 * folder with Game and runs the program through Run. Run stores standard error in the field said
 * for the asserts that follow. The tests then compare the package file and its backup with the
 * bytes read once into Original. Across the tests, 0 means success, 1 a failed write, 2 no game
 * found, 3 a running game, 4 a version mismatch and 5 no usable backup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CtbArabic.Tests
{
    // Runs the built exe under mono with --quiet, as a user would, on fresh copies of the stand-in
    // game in stubs/game, and checks exit codes and files (the jobs of shared/JOBS.md).
    public class JobTests
    {
        /// <summary>
        /// Backup and Tmp are built from the package name, so Backup is "Click the
        /// Button.pck.arabic-backup".
        /// </summary>
        const string Pck = "Click the Button.pck", Backup = Pck + ".arabic-backup", Tmp = Pck + ".arabic-tmp";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CtbArabic.exe");
        /// <summary>
        /// Field initialisers run top to bottom, so Root must stay declared before Original, which
        /// reads through it.
        /// </summary>
        static readonly string Root = FindRoot();
        static readonly byte[] Original = File.ReadAllBytes(Path.Combine(Root, "stubs", "game", Pck));
        /// <summary>
        /// Each Run overwrites this, so an assert on it checks only the most recent run.
        /// </summary>
        string said = "";

        static string FindRoot()
        {
            // Walks up from the test output folder to the first ancestor holding stubs/game; past
            // the filesystem root d becomes null and the loop throws.
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "game"))) d = d.Parent;
            return d.FullName;
        }

        static string TempDir()
        {
            // A random name gives each call its own folder, so tests never see each other's files.
            string d = Path.Combine(Path.GetTempPath(), "ctb-test-" + Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        static string Game(string dir = null)
        {
            // With no dir a new temporary folder is used; a given dir may not exist yet, as with
            // the nested Steam library path, so it is created.
            dir = dir ?? TempDir();
            Directory.CreateDirectory(dir);
            // File.Copy without overwrite throws if a file of that name is already there, so dir
            // must not hold the game files yet.
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "stubs", "game")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            return dir;
        }

        // HOME is an empty folder unless given, so no Steam registry of this machine is seen.
        int Run(string args, string exe = null, string home = null)
        {
            // Only the exe path is quoted here; args go in as they are, so every --game path
            // passed in carries its own quotes.
            var info = new ProcessStartInfo("mono", "\"" + (exe ?? Exe) + "\" --quiet " + args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["HOME"] = home ?? TempDir();
            // MONO_IOMAP=all has Mono resolve Windows-style paths, ignoring case and backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                // Standard error is drained before WaitForExit; waiting first could block forever
                // once the pipe buffer fills.
                said = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static byte[] Read(string g, string name)
        {
            return File.ReadAllBytes(Path.Combine(g, name));
        }

        string Installed()
        {
            string g = Game();
            // Gives the tests that build on it a game that is already patched.
            Assert.Equal(0, Run("--install --game \"" + g + "\""));
            return g;
        }

        [Fact]
        public void InstallRebuildsTheFileAndKeepsTheOriginal()
        {
            string g = Game();
            // Passes no --install flag, so installing is expected as the default action.
            Assert.Equal(0, Run("--game \"" + g + "\""));
            Assert.Contains("Done.", said);
            Assert.Equal(Original, Read(g, Backup));
            // Text that the stand-in patch adds.
            Assert.Contains("اضغط الزر", Encoding.UTF8.GetString(Read(g, Pck)));
            // The temporary file must be gone once the install succeeds.
            Assert.False(File.Exists(Path.Combine(g, Tmp)));
        }

        [Fact]
        public void InstallOnAnInstalledGameChangesNothing()
        {
            string g = Installed();
            byte[] before = Read(g, Pck);
            Assert.Equal(0, Run("--install --game \"" + g + "\""));
            Assert.Contains("already installed", said);
            Assert.Equal(before, Read(g, Pck));
            Assert.Equal(Original, Read(g, Backup));
        }

        [Fact]
        public void RemoveRestoresTheOriginal()
        {
            string g = Installed();
            Assert.Equal(0, Run("--uninstall --game \"" + g + "\""));
            Assert.Equal(Original, Read(g, Pck));
            Assert.False(File.Exists(Path.Combine(g, Backup)));
        }

        [Fact]
        public void RemoveOnAPlainGameDeletesALeftoverBackup()
        {
            string g = Game();
            // A backup next to an unpatched file: uninstall must keep the file and delete the
            // backup.
            File.Copy(Path.Combine(g, Pck), Path.Combine(g, Backup));
            Assert.Equal(0, Run("--uninstall --game \"" + g + "\""));
            Assert.Equal(Original, Read(g, Pck));
            Assert.False(File.Exists(Path.Combine(g, Backup)));
        }

        [Fact]
        public void ADamagedFileIsRecoveredFromItsBackupOrLeftAlone()
        {
            byte[] damaged = (byte[])Original.Clone();
            // Flipping the low bit of byte 100 makes the file differ from Original while keeping
            // its length.
            damaged[100] ^= 1;
            // With a verified backup the original comes back.
            string g = Game();
            File.Copy(Path.Combine(g, Pck), Path.Combine(g, Backup));
            File.WriteAllBytes(Path.Combine(g, Pck), damaged);
            Assert.Equal(0, Run("--uninstall --game \"" + g + "\""));
            Assert.Equal(Original, Read(g, Pck));
            Assert.False(File.Exists(Path.Combine(g, Backup)));
            // Without one it is a version mismatch.
            g = Game();
            File.WriteAllBytes(Path.Combine(g, Pck), damaged);
            // With no backup the damaged file is not recognised, so the run exits 4 and writes
            // nothing, not even a backup.
            Assert.Equal(4, Run("--game \"" + g + "\""));
            Assert.Equal(damaged, Read(g, Pck));
            Assert.False(File.Exists(Path.Combine(g, Backup)));
        }

        [Fact]
        public void RemoveWithoutAValidBackupChangesNothing()
        {
            string g = Installed();
            byte[] installed = Read(g, Pck);
            // A three-byte backup cannot match the original, so uninstall exits 5 and leaves both
            // files as they were.
            File.WriteAllBytes(Path.Combine(g, Backup), new byte[] { 1, 2, 3 });
            Assert.Equal(5, Run("--uninstall --game \"" + g + "\""));
            Assert.Equal(installed, Read(g, Pck));
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(g, Backup));
            File.Delete(Path.Combine(g, Backup));
            Assert.Equal(5, Run("--uninstall --game \"" + g + "\""));
            Assert.Equal(installed, Read(g, Pck));
        }

        [Fact]
        public void FindsTheGameNextToTheExeOrInASteamLibrary()
        {
            string g = Game();
            // Run without --game, this copy of the exe must find the game in its own folder.
            File.Copy(Exe, Path.Combine(g, "CtbArabic.exe"));
            Assert.Equal(0, Run("--install", Path.Combine(g, "CtbArabic.exe")));
            Assert.Equal(Original, Read(g, Backup));

            // Mono keeps HKCU\Software\Valve\Steam under ~/.mono/registry; SteamPath names the
            // Steam folder, whose libraryfolders.vdf lists the library holding the game.
            string home = TempDir(), steam = Path.Combine(home, "steam"), lib = Path.Combine(home, "library");
            string keys = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam");
            Directory.CreateDirectory(keys);
            File.WriteAllText(Path.Combine(keys, "values.xml"), "<values>\n<value name=\"SteamPath\" type=\"string\">" + steam + "</value>\n</values>\n");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            // A minimal libraryfolders.vdf with one entry, "1", whose path is the library folder.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
            g = Game(Path.Combine(lib, "steamapps", "common", "Click the Button"));
            // The default exe and the prepared HOME leave the registry and the library list as the
            // only route to the game.
            Assert.Equal(0, Run("--install", null, home));
            Assert.Equal(Original, Read(g, Backup));

            // Nowhere to be found, or a folder without the game file.
            Assert.Equal(2, Run("--install"));
            // An existing folder without the package file also gives exit code 2.
            Assert.Equal(2, Run("--install --game \"" + TempDir() + "\""));
        }

        [Fact]
        public void ARunningGameIsLeftAlone()
        {
            string g = Game(), fake = Path.Combine(TempDir(), "Click the Button");
            // The copy of /bin/sleep keeps a process named after the game running for 60 seconds.
            File.Copy("/bin/sleep", fake);
            // The finally block kills the process even when an assert fails, so it cannot outlive
            // the test.
            using (Process game = Process.Start(new ProcessStartInfo(fake, "60") { UseShellExecute = false }))
                try
                {
                    // A running game means exit code 3, no backup and an untouched package file.
                    Assert.Equal(3, Run("--game \"" + g + "\""));
                    Assert.Equal(Original, Read(g, Pck));
                    Assert.False(File.Exists(Path.Combine(g, Backup)));
                }
                finally { game.Kill(); }
        }

        [Fact]
        public void AFailureLeavesTheGameFileUnchanged()
        {
            // A folder where the new file would be written makes the install fail.
            string g = Game();
            Directory.CreateDirectory(Path.Combine(g, Tmp));
            // A failed install must exit 1 and say the game was not changed.
            Assert.Equal(1, Run("--install --game \"" + g + "\""));
            Assert.Contains("the game was not changed", said);
            Assert.Equal(Original, Read(g, Pck));
        }

        [Fact]
        public void LicencesShowTheCairoOfl()
        {
            Assert.Equal(0, Run("--licenses"));
            Assert.Contains("This installer adds the Arabic font Cairo", said);
            // The whole licence file, trimmed of outer whitespace, must appear in the output.
            Assert.Contains(File.ReadAllText(Path.Combine(Root, "src", "Cairo-OFL.txt")).Trim(), said);
        }
    }
}
