/*
 * Drives the launcher form end to end against an HTTP update server process that the tests start
 * themselves, then checks the status text, the Play button and the files left in the output
 * folder. The constructor wipes the launcher's settings, cache, downloads and game folders and
 * copies a game executable into system. Dispose kills the server, removes its temporary folder and
 * wipes again. Serve writes files, starts UpdateServer.exe on a free port, waits for its first
 * output line and points IxriVo.ini at it. All form work runs inside Ui on an STA thread, where
 * Open shows a launcher and WaitFor pumps messages until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The launcher's folder is this test output folder, so the tests share it and run one at a time
// (one class). Each starts from a folder with no settings, cache or downloads, and system/l2.exe
// the game stand-in.
public sealed class LauncherTests : IDisposable
{
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Resolved once per test run by walking up from the output folder, so it is the same for every
    /// test.
    /// </summary>
    static readonly string Stubs = FindStubs(Root);
    /// <summary>
    /// Each test instance gets its own served folder, named with a GUID in the "N" format (32 hex
    /// digits, no hyphens), so a folder left behind by an earlier run cannot clash with it.
    /// </summary>
    readonly string _served = Path.Combine(Path.GetTempPath(), "ixrivo-served-" + Guid.NewGuid().ToString("N"));
    Process _server;

    public LauncherTests()
    {
        // Wiping first means leftovers from an aborted earlier run cannot change the outcome.
        Clean();
        Directory.CreateDirectory(Path.Combine(Root, "system"));
        File.Copy(Path.Combine(Stubs, "game", "l2.exe"), Path.Combine(Root, "system", "l2.exe"));
    }

    public void Dispose()
    {
        // The server is killed and awaited before its folder is deleted, so no running server is
        // left serving a folder that is being removed.
        if (_server != null) { _server.Kill(); _server.WaitForExit(); }
        if (Directory.Exists(_served)) Directory.Delete(_served, true);
        Clean();
    }

    static void Clean()
    {
        // File.Delete does not throw for a missing file, so these need no existence check;
        // Directory.Delete does throw for a missing folder, hence the check below.
        foreach (string f in new[] { "IxriVo.ini", "IxriVo.cache", "IxriVo.new.exe", "IxriVo.update.cmd" })
            File.Delete(Path.Combine(Root, f));
        foreach (string d in new[] { "system", "game" })
            if (Directory.Exists(Path.Combine(Root, d))) Directory.Delete(Path.Combine(Root, d), true);
    }

    static string FindStubs(string dir)
    {
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
        return Path.Combine(dir, "stubs");
    }

    [Fact]
    public void Start_WritesIniTemplate_AndWithoutGameAsksForGameFolder()
    {
        // Without system, Play never becomes enabled, so the launcher is opened with Open(false),
        // which waits for status text instead.
        Directory.Delete(Path.Combine(Root, "system"), true);
        Ui(delegate {
            Launcher l = Open(false);
            Assert.Contains("ضع المشغّل داخل مجلد اللعبة", Status(l));
            Assert.False(Find(l, "ابدأ اللعب").Enabled);
        });
        string ini = File.ReadAllText(Path.Combine(Root, "IxriVo.ini"));
        // Port 7790 is also the port UpdateServer uses when none is given.
        Assert.Contains("UpdateUrl=http://127.0.0.1:7790/", ini);
        Assert.Contains("ServerIp=127.0.0.1", ini);
    }

    [Fact]
    public void UpdateAtStart_DownloadsChangedFiles_ThenNothing()
    {
        // One file sits in a subfolder and one has a space in its name, so the download path
        // covers nested folders and URL escaping, which the server undoes with UnescapeDataString.
        Serve("7", "game/sub/a.txt", "alpha", "game/b c.txt", "beta");
        Ui(delegate {
            Assert.Contains("تم التحديث (2 ملف). الإصدار 7", Status(Open(true)));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(Root, "game", "sub", "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(Root, "game", "b c.txt")));
            Assert.True(File.Exists(Path.Combine(Root, "IxriVo.cache")));
            // The second launch reuses the cache written by the first and finds nothing to
            // download.
            Assert.Contains("اللعبة محدّثة. الإصدار 7", Status(Open(true)));
        });
    }

    [Fact]
    public void CheckFiles_RepairsAFileThatTheQuickCheckTrusts()
    {
        Serve("1", "game/a.txt", "alpha");
        string local = Path.Combine(Root, "game", "a.txt");
        // Whole seconds, which setting a timestamp here keeps exactly.
        DateTime stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        File.WriteAllText(local, "alpha");
        File.SetLastWriteTimeUtc(local, stamp);
        Ui(delegate {
            Open(true);                         // hashes it once and caches it
            // Same length (5) and the same timestamp as the cached file, so only a full hash can
            // tell the new content apart.
            File.WriteAllText(local, "ALPHA");
            File.SetLastWriteTimeUtc(local, stamp);
            Launcher l = Open(true);
            Assert.Contains("اللعبة محدّثة", Status(l));
            Assert.Equal("ALPHA", File.ReadAllText(local));
            Find(l, "فحص الملفات").PerformClick();
            WaitFor(delegate { return Find(l, "ابدأ اللعب").Enabled; });
            Assert.Contains("تم التحديث (1 ملف)", Status(l));
            Assert.Equal("alpha", File.ReadAllText(local));

            // A hash given in uppercase matches too, in the full check and then in the cache.
            File.SetLastWriteTimeUtc(local, stamp);
            // A hand-written manifest with no version field, signed the same way Publish signs,
            // replaces the one the server published.
            byte[] manifest = Encoding.UTF8.GetBytes("{\"files\":[{\"path\":\"game/a.txt\",\"size\":5,\"sha256\":\""
                + Updater.Sha256(local).ToUpperInvariant() + "\"}]}");
            File.WriteAllBytes(Path.Combine(_served, "manifest.json"), manifest);
            File.WriteAllText(Path.Combine(_served, "manifest.json.sig"), UpdateServer.Sign(manifest));
            Find(l, "فحص الملفات").PerformClick();
            WaitFor(delegate { return Find(l, "ابدأ اللعب").Enabled; });
            Assert.Contains("اللعبة محدّثة", Status(l));
            File.WriteAllText(local, "ALPHA");
            File.SetLastWriteTimeUtc(local, stamp);
            // The launch after that relies on the cache written by the full check, and again sees
            // a same-size, same-timestamp file as current.
            Assert.Contains("اللعبة محدّثة", Status(Open(true)));
        });
    }

    [Fact]
    public void RefusedManifests_DownloadNothing_AndKeepPlay()
    {
        Serve("1", "game/a.txt", "alpha");
        string sig = Path.Combine(_served, "manifest.json.sig");
        Ui(delegate {
            File.Delete(sig);                                    // 404
            Launcher l = Open(true);
            Assert.Contains("غير موقّع", Status(l));
            Assert.True(Find(l, "ابدأ اللعب").Enabled);
            // A signature over other bytes is valid in form but does not match the manifest.
            File.WriteAllText(sig, UpdateServer.Sign(Encoding.UTF8.GetBytes("other bytes")));
            Assert.Contains("غير موقّع", Status(Open(true)));
            // After both refusals nothing has been written, not even the game folder.
            Assert.False(Directory.Exists(Path.Combine(Root, "game")));

            // Signed, but its path leaves the game folder.
            byte[] manifest = Encoding.UTF8.GetBytes("{\"files\":[{\"path\":\"../x\",\"size\":5,\"sha256\":\"00\"}]}");
            File.WriteAllBytes(Path.Combine(_served, "manifest.json"), manifest);
            File.WriteAllText(sig, UpdateServer.Sign(manifest));
            Assert.Contains("bad path in manifest", Status(Open(true)));
            // Checks that nothing landed one level above the launcher folder, where "../x" would
            // resolve.
            Assert.False(File.Exists(Path.Combine(Root, "..", "x")));
        });
    }

    [Fact]
    public void UnreachableServer_SaysSo_AndKeepsPlay()
    {
        // A port that was free a moment ago, so nothing should be listening on it and the
        // connection fails.
        Ini("http://127.0.0.1:" + FreePort() + "/");
        Ui(delegate {
            Launcher l = Open(true);
            Assert.Contains("تعذّر التحديث", Status(l));
            Assert.True(Find(l, "ابدأ اللعب").Enabled);
        });
    }

    [Fact]
    public void ServedFileNotMatchingManifest_IsRejected_AndLocalFileKept()
    {
        Serve("1", "game/a.txt", "alpha");
        // This runs after Serve has returned, and Serve waits until the manifest has been
        // published, so the manifest still holds the hash of "alpha" while the server now sends
        // "omega", which has the same length.
        File.WriteAllText(Path.Combine(_served, "files", "game", "a.txt"), "omega");
        Directory.CreateDirectory(Path.Combine(Root, "game"));
        File.WriteAllText(Path.Combine(Root, "game", "a.txt"), "old");
        Ui(delegate { Assert.Contains("البصمة لا تطابق", Status(Open(true))); });
        Assert.Equal("old", File.ReadAllText(Path.Combine(Root, "game", "a.txt")));
        // A rejected download leaves no .download file behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(Root, "game"), "*.download"));
    }

    [Fact]
    public void UpdateWhileGameRuns_WaitsForTheGameToClose()
    {
        Serve("1", "game/a.txt", "alpha");
        string l2 = Path.Combine(_served, "l2");
        // A process whose executable is named l2, running for 60 seconds unless the finally block
        // kills it first.
        File.Copy("/bin/sleep", l2);
        Process game = Process.Start(l2, "60");
        try {
            Ui(delegate { Assert.Contains("أغلق اللعبة", Status(Open(true))); });
            // The launcher must not have written the file while that process ran.
            Assert.False(File.Exists(Path.Combine(Root, "game", "a.txt")));
        } finally {
            game.Kill();
        }
    }

    [Fact]
    public void Play_StartsTheGameWithServerIp_AndCloses()
    {
        // No server answers, so Play is enabled after the failed update and the test reaches the
        // game start directly.
        Ini("http://127.0.0.1:" + FreePort() + "/");
        Ui(delegate {
            Launcher l = Open(true);
            Find(l, "ابدأ اللعب").PerformClick();
            Assert.True(l.IsDisposed);
        });
        string log = Path.Combine(Root, "system", "l2.log");
        // The game runs in its own process and writes its log at its own pace, so the test waits
        // for a non-empty log.
        WaitFor(delegate { return File.Exists(log) && File.ReadAllText(log).Length > 0; });
        // The IP is the one Ini wrote, and the folder shows the game runs with system as its
        // working folder.
        Assert.Equal("IP=127.0.0.2 in " + Path.Combine(Root, "system"), File.ReadAllText(log).Trim());
    }

    [Fact]
    public void SelfUpdate_LandsBesideTheExe_AndIsSwappedInAfterPlay()
    {
        string exe = Path.Combine(Root, "IxriVo.exe");
        byte[] original = File.ReadAllBytes(exe);
        // Trailing bytes leave it a working assembly, should the restore below not run.
        byte[] published = original.Concat(new byte[16]).ToArray();
        Directory.CreateDirectory(Path.Combine(_served, "files"));
        File.WriteAllBytes(Path.Combine(_served, "files", "IxriVo.exe"), published);
        // Passes no file pairs, since the exe was written into files beforehand.
        Serve("2");
        try {
            Ui(delegate {
                Launcher l = Open(true);
                Assert.Contains("تم التحديث (1 ملف)", Status(l));
                Assert.Equal(published, File.ReadAllBytes(Path.Combine(Root, "IxriVo.new.exe")));
                Assert.Equal(original, File.ReadAllBytes(exe));
                Assert.True(File.Exists(Path.Combine(Root, "IxriVo.update.cmd")));
                // Prepends stubs/bin to PATH, using ':' as the separator, so anything started by
                // name after Play is found there first.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
                Find(l, "ابدأ اللعب").PerformClick();
            });
            // The swap happens outside the form, so the test waits until the update script is
            // gone.
            WaitFor(delegate { return !File.Exists(Path.Combine(Root, "IxriVo.update.cmd")); });
            Assert.Equal(published, File.ReadAllBytes(exe));
        } finally {
            // The test's own output exe is restored even when an assertion fails.
            File.WriteAllBytes(exe, original);
        }
    }

    // Publishes name/content pairs under files/ with the update-server stand-in and points
    // IxriVo.ini at it.
    void Serve(string version, params string[] files)
    {
        // Reads files as pairs: name at i, content at i + 1.
        for (int i = 0; i < files.Length; i += 2) {
            string path = Path.Combine(_served, "files", files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, files[i + 1]);
        }
        int port = FreePort();
        _server = Process.Start(new ProcessStartInfo(Path.Combine(Root, "UpdateServer.exe"),
            "\"" + _served + "\" " + port + " " + version) { UseShellExecute = false, RedirectStandardOutput = true });
        // The server prints this line only after Publish has run and the listener has started, so
        // both the manifest and the port are ready once ReadLine returns.
        _server.StandardOutput.ReadLine();    // "serving ..." once it listens
        // Unlike the other callers, this URL has no trailing slash, so the tests cover both forms.
        Ini("http://127.0.0.1:" + port);
    }

    static void Ini(string updateUrl)
    {
        File.WriteAllText(Path.Combine(Root, "IxriVo.ini"), "UpdateUrl=" + updateUrl + "\r\nServerIp=127.0.0.2\r\n");
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is released again at once for the
        // caller to use.
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    // Runs a test's window work on its own STA thread, as Program.Main would, and rethrows there
    // what failed.
    static void Ui(ThreadStart body)
    {
        Exception error = null;
        Thread t = new Thread(delegate () {
            try { body(); } catch (Exception e) { error = e; }
            // Forms are disposed on the thread that created them, whether or not the body failed.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace on the test
        // thread.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    // Creates the launcher as Program.Main does and shows it; with a game in place, waits for the
    // update at start to end (it enables Play whatever the outcome).
    static Launcher Open(bool update)
    {
        Launcher l = new Launcher();
        l.Show();
        // The update at start finishes in the background, so waiting for Play (or, with no game,
        // for any status text) is what makes it safe to read the status afterwards.
        WaitFor(delegate { return update ? Find(l, "ابدأ اللعب").Enabled : Status(l).Length > 0; });
        return l;
    }

    static Button Find(Launcher l, string text)
    {
        // Single throws when no button, or more than one, has this text.
        return l.Controls.OfType<Button>().Single(b => b.Text == text);
    }

    static string Status(Launcher l)
    {
        return l.Controls.OfType<Label>().Single().Text;
    }

    static void WaitFor(Func<bool> done)
    {
        // Gives up with a failed assertion after 30 seconds.
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done()) {
            Assert.True(DateTime.Now < end, "timed out");
            // Pumping messages lets the launcher's work on this thread, such as status and button
            // updates, run while the test waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
