/*
 * Patches a game's packed resource file to a localized version and undoes it, using the SHA-256 of
 * the file on disk to decide what to do. Main reads the flags, finds the game folder, refuses
 * while the game runs and loads the embedded patch. It then compares the file's hash with the
 * patch's original and target hashes and picks install, restore or no action. Install hands the
 * original bytes to Build, which first decompresses chosen RSCC and GDSC resources through the
 * Zstd decoder, then replays copy and literal operations into the target file. Every file written
 * is read back and hash-checked, and new content goes through a temporary name before it replaces
 * the game file. If the folder is not writable, the program starts itself again elevated and
 * returns the child's exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CtbArabic
{
    // Localizes the Steam build of the game "Click the Button".
    //
    // The game is one resource file, Click the Button.pck. This program does
    // not ship the game: it carries only the byte-level differences between
    // the localized file and the original. It finds a copy of the game,
    // checks that the copy is exactly the version the patch was made from,
    // saves a backup next to the file, and rebuilds the localized file.
    // Removal restores the backup, so the operation is undone byte for byte.
    static class Program
    {
        /// <summary>
        /// Used both to recognise a game folder, together with the .pck, and, without its
        /// extension, as the process name that Running looks for.
        /// </summary>
        const string GameExe = "Click the Button.exe";
        const string PckName = "Click the Button.pck";
        /// <summary>
        /// Holds the original bytes. It is only trusted when its hash equals the patch's original
        /// hash, and Restore and CleanBackup delete it once it is spent.
        /// </summary>
        const string BackupName = "Click the Button.pck.arabic-backup";
        /// <summary>
        /// New content is written here and verified before it is moved over the game file, so a
        /// failed write leaves the game file as it was.
        /// </summary>
        const string TempName = "Click the Button.pck.arabic-tmp";
        /// <summary>
        /// Looked for under steamapps\common in every Steam library root that FindGame collects.
        /// </summary>
        const string SteamFolder = "Click the Button";
        const string Title = "تعريب Click the Button";
        /// <summary>
        /// Set once in Main from --quiet. It sends Say's messages to standard error, makes Main
        /// skip its confirmation dialogs, and is passed on by Elevate.
        /// </summary>
        static bool quiet;

        [STAThread]
        static int Main(string[] args)
        {
            // Flags are matched exactly, case-sensitive and in any position.
            var argv = new List<string>(args);
            quiet = argv.Contains("--quiet");
            bool uninstall = argv.Contains("--uninstall");
            bool install = argv.Contains("--install");
            string gameDir = null;
            int gi = argv.IndexOf("--game");
            // --game takes the following argument as the folder; if it is the last argument it is
            // ignored and the folder is searched for instead.
            if (gi >= 0 && gi + 1 < argv.Count) gameDir = argv[gi + 1];

            // Shows the licence text and leaves with 0 before any search or file access.
            if (argv.Contains("--licenses"))
            {
                Say(Licence(), false);
                return 0;
            }

            // Any exception below, including a failed hash check in Install or Restore, ends here
            // with exit code 1.
            try
            {
                // A folder given with --game is used as is; only the .pck is then checked, not the
                // executable.
                if (gameDir == null) gameDir = FindGame();
                if (gameDir == null)
                {
                    Say("لم نجد اللعبة. ضع هذا الملف بجانب «" + GameExe + "» (في Steam: إدارة ← تصفّح الملفات المحلية) ثم شغّله.\n\n" +
                        "The game was not found. Put this file next to \"" + GameExe + "\" (Steam: Manage > Browse local files) and run it.", true);
                    return 2;
                }
                string pck = Path.Combine(gameDir, PckName);
                if (!File.Exists(pck))
                {
                    Say("لا يوجد الملف «" + PckName + "» في:\n" + gameDir, true);
                    return 2;
                }
                // Exit code 3. The file is not touched while a process with the game's name
                // exists.
                if (Running())
                {
                    Say("أغلق اللعبة أولاً ثم شغّل هذا الملف من جديد.\n\n" +
                        "Close the game first, then run this file again.", true);
                    return 3;
                }
                Patch patch = LoadPatch();
                // The whole file is read into memory; its hash alone chooses the branch below, and
                // the same bytes are handed to Install.
                byte[] file = File.ReadAllBytes(pck);
                byte[] sha = Sha(file);
                string backup = Path.Combine(gameDir, BackupName);

                // The file is already the localized one. --install only reports that; otherwise it
                // is restored, after a question unless --uninstall or --quiet was given.
                if (Eq(sha, patch.TargetSha))
                {
                    if (install)
                    {
                        Say("التعريب مثبّت مسبقاً.\n\n" +
                            "The localization is already installed.", false);
                        return 0;
                    }
                    if (!uninstall && !quiet && !Ask("التعريب مثبّت في:\n" + gameDir +
                        "\n\nهل تريد إزالته وإرجاع اللعبة كما كانت؟\n\nThe Arabic localization is installed. Remove it and restore the original game file?"))
                        return 0;
                    return Restore(gameDir, pck, backup, patch, args);
                }
                // The file is the exact original. --uninstall reports there is nothing to do and
                // removes a leftover original backup; otherwise it installs, after a question
                // unless --install or --quiet was given.
                if (Eq(sha, patch.OrigSha))
                {
                    if (uninstall)
                    {
                        Say("اللعبة بلا تعريب أصلاً، لا شيء لإزالته.\n\n" +
                            "The game is not localized; nothing to remove.", false);
                        CleanBackup(backup, patch);
                        return 0;
                    }
                    if (!install && !quiet && !Ask("سيُعرَّب «Click the Button» في:\n" + gameDir +
                        "\n\nنسخة اللعبة مطابقة (Steam build 24996315). سنحفظ نسخة احتياطية من ملف اللعبة الأصلي بجانبه. هل نبدأ؟" +
                        "\n\nInstall the Arabic localization? A backup of the original game file is kept next to it."))
                        return 0;
                    return Install(gameDir, pck, backup, file, patch, args);
                }
                // The file matches neither hash, but a backup with the original hash can bring it
                // back. If the question is declined, control falls through to the mismatch message
                // below.
                if (File.Exists(backup) && Eq(Sha(File.ReadAllBytes(backup)), patch.OrigSha))
                {
                    if (uninstall || quiet || Ask("ملف اللعبة الحالي ليس الأصلي ولا المعرَّب، وتوجد نسخة احتياطية أصلية. هل نرجعها؟" +
                        "\n\nThe game file is neither the original nor the Arabic one, and an original backup exists. Restore it?"))
                        return Restore(gameDir, pck, backup, patch, args);
                }
                // Exit code 4. Reached with nothing written when neither hash matches and no
                // backup is restored.
                Say("نسخة اللعبة لا تطابق النسخة التي صُنع لها هذا التعريب (Steam build 24996315)، فلم نغيّر شيئاً.\n" +
                    "إن كان في اللعبة تعريب قديم أو تعديل: في Steam اختر خصائص ← الملفات المثبّتة ← التحقق من سلامة ملفات اللعبة، ثم شغّل هذا الملف من جديد.\n" +
                    "وإن حدّث المطوّر اللعبة فانتظر نسخة جديدة من التعريب.\n\n" +
                    "This game version is not the one the localization was made for (Steam build 24996315). Nothing was changed. " +
                    "In Steam: Properties > Installed Files > Verify integrity of game files, then run this file again.", true);
                return 4;
            }
            catch (Exception ex)
            {
                // The exception text is shown between the Arabic and English lines.
                Say("حدث خطأ ولم تُغيَّر اللعبة:\n" + ex.Message + "\n\nAn error occurred; the game was not changed.", true);
                return 1;
            }
        }

        // ---- operations ----

        static int Install(string game, string pck, string backup, byte[] orig, Patch p, string[] args)
        {
            // The writability probe comes first. Elevate reruns the whole program with the same
            // action flags, so the child takes the decision again itself.
            if (!CanWrite(game)) return Elevate(args, game);
            // The new file is built completely in memory before anything is written, so a
            // malformed patch throws without touching the disk.
            byte[] built = Build(orig, p);
            // End-to-end check: the rebuilt bytes must hash to the patch's target before they are
            // written anywhere.
            if (!Eq(Sha(built), p.TargetSha)) throw new InvalidDataException("the built file does not match (SHA-256)");
            // An existing backup is kept only if it still holds the original. Otherwise it is
            // overwritten with orig, whose hash Main has already matched to the original.
            if (!File.Exists(backup) || !Eq(Sha(File.ReadAllBytes(backup)), p.OrigSha))
            {
                File.WriteAllBytes(backup, orig);
                // The backup is read back from disk so that what was actually stored is verified,
                // not the buffer in memory.
                if (!Eq(Sha(File.ReadAllBytes(backup)), p.OrigSha))
                {
                    File.Delete(backup);
                    throw new IOException("the backup could not be verified");
                }
            }
            string tmp = Path.Combine(game, TempName);
            File.WriteAllBytes(tmp, built);
            if (!Eq(Sha(File.ReadAllBytes(tmp)), p.TargetSha))
            {
                File.Delete(tmp);
                throw new IOException("the new file could not be verified");
            }
            // File.Move does not replace an existing destination, so the old file is deleted first
            // and the verified temporary file takes its name.
            File.Delete(pck);
            File.Move(tmp, pck);
            Say("تمّ التعريب.\nشغّل اللعبة واختر «العربية» من الإعدادات ← اللغة.\nللإزالة: شغّل هذا الملف مرة أخرى، أو تحقّق من سلامة ملفات اللعبة في Steam.\n\n" +
                "Done. Start the game and choose Arabic in Settings > Language. To remove it, run this file again.", false);
            return 0;
        }

        /// <summary>
        /// The backup is validated before the write check, so with no usable backup the result is
        /// exit code 5 and no elevation is requested.
        /// </summary>
        static int Restore(string game, string pck, string backup, Patch p, string[] args)
        {
            if (!File.Exists(backup) || !Eq(Sha(File.ReadAllBytes(backup)), p.OrigSha))
            {
                Say("لا توجد نسخة احتياطية سليمة. لإرجاع اللعبة: في Steam اختر خصائص ← الملفات المثبّتة ← التحقق من سلامة ملفات اللعبة.\n\n" +
                    "No valid backup was found. In Steam: Properties > Installed Files > Verify integrity of game files.", true);
                return 5;
            }
            if (!CanWrite(game)) return Elevate(args, game);
            string tmp = Path.Combine(game, TempName);
            // Overwrite is allowed so that a temporary file left by an earlier run is replaced.
            File.Copy(backup, tmp, true);
            if (!Eq(Sha(File.ReadAllBytes(tmp)), p.OrigSha))
            {
                File.Delete(tmp);
                throw new IOException("the restored file could not be verified");
            }
            File.Delete(pck);
            File.Move(tmp, pck);
            // The file is checked again after the move, and the backup is deleted only when this
            // check passes.
            if (!Eq(Sha(File.ReadAllBytes(pck)), p.OrigSha))
                throw new IOException("the restored file could not be verified");
            // After a successful removal no extra file stays in the game folder.
            File.Delete(backup);
            Say("أُزيل التعريب وعادت اللعبة كما كانت.\n\nThe localization was removed; the original game file is back.", false);
            return 0;
        }

        static void CleanBackup(string backup, Patch p)
        {
            // When the game is plain, a leftover backup is spent; keep it
            // only if it is still needed (the file is not the original).
            try
            {
                // Only a backup that hashes to the original is deleted. Errors are ignored because
                // the game file is already in the wanted state.
                if (File.Exists(backup) && Eq(Sha(File.ReadAllBytes(backup)), p.OrigSha)) File.Delete(backup);
            }
            catch { }
        }

        // ---- rebuild ----

        static byte[] Build(byte[] orig, Patch p)
        {
            // The working buffer is the original followed by the decoded bytes of every source;
            // s[3] is a source's decoded length. Example: a 1000-byte original with sources
            // decoding to 300 and 50 bytes gives 1350 bytes, with the decoded data at 1000-1299
            // and 1300-1349.
            long size = orig.LongLength;
            foreach (long[] s in p.Sources) size += s[3];
            byte[] nw = new byte[size];
            // With the original at offset 0, copy operations reach original bytes at their own
            // offsets and decoded bytes just beyond them.
            Buffer.BlockCopy(orig, 0, nw, 0, orig.Length);
            long nOff = orig.LongLength;
            for (int i = 0; i < p.Sources.Count; i++)
            {
                long[] s = p.Sources[i];
                // Source record: offset of the compressed resource in the original, its compressed
                // size, its kind (1 RSCC, 2 GDSC) and its decoded length.
                int off = (int)s[0], sz = (int)s[1], kind = (int)s[2], len = (int)s[3];
                if (kind == 1) DecodeRscc(orig, off, sz, nw, (int)nOff, len);
                else if (kind == 2) DecodeGdsc(orig, off, sz, nw, (int)nOff, len);
                else throw new InvalidDataException("unknown source kind");
                // Each decoded range is checked against its own hash, so a decoding fault is
                // reported with its source index instead of only failing the final hash.
                using (SHA256 h = SHA256.Create())
                    if (!Eq(h.ComputeHash(nw, (int)nOff, len), p.SourceSha[i]))
                        throw new InvalidDataException("decoding check failed (source " + i + ")");
                nOff += len;
            }
            byte[] target = new byte[p.TargetSize];
            long outPos = 0;
            int op = p.OpsStart;
            byte[] pl = p.Plain;
            // Operation stream: 'C' followed by an 8-byte offset into the working buffer and a
            // 4-byte count, or 'L' followed by a 4-byte count and that many literal bytes.
            // Example: C(1000, 300) then L with 3 bytes gives 303 target bytes, the first 300
            // taken from the first decoded source.
            for (int i = 0; i < p.OpCount; i++)
            {
                byte b = pl[op++];
                if (b == 'C')
                {
                    long from = BitConverter.ToInt64(pl, op);
                    int n = BitConverter.ToInt32(pl, op + 8);
                    op += 12;
                    // A copy must stay inside the working buffer and must not overrun the target.
                    if (from < 0 || from + n > size || outPos + n > target.LongLength)
                        throw new InvalidDataException("bad copy");
                    Buffer.BlockCopy(nw, (int)from, target, (int)outPos, n);
                    outPos += n;
                }
                else if (b == 'L')
                {
                    int n = BitConverter.ToInt32(pl, op);
                    op += 4;
                    if (outPos + n > target.LongLength) throw new InvalidDataException("bad literal");
                    Buffer.BlockCopy(pl, op, target, (int)outPos, n);
                    op += n;
                    outPos += n;
                }
                else throw new InvalidDataException("bad op");
            }
            // The operations must fill the target exactly; a shorter result is rejected.
            if (outPos != target.LongLength) throw new InvalidDataException("short output");
            return target;
        }

        /// <summary>
        /// RSCC layout: tag, method (only 2 is accepted), block size and decoded size as 4-byte
        /// ints, then one 4-byte compressed size per block, then the blocks back to back, each one
        /// a separate Zstandard frame.
        /// </summary>
        static void DecodeRscc(byte[] src, int off, int size, byte[] dst, int dOff, int dLen)
        {
            if (Encoding.ASCII.GetString(src, off, 4) != "RSCC") throw new InvalidDataException("not RSCC");
            int method = BitConverter.ToInt32(src, off + 4);
            int block = BitConverter.ToInt32(src, off + 8);
            int raw = BitConverter.ToInt32(src, off + 12);
            if (method != 2 || raw != dLen) throw new InvalidDataException("unexpected RSCC");
            // Number of blocks, rounded up. Example: 10000 decoded bytes in 4096-byte blocks gives
            // 3 blocks of 4096, 4096 and 1808 bytes. A decoded size of 0 gives no blocks.
            int n = raw == 0 ? 0 : (raw + block - 1) / block;
            // Compressed data starts after the 16-byte header and the table of n sizes.
            int cOff = off + 16 + 4 * n;
            int dp = dOff;
            for (int i = 0; i < n; i++)
            {
                int cl = BitConverter.ToInt32(src, off + 16 + 4 * i);
                int ul = Math.Min(block, raw - i * block);
                Zstd.Decompress(src, cOff, cl, dst, dp, ul);
                cOff += cl;
                dp += ul;
            }
        }

        /// <summary>
        /// GDSC layout: tag, 4 bytes not read, decoded size at offset 8, then a single Zstandard
        /// frame filling the rest of the resource.
        /// </summary>
        static void DecodeGdsc(byte[] src, int off, int size, byte[] dst, int dOff, int dLen)
        {
            if (Encoding.ASCII.GetString(src, off, 4) != "GDSC") throw new InvalidDataException("not GDSC");
            int raw = BitConverter.ToInt32(src, off + 8);
            if (raw != dLen) throw new InvalidDataException("unexpected GDSC");
            Zstd.Decompress(src, off + 12, size - 12, dst, dOff, dLen);
        }

        // ---- patch file ----

        sealed class Patch
        {
            /// <summary>
            /// The whole decompressed patch; Build reads the operation stream straight from it,
            /// starting at OpsStart.
            /// </summary>
            public byte[] Plain;
            public byte[] OrigSha, TargetSha;
            public long OrigSize, TargetSize;
            public int OpsStart, OpCount;
            /// <summary>
            /// One long[4] per source, in the field order that Build unpacks; SourceSha holds the
            /// matching hash at the same index.
            /// </summary>
            public List<long[]> Sources = new List<long[]>();
            public List<byte[]> SourceSha = new List<byte[]>();
        }

        /// <summary>
        /// The embedded patch is raw Deflate data. Layout after decompression: a 6-byte tag and 2
        /// unread bytes, the original hash and 8-byte size, the target hash and size, a source
        /// count, and per source a 20-byte record and a 32-byte hash, then the operation count and
        /// the operations. Example: with 2 sources the count sits at 196 and the operations start
        /// at 200.
        /// </summary>
        static Patch LoadPatch()
        {
            var p = new Patch();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ctb-ar.patch"))
            using (var d = new DeflateStream(s, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                d.CopyTo(ms);
                p.Plain = ms.ToArray();
            }
            byte[] g = p.Plain;
            if (Encoding.ASCII.GetString(g, 0, 6) != "CTBAR1") throw new InvalidDataException("bad patch");
            int at = 8;
            p.OrigSha = Sub(g, at, 32);
            p.OrigSize = BitConverter.ToInt64(g, at + 32); at += 40;
            p.TargetSha = Sub(g, at, 32);
            p.TargetSize = BitConverter.ToInt64(g, at + 32); at += 40;
            int ns = BitConverter.ToInt32(g, at);
            at += 4;
            for (int i = 0; i < ns; i++)
            {
                // An 8-byte offset followed by three unsigned 4-byte values, widened to long so
                // that one array holds all four.
                p.Sources.Add(new long[] { BitConverter.ToInt64(g, at), BitConverter.ToUInt32(g, at + 8), BitConverter.ToUInt32(g, at + 12), BitConverter.ToUInt32(g, at + 16) });
                at += 20;
                p.SourceSha.Add(Sub(g, at, 32));
                at += 32;
            }
            p.OpCount = BitConverter.ToInt32(g, at);
            p.OpsStart = at + 4;
            return p;
        }

        // ---- locating the game ----

        static string FindGame()
        {
            // 1. Next to this file, if it was placed inside the game folder.
            string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A folder counts only if both the executable and the resource file are in it.
            if (File.Exists(Path.Combine(here, GameExe)) && File.Exists(Path.Combine(here, PckName))) return here;
            // 2. Steam libraries.
            var libs = new List<string>();
            // The per-user key is tried before the machine-wide one. A missing key or value gives
            // null and is skipped, and forward slashes become backslashes.
            foreach (string key in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" })
                foreach (string value in new[] { "SteamPath", "InstallPath" })
                    try
                    {
                        var v = Registry.GetValue(key, value, null) as string;
                        if (!string.IsNullOrEmpty(v)) libs.Add(v.Replace('/', '\\'));
                    }
                    catch { }
            // The Steam install folders are roots themselves, ahead of any extra libraries found
            // below.
            var roots = new List<string>(libs);
            foreach (string lib in libs)
                try
                {
                    // The library list is read line by line, not parsed as a whole. A line
                    // starting with the quoted key path yields the text between the next quote and
                    // the last quote, with doubled backslashes halved. Example: "path"
                    // "D:\\Games\\Steam" gives D:\Games\Steam.
                    string vdf = Path.Combine(lib, @"steamapps\libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    foreach (string line in File.ReadAllLines(vdf))
                    {
                        string t = line.Trim();
                        if (t.StartsWith("\"path\""))
                        {
                            int a = t.IndexOf('"', 6), b = t.LastIndexOf('"');
                            if (a > 0 && b > a) roots.Add(t.Substring(a + 1, b - a - 1).Replace(@"\\", @"\"));
                        }
                    }
                }
                catch { }
            foreach (string root in roots)
            {
                // The first root holding both files wins, so the user's Steam paths come before
                // the machine's and before the libraries listed in its file.
                string d = Path.Combine(root, @"steamapps\common\" + SteamFolder);
                if (File.Exists(Path.Combine(d, GameExe)) && File.Exists(Path.Combine(d, PckName))) return d;
            }
            return null;
        }

        static bool Running()
        {
            // Any running process with the executable's base name counts, whatever folder it
            // started from.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe)).Length > 0;
        }

        static bool CanWrite(string dir)
        {
            try
            {
                // The folder is probed by writing and deleting a one-byte file. Only access and
                // I/O errors mean no; other exceptions reach Main.
                string f = Path.Combine(dir, "arabic-write-test.tmp");
                File.WriteAllBytes(f, new byte[1]);
                File.Delete(f);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        static int Elevate(string[] args, string game)
        {
            // A child started with --elevated that still cannot write throws instead of starting
            // another child, so elevation is tried only once.
            if (Array.IndexOf(args, "--elevated") >= 0)
                throw new UnauthorizedAccessException("no permission to write to the game folder");
            // The child gets the resolved folder through --game, so it does not search again. Only
            // the action flags are passed on. Trailing backslashes are doubled so that they do not
            // escape the closing quote.
            var sb = new StringBuilder("--elevated --game \"" + game + new string('\\', game.Length - game.TrimEnd('\\').Length) + "\"");
            if (Array.IndexOf(args, "--uninstall") >= 0) sb.Append(" --uninstall");
            if (Array.IndexOf(args, "--install") >= 0) sb.Append(" --install");
            if (quiet) sb.Append(" --quiet");
            var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, sb.ToString());
            // The runas verb asks the shell for elevation, and Verb takes effect only with
            // UseShellExecute.
            info.Verb = "runas";
            info.UseShellExecute = true;
            try
            {
                Process p = Process.Start(info);
                // The parent waits and returns the child's exit code, so callers see the elevated
                // run's result.
                p.WaitForExit();
                return p.ExitCode;
            }
            catch (Win32Exception)
            {
                Say("يحتاج الملف إذناً للكتابة في مجلد اللعبة.\n\nPermission to write to the game folder is needed.", true);
                return 6;
            }
        }

        // ---- small helpers ----

        static string Licence()
        {
            // Reads the licence text embedded in the program and puts a one-line note in front of
            // it.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cairo-OFL.txt"))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return "This installer adds the Arabic font Cairo (modified line metrics) to the game file.\n\n" + r.ReadToEnd();
        }

        static byte[] Sha(byte[] b)
        {
            using (SHA256 h = SHA256.Create()) return h.ComputeHash(b);
        }

        static byte[] Sub(byte[] b, int i, int n)
        {
            var r = new byte[n];
            Buffer.BlockCopy(b, i, r, 0, n);
            return r;
        }

        /// <summary>
        /// Byte-by-byte comparison; arrays of different lengths never compare equal.
        /// </summary>
        static bool Eq(byte[] x, byte[] y)
        {
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }

        /// <summary>
        /// In quiet mode messages go to standard error; otherwise a right-aligned, right-to-left
        /// box for the Arabic text, with a warning icon for errors.
        /// </summary>
        static void Say(string msg, bool error)
        {
            if (quiet) Console.Error.WriteLine(msg);
            else MessageBox.Show(msg, Title, MessageBoxButtons.OK, error ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        /// <summary>
        /// True only when Yes is chosen.
        /// </summary>
        static bool Ask(string msg)
        {
            return MessageBox.Show(msg, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes;
        }
    }

    // ---- Zstandard decoder ----

    sealed class FseTable
    {
        /// <summary>
        /// One entry per state, 1 &lt;&lt; Log of them: the symbol the state decodes, how many bits
        /// to read for the next state, and the baseline those bits are added to.
        /// </summary>
        public int Log; public byte[] Sym; public byte[] Bits; public int[] Base;
    }

    sealed class HufTable
    {
        /// <summary>
        /// Indexed by the next MaxBits bits of a stream: the symbol found there and how many of
        /// those bits its code really uses.
        /// </summary>
        public int MaxBits; public byte[] Sym; public byte[] Bits;
    }

    // Reads a bitstream from its end: the last byte carries an end mark;
    // reading n bits gives the next n bits going back toward the start,
    // least significant first, and past the beginning they are zero.
    sealed class BackBits
    {
        readonly byte[] s;
        readonly int start, len;
        public long Off;
        /// <summary>
        /// Off counts the bits still unread and falls as bits are read; it may go below zero, which
        /// callers test to detect the end.
        /// </summary>
        public BackBits(byte[] src, int start, int len)
        {
            if (len <= 0) throw new InvalidDataException("zstd: empty bitstream");
            s = src; this.start = start; this.len = len;
            int v = src[start + len - 1];
            if (v == 0) throw new InvalidDataException("zstd: bitstream without end mark");
            // The highest set bit of the last byte is the end mark, and every bit below it is
            // data. Example: 3 bytes ending in 0x05 give 16 + 2 = 18 bits.
            Off = len * 8L - 8 + Zstd.HighBit(v);
        }

        public ulong Read(int n)
        {
            if (n == 0) return 0UL;
            Off -= n;
            if (Off >= 0) return Zstd.ReadLE(s, start, len, Off, n);
            // Fewer than n bits are left: the remaining ones are read from position 0 and shifted
            // up by the missing count, so the missing low bits are zero. Example: Off 3 and
            // Read(5) leaves Off at -2 and returns bits 0-2 shifted left by 2.
            int got = (int)(n + Off);
            if (got <= 0) return 0UL;
            return Zstd.ReadLE(s, start, len, 0, got) << (int)(-Off);
        }
    }

    // Decodes one Zstandard frame (RFC 8878) into a buffer of known size.
    static class Zstd
    {
        // Literal and match length codes past the direct ones (0-15 and 0-31): baseline and
        // extra bits.
        static readonly int[] LLBase = { 16, 18, 20, 22, 24, 28, 32, 40, 48, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768, 65536 };
        /// <summary>
        /// Literal length codes 16-35 use LLBase and LLBits, and match length codes 32-52 use
        /// MLBase and MLBits, each indexed from zero.
        /// </summary>
        static readonly int[] LLBits = { 1, 1, 1, 1, 2, 2, 3, 3, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
        static readonly int[] MLBase = { 35, 37, 39, 41, 43, 47, 51, 59, 67, 83, 99, 131, 259, 515, 1027, 2051, 4099, 8195, 16387, 32771, 65539 };
        static readonly int[] MLBits = { 1, 1, 1, 1, 2, 2, 3, 3, 4, 4, 5, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
        // Sequence tables in the order literal lengths, offsets, match lengths: largest symbol,
        // largest accuracy log and the predefined distribution.
        static readonly int[] MaxSym = { 35, 31, 52 }, MaxLog = { 9, 8, 9 };
        /// <summary>
        /// Built once through Fse with accuracy logs 6, 5 and 6; a -1 is a "less than one"
        /// probability.
        /// </summary>
        static readonly FseTable[] Predefined =
        {
            Fse(new[] { 4, 3, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 2, 1, 1, 1, 1, 1, -1, -1, -1, -1 }, 6),
            Fse(new[] { 1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, -1, -1, -1, -1, -1 }, 5),
            Fse(new[] { 1, 4, 3, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
                1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, -1, -1, -1, -1, -1, -1, -1 }, 6),
        };

        /// <summary>
        /// Position of the highest set bit, or -1 for zero. Example: 5 gives 2 and 1 gives 0.
        /// </summary>
        public static int HighBit(int v)
        {
            int n = -1;
            for (; v > 0; v >>= 1) n++;
            return n;
        }

        /// <summary>
        /// Reads n bits starting at bit bitOff, with bytes in little-endian order. The 57-bit limit
        /// keeps the value within 64 bits after a shift of up to 7. Example: bitOff 12 and n 8 read
        /// bytes 1 and 2, shift right by 4 and mask to 8 bits.
        /// </summary>
        public static ulong ReadLE(byte[] s, int start, int len, long bitOff, int n)
        {
            if (n == 0) return 0UL;
            if (n < 0 || n > 57 || bitOff < 0 || bitOff + n > len * 8L) throw Bad("read past the end of the data");
            ulong v = 0;
            for (long i = (bitOff + n - 1) >> 3; i >= bitOff >> 3; i--) v = v << 8 | s[start + i];
            return (v >> (int)(bitOff & 7)) & ((1UL << n) - 1);
        }

        public static void Decompress(byte[] src, int off, int len, byte[] dst, int dOff, int dLen)
        {
            // Every read is checked against the frame's range; an index that still falls outside
            // src means the caller's range was malformed.
            try { Frame(src, off, off + len, dst, dOff, dOff + dLen); }
            catch (IndexOutOfRangeException) { throw Bad("frame outside its buffer"); }
        }

        /// <summary>
        /// The output range must be filled exactly, and any block that would write past dEnd is
        /// rejected.
        /// </summary>
        static void Frame(byte[] s, int p, int end, byte[] d, int dp, int dEnd)
        {
            Need(p, 5, end);
            // The Zstandard frame magic number, read little-endian.
            if (BitConverter.ToUInt32(s, p) != 0xFD2FB528) throw Bad("not a frame");
            int fhd = s[p + 4];
            if ((fhd & 8) != 0) throw Bad("reserved header bit");
            bool single = (fhd & 0x20) != 0;
            // Frame content size field: with descriptor bits 7-6 at 0 it is 1 byte for a
            // single-segment frame and absent otherwise; 1, 2 and 3 give 2, 4 and 8 bytes.
            int fcs = fhd >> 6 == 0 ? (single ? 1 : 0) : 1 << (fhd >> 6);
            // The window byte and the dictionary ID are skipped.
            p += 5 + (single ? 0 : 1) + new[] { 0, 1, 2, 4 }[fhd & 3];
            Need(p, fcs, end);
            if (fcs > 0)
            {
                ulong size = 0;
                for (int i = fcs - 1; i >= 0; i--) size = size << 8 | s[p + i];
                // A 2-byte size is stored minus 256. Example: a stored 1000 means 1256 bytes.
                if (fcs == 2) size += 256;
                if (size != (ulong)(dEnd - dp)) throw Bad("content size differs");
                p += fcs;
            }
            // The Huffman table, the sequence tables and the recent offsets carry over from block
            // to block.
            HufTable huf = null;
            var tabs = new FseTable[3];
            // The repeat offsets start at the format's initial values.
            int[] rep = { 1, 4, 8 };
            // Start of this frame's output; matches may not reach before it.
            int d0 = dp;
            bool last;
            do
            {
                Need(p, 3, end);
                // Block header, 3 little-endian bytes: bit 0 marks the last block, bits 1-2 give
                // the type (raw, RLE, compressed) and the rest give the size.
                int h = s[p] | s[p + 1] << 8 | s[p + 2] << 16, type = h >> 1 & 3, size = h >> 3;
                last = (h & 1) != 0;
                p += 3;
                if (type == 3) throw Bad("reserved block type");
                // Blocks are limited to 128 KiB.
                if (size > 1 << 17) throw Bad("block too large");
                // An RLE block stores one byte however large it is; its size counts output bytes.
                Need(p, type == 1 ? 1 : size, end);
                if (type == 2)
                {
                    // Block returns the new output position and updates the shared Huffman table,
                    // sequence tables and repeat offsets.
                    dp = Block(s, p, p + size, d, d0, dp, dEnd, ref huf, tabs, rep);
                    p += size;
                    continue;
                }
                if (size > dEnd - dp) throw Bad("output too long");
                if (type == 0) Buffer.BlockCopy(s, p, d, dp, size);
                else for (int i = 0; i < size; i++) d[dp + i] = s[p];
                dp += size;
                p += type == 1 ? 1 : size;
            } while (!last);
            // A content checksum is skipped.
            if ((fhd & 4) != 0) Need(p, 4, end);
            if (dp != dEnd) throw Bad("output too short");
        }

        static int Block(byte[] s, int p, int end, byte[] d, int d0, int dp, int dEnd, ref HufTable huf, FseTable[] tabs, int[] rep)
        {
            // Literals section: raw, RLE, Huffman with its tree, or Huffman with the last tree.
            Need(p, 1, end);
            // Literals header: type in bits 0-1 (raw, RLE, compressed, treeless) and the size
            // format in bits 2-3.
            int type = s[p] & 3, sf = s[p] >> 2 & 3, regen, csize = 0;
            if (type < 2)
            {
                // Raw and RLE headers are 1 byte with a 5-bit size for formats 0 and 2, 2 bytes
                // with 12 bits for format 1, and 3 bytes with 20 bits for format 3. Example: 0x34
                // 0x12 is raw with format 1 and 3 | 0x12 << 4 = 291 literals.
                int hl = sf == 1 ? 2 : sf == 3 ? 3 : 1;
                Need(p, hl, end);
                regen = hl == 1 ? s[p] >> 3 : hl == 2 ? s[p] >> 4 | s[p + 1] << 4 : s[p] >> 4 | s[p + 1] << 4 | s[p + 2] << 12;
                p += hl;
            }
            else
            {
                // Compressed headers carry the decoded and compressed sizes: 3 bytes with 10-bit
                // sizes for formats 0 and 1, 4 bytes with 14 bits, or 5 bytes with 18 bits.
                int hl = sf < 2 ? 3 : sf + 2, w = sf < 2 ? 10 : sf == 2 ? 14 : 18;
                Need(p, hl, end);
                long h = (long)ReadLE(s, p, hl, 0, 8 * hl);
                regen = (int)(h >> 4) & ((1 << w) - 1);
                csize = (int)(h >> (4 + w)) & ((1 << w) - 1);
                p += hl;
            }
            // Literals are limited to the 128 KiB block maximum and are decoded into a buffer of
            // their own for this block.
            if (regen > 1 << 17) throw Bad("too many literals");
            var lit = new byte[regen];
            if (type == 0)
            {
                Need(p, regen, end);
                Buffer.BlockCopy(s, p, lit, 0, regen);
                p += regen;
            }
            else if (type == 1)
            {
                Need(p, 1, end);
                for (int i = 0; i < regen; i++) lit[i] = s[p];
                p++;
            }
            else
            {
                Need(p, csize, end);
                int q = p;
                p += csize;
                // A new tree is kept in huf so that later treeless sections in the same frame can
                // reuse it.
                if (type == 2) huf = Huf(s, ref q, p);
                else if (huf == null) throw Bad("no Huffman table to repeat");
                // Format 0 means a single stream; the other formats use four.
                if (sf == 0) HufStream(huf, s, q, p - q, lit, 0, regen);
                else
                {
                    // Four streams: a jump table of the first three sizes, and a quarter of the
                    // literals (rounded up) in each of the first three.
                    Need(q, 6, p);
                    // Example: 10 literals give seg 3, so the streams decode 3, 3, 3 and 1 bytes.
                    int seg = (regen + 3) / 4, q0 = q + 6;
                    int[] n = { s[q] | s[q + 1] << 8, s[q + 2] | s[q + 3] << 8, s[q + 4] | s[q + 5] << 8, 0 };
                    // The fourth stream takes what is left of the section after the three sizes in
                    // the jump table.
                    n[3] = p - q0 - n[0] - n[1] - n[2];
                    // A negative remainder, or too few literals for three full quarters (for
                    // example 1 literal, where seg is 1), is rejected.
                    if (n[3] < 0 || 3 * seg > regen) throw Bad("bad jump table");
                    for (int i = 0; i < 4; i++)
                    {
                        HufStream(huf, s, q0, n[i], lit, i * seg, i < 3 ? seg : regen - 3 * seg);
                        q0 += n[i];
                    }
                }
            }

            // Sequences section.
            Need(p, 1, end);
            // Sequence count: below 128 it is the byte itself; 128-254 take a second byte, ((b0 -
            // 128) << 8) + b1; 255 takes two more bytes plus 0x7F00. Example: 0x81 0x10 gives 272.
            int ns = s[p++];
            if (ns == 255)
            {
                Need(p, 2, end);
                ns = s[p] + (s[p + 1] << 8) + 0x7F00;
                p += 2;
            }
            else if (ns >= 128)
            {
                Need(p, 1, end);
                ns = (ns - 128 << 8) + s[p++];
            }
            int lp = 0;
            if (ns > 0)
            {
                Need(p, 1, end);
                // Modes byte: bits 7-6, 5-4 and 3-2 choose the literal length, offset and match
                // length tables. The choices are predefined, a single RLE symbol, a table
                // described here, or the previous table again.
                int modes = s[p++];
                if ((modes & 3) != 0) throw Bad("reserved sequence bits");
                for (int k = 0; k < 3; k++)
                {
                    int m = modes >> (6 - 2 * k) & 3;
                    if (m == 0) tabs[k] = Predefined[k];
                    else if (m == 1)
                    {
                        Need(p, 1, end);
                        if (s[p] > MaxSym[k]) throw Bad("bad RLE symbol");
                        // An accuracy log of 0 makes every state read zero bits, so state 0 keeps
                        // giving this symbol.
                        tabs[k] = new FseTable { Log = 0, Sym = new[] { s[p++] }, Bits = new byte[1], Base = new int[1] };
                    }
                    else if (m == 2)
                    {
                        int used;
                        tabs[k] = FseRead(s, p, end - p, MaxSym[k], MaxLog[k], out used);
                        p += used;
                    }
                    else if (tabs[k] == null) throw Bad("no table to repeat");
                }
                FseTable ll = tabs[0], of = tabs[1], ml = tabs[2];
                // The sequence bitstream runs to the end of the block and is read backwards; the
                // starting states come out in the order literal length, offset, match length.
                var br = new BackBits(s, p, end - p);
                int sl = (int)br.Read(ll.Log), so = (int)br.Read(of.Log), sm = (int)br.Read(ml.Log);
                for (int i = 0; i < ns; i++)
                {
                    int oc = of.Sym[so], mc = ml.Sym[sm], lc = ll.Sym[sl];
                    // Offset value = (1 << code) + extra bits, and values 1-3 are repeat codes.
                    // Extra bits are read for the offset, then the match length, then the literal
                    // length.
                    long ov = (1L << oc) + (long)br.Read(oc);
                    int mlen = mc < 32 ? mc + 3 : MLBase[mc - 32] + (int)br.Read(MLBits[mc - 32]);
                    int llen = lc < 16 ? lc : LLBase[lc - 16] + (int)br.Read(LLBits[lc - 16]);
                    long offset;
                    if (ov > 3)
                    {
                        // A new offset is the value less 3. Example: value 10 gives offset 7, and
                        // the history becomes 7 followed by the two newest old entries.
                        offset = ov - 3;
                        rep[2] = rep[1];
                        rep[1] = rep[0];
                    }
                    else
                    {
                        // Repeat offsets 1-3; with no literals they shift by one, and the
                        // last one then means the most recent offset less one.
                        int r = (int)ov - (llen == 0 ? 0 : 1);
                        // Example: with literals, value 2 gives r = 1, so rep[1] is used and it
                        // swaps places with rep[0]. With no literals, value 3 gives r = 3, meaning
                        // rep[0] - 1.
                        offset = r == 3 ? rep[0] - 1 : rep[r];
                        if (r > 1) rep[2] = rep[1];
                        if (r > 0) rep[1] = rep[0];
                    }
                    // Literals may not run past what this block decoded, and the sequence may not
                    // overrun the output.
                    if (llen > regen - lp || mlen + llen > dEnd - dp) throw Bad("sequence too long");
                    Buffer.BlockCopy(lit, lp, d, dp, llen);
                    lp += llen;
                    dp += llen;
                    // The match must start inside this frame's output.
                    if (offset < 1 || offset > dp - d0) throw Bad("offset out of range");
                    rep[0] = (int)offset;
                    // Byte by byte, since a match may overlap its own output.
                    for (int k = 0; k < mlen; k++, dp++) d[dp] = d[dp - offset];
                    if (i < ns - 1)
                    {
                        // States are updated in the order literal length, match length, offset,
                        // and not after the last sequence.
                        sl = ll.Base[sl] + (int)br.Read(ll.Bits[sl]);
                        sm = ml.Base[sm] + (int)br.Read(ml.Bits[sm]);
                        so = of.Base[so] + (int)br.Read(of.Bits[so]);
                    }
                }
                // The bits must be used up exactly, with none left over and none read past the
                // start.
                if (br.Off != 0) throw Bad("sequences do not fill their bitstream");
            }
            // Literals after the last sequence, or all of them when there are no sequences, go to
            // the end of the output.
            if (regen - lp > dEnd - dp) throw Bad("output too long");
            Buffer.BlockCopy(lit, lp, d, dp, regen - lp);
            return dp + regen - lp;
        }

        // Reads a Huffman tree description at q and builds its decoding table: each entry holds
        // the symbol and code length for the next MaxBits bits of a stream.
        static HufTable Huf(byte[] s, ref int q, int end)
        {
            Need(q, 1, end);
            int hb = s[q++], nw = 0;
            var w = new byte[256];
            // A header byte below 128 is the byte size of FSE-coded weights. From 128 on, hb - 127
            // weights follow as 4-bit values, high nibble first. Example: 130 means 3 weights in 2
            // bytes.
            if (hb < 128)
            {
                // FSE-compressed weights: two states over one table take turns until the stream
                // runs out, and the state not updated last gives the final weight.
                Need(q, hb, end);
                int used;
                FseTable t = FseRead(s, q, hb, 11, 6, out used);
                var br = new BackBits(s, q + used, hb - used);
                int[] st = { (int)br.Read(t.Log), (int)br.Read(t.Log) };
                for (int k = 0; ; k ^= 1)
                {
                    // Caps the number of weights read before the implied last one is added.
                    if (nw > 253) throw Bad("too many Huffman weights");
                    w[nw++] = t.Sym[st[k]];
                    st[k] = t.Base[st[k]] + (int)br.Read(t.Bits[st[k]]);
                    // Once the stream runs out, the state not just updated gives one last weight
                    // and decoding stops.
                    if (br.Off < 0)
                    {
                        w[nw++] = t.Sym[st[k ^ 1]];
                        break;
                    }
                }
                q += hb;
            }
            else
            {
                nw = hb - 127;
                Need(q, (nw + 1) / 2, end);
                for (int i = 0; i < nw; i++) w[i] = (byte)(i % 2 == 0 ? s[q + i / 2] >> 4 : s[q + i / 2] & 15);
                q += (nw + 1) / 2;
            }
            int sum = 0;
            for (int i = 0; i < nw; i++)
            {
                if (w[i] > 11) throw Bad("bad Huffman weight");
                // A weight w counts as 2^(w-1), and a symbol's code length is max + 1 - w, so
                // weight 0 means the symbol does not occur.
                if (w[i] > 0) sum += 1 << (w[i] - 1);
            }
            // The last weight is implied: it fills the sum up to the next power of two.
            int max = HighBit(sum) + 1, left = (1 << max) - sum;
            if (sum == 0 || max > 11 || (left & (left - 1)) != 0) throw Bad("bad Huffman weights");
            w[nw++] = (byte)(HighBit(left) + 1);
            var h = new HufTable { MaxBits = max, Sym = new byte[1 << max], Bits = new byte[1 << max] };
            // Longest codes first; within one length, symbols in increasing order.
            int at = 0;
            // With the example above, the 8 entries go to symbol 0 (1 entry), symbol 1 (1), symbol
            // 2 (2) and symbol 3 (4).
            for (int bits = max; bits >= 1; bits--)
                for (int i = 0; i < nw; i++)
                    if (w[i] > 0 && max + 1 - w[i] == bits)
                        for (int k = 0; k < 1 << (max - bits); k++)
                        {
                            h.Sym[at] = (byte)i;
                            h.Bits[at++] = (byte)bits;
                        }
            return h;
        }

        static void HufStream(HufTable h, byte[] s, int start, int len, byte[] o, int at, int n)
        {
            var br = new BackBits(s, start, len);
            for (int i = 0; i < n; i++)
            {
                // Reads MaxBits ahead and gives back what the code did not use.
                int v = (int)br.Read(h.MaxBits);
                o[at + i] = h.Sym[v];
                // Near the start the read is padded with zeros, and the stream must end with Off
                // exactly at 0.
                br.Off += h.MaxBits - h.Bits[v];
            }
            if (br.Off != 0) throw Bad("Huffman stream not used up");
        }

        // Reads an FSE table description (a forward bitstream) and builds its table; used is
        // the whole bytes it took.
        static FseTable FseRead(byte[] s, int p, int len, int maxSym, int maxLog, out int used)
        {
            long total = len * 8L, bp = 4;
            // The first 4 bits are the accuracy log minus 5. Probabilities are read until they
            // cover all 1 << log states.
            int log = (int)ReadLE(s, p, len, 0, 4) + 5, remaining = 1 << log, sym = 0;
            if (log > maxLog) throw Bad("accuracy log too large");
            var prob = new int[maxSym + 1];
            while (remaining > 0)
            {
                if (sym > maxSym) throw Bad("too many symbols");
                // Small values take one bit less than the largest that could still fit.
                int nb = HighBit(remaining + 1) + 1, low = (1 << (nb - 1)) - 1, max = (1 << nb) - 1 - (remaining + 1);
                // The width is cut at the end of the data so that ReadLE stays in range; bp is
                // then checked against total after the loop.
                int v = (int)ReadLE(s, p, len, bp, (int)Math.Min(nb, total - bp));
                if ((v & low) < max)
                {
                    v &= low;
                    bp += nb - 1;
                }
                else
                {
                    if (v > low) v -= max;
                    bp += nb;
                }
                // A probability of -1 stands for "less than one" and takes one cell.
                int c = v - 1;
                remaining -= c < 0 ? -c : c;
                prob[sym++] = c;
                // A zero is followed by 2-bit counts of further zeros, continued while they read 3.
                if (c == 0)
                    for (int r = 3; r == 3; bp += 2)
                    {
                        r = (int)ReadLE(s, p, len, bp, 2);
                        // Skipped symbols keep probability 0 in prob.
                        sym += r;
                    }
            }
            if (remaining != 0 || sym > maxSym + 1 || bp > total) throw Bad("bad FSE table");
            // Bytes used, rounded up. Example: 21 bits take 3 bytes.
            used = (int)((bp + 7) / 8);
            return Fse(prob, log);
        }

        // Spreads a distribution over 1 << log states: "less than one" symbols at the top, the
        // others stepped through the rest, and each state's bits and baseline for the next one.
        static FseTable Fse(int[] prob, int log)
        {
            // Symbols are scattered with this step over the states that are not kept for -1
            // symbols. Example: 32 states give a step of 16 + 4 + 3 = 23.
            int size = 1 << log, high = size - 1, pos = 0, step = (size >> 1) + (size >> 3) + 3;
            var t = new FseTable { Log = log, Sym = new byte[size], Bits = new byte[size], Base = new int[size] };
            var next = new int[prob.Length];
            for (int i = 0; i < prob.Length; i++)
            {
                next[i] = prob[i] < 0 ? 1 : prob[i];
                if (prob[i] < 0) t.Sym[high--] = (byte)i;
            }
            for (int i = 0; i < prob.Length; i++)
                for (int k = 0; k < prob[i]; k++)
                {
                    t.Sym[pos] = (byte)i;
                    // Positions among the top states already given to -1 symbols are skipped.
                    do pos = (pos + step) & (size - 1); while (pos > high);
                }
            // Returning to position 0 shows every remaining state got exactly one symbol.
            if (pos != 0) throw Bad("bad FSE distribution");
            for (int i = 0; i < size; i++)
            {
                // Each symbol's occurrences are numbered from its probability upward, with 1 for a
                // -1 symbol.
                int n = next[t.Sym[i]]++;
                t.Bits[i] = (byte)(log - HighBit(n));
                // Example: 32 states and a symbol of probability 2. Its first state gets n = 2, 4
                // bits and base 0; its second gets n = 3, 4 bits and base 16, so together they
                // reach all 32 next states.
                t.Base[i] = (n << t.Bits[i]) - size;
            }
            return t;
        }

        static void Need(int p, int n, int end)
        {
            // A negative length is rejected as well as one running past end.
            if (n < 0 || p + n > end) throw Bad("truncated");
        }

        static InvalidDataException Bad(string what)
        {
            // The prefix marks decoder errors in the message that Main shows.
            return new InvalidDataException("zstd: " + what);
        }
    }
}
