/*
 * Hosts a local HTML page in a fixed-size window and runs the string commands its script sends
 * through a bridge object: update, play, display setup, exit or opening a link. Each command is
 * posted to the form's thread, and heavy work runs on the thread pool under an exclusive session
 * lock file. A play session restores the normal DATA.INI layout and checks pinned SHA-256 hashes
 * of the game, the patcher and its template. It then has the bundled patcher verify and report,
 * switches DATA.INI, runs the game elevated and waits, and always switches back. The busy and
 * ready flags decide which commands are accepted, and a timer polls a status endpoint for the
 * player count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class PrivatePlay : Form {
    /// <summary>
    /// Pinned values are lowercase hex SHA-256 digests compared with Hash output: the two Ini
    /// values are whole-file digests of DATA.INI in each profile, and the two Pack values are
    /// digests of the map archives.
    /// </summary>
    const string Game = "8498287ffe2b2ced3638f94c4a2e1e301dd11ee220423917be4456a75a3bc744";
    const string Engine = "a629727035501e238e50e671f828e7e1e87eda04952d0e77113ffdf197f44742";
    const string NormalIni = "d843eafd94d257082d2ab8bbbbb362d8c402afd419b5364f7f1fbf401c9300bc";
    const string GrayIni = "971f480367665390fca2fb86b699a9a4b3c1cb4c5de942c8aa9f1929f93cae41";
    const string NormalPack = "ab6c5d6493a53e5b11d0a977997802d26771dd6eb9454fb69aedf220382e3414";
    const string GrayPack = "e71975246b0967946ce09036503e9befff14e206d526a845fbd7b06bb00dd899";
    const string Template = "f3fbc01023e19c723c634cd3f13b1e60b396181c3a129dfd96de55c8f6b94712";
    const string StatusUrl = "https://status.example/status.json";
    /// <summary>
    /// Every path goes through PathAt against the executable's directory, so the current working
    /// directory never matters.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    readonly WebBrowser browser;
    readonly Timer countTimer;
    readonly Uri startPage;
    /// <summary>
    /// connected is set once by the first probe; busy blocks overlapping sessions and closing;
    /// ready is set only by a successful non-window update or a finished play session, and play
    /// requires it; countRunning stops overlapping count requests.
    /// </summary>
    bool connected, busy, ready, countRunning;
    private PrivatePlay() {
        // A mismatch throws out of the constructor, and Main catches it and shows the message
        // instead of opening the window.
        foreach (KeyValuePair<string, string> item in UiPins.Files) Check(item.Key, item.Value);
        startPage = new Uri(PathAt("patcher-ui/index.html"));
        Text = "MineNo RO - Patcher";
        ShowIcon = true;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(780, 570);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        browser = new WebBrowser { Dock = DockStyle.Fill, AllowWebBrowserDrop = false, IsWebBrowserContextMenuEnabled = false, WebBrowserShortcutsEnabled = false };
        browser.ObjectForScripting = new LauncherBridge(Dispatch);
        // Navigation is pinned to the start page, so link clicks or script navigations elsewhere
        // are cancelled, and new windows are refused.
        browser.Navigating += (s, e) => { if (e.Url != startPage) e.Cancel = true; };
        browser.NewWindow += (s, e) => e.Cancel = true;
        // While busy, closing is refused so the form cannot go away while an update or game
        // session still runs on a worker thread.
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        countTimer = new Timer { Interval = 30000 };
        countTimer.Tick += async (s, e) => await RefreshCount();
        Controls.Add(browser);
        Shown += (s, e) => browser.Navigate(startPage);
    }

    /// <summary>
    /// Calls a named script function in the page and does nothing once the form is disposed or
    /// before a document has loaded.
    /// </summary>
    void Send(string callback, params object[] args) {
        if (!IsDisposed && browser.Document != null) browser.Document.InvokeScript(callback, args);
    }

    /// <summary>
    /// Called from page script; work is queued with BeginInvoke so it runs on the form's thread
    /// after the script call returns.
    /// </summary>
    void Dispatch(string command) {
        if (command == "bridge_probe") {
            // Repeated probes are ignored, so the timer is started and the first count requested
            // only once.
            if (connected) return;
            connected = true;
            BeginInvoke(new Action(async () => {
                Send("launcherBridgeReady", true);
                countTimer.Start();
                await RefreshCount();
            }));
            return;
        }
        // Commands before the probe, null commands and anything over 512 characters are dropped.
        if (!connected || command == null || command.Length > 512) return;
        BeginInvoke(new Action(async () => await RunCommand(command)));
    }

    /// <summary>
    /// Every command is ignored while busy, and play also needs ready, so a successful check must
    /// come first. Any exception clears ready and is reported through patchingStatusError, which
    /// forces another check before playing.
    /// </summary>
    async Task RunCommand(string command) {
        try {
            if (command == "native_updater") {
                if (!busy) await Update(true);
            } else if (command == "start_update") {
                if (!busy) await Update(false);
            } else if (command == "play" || command == "play_gray") {
                if (!busy && ready) await Play(command == "play_gray");
            } else if (command == "setup") {
                if (busy) return;
                // The setup tool's hash is checked right before it starts; disposing the process
                // only releases the handle and does not wait.
                Check("MineNo Display Setup.exe", "766779ba25f83668624099d9041fa239af6096ffa4ec8e6eef8aa1962a8fe713");
                using (Process.Start(new ProcessStartInfo(PathAt("MineNo Display Setup.exe")) { WorkingDirectory = Root, UseShellExecute = false })) { }
            } else if (command == "exit") {
                if (!busy) Close();
            } else {
                // Any unrecognized string is treated as a possible link request.
                OpenApprovedLink(command);
            }
        } catch (Exception ex) {
            ready = false;
            Send("patchingStatusError", ex.Message);
        }
    }

    /// <summary>
    /// Accepts only a JSON object with exactly the keys function, equal to open_url, and
    /// parameters, an object whose only key is url. The url must equal one of two fixed addresses
    /// and is opened by the shell. Text not starting with a brace is ignored; malformed JSON throws
    /// and is reported by RunCommand.
    /// </summary>
    static void OpenApprovedLink(string message) {
        if (!message.StartsWith("{", StringComparison.Ordinal)) return;
        Dictionary<string, object> command = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(message);
        object name, rawParameters;
        if (command.Count != 2 || !command.TryGetValue("function", out name) || !Equals(name, "open_url") ||
            !command.TryGetValue("parameters", out rawParameters)) return;
        object url;
        Dictionary<string, object> parameters = rawParameters as Dictionary<string, object>;
        if (parameters == null || parameters.Count != 1 || !parameters.TryGetValue("url", out url)) return;
        if (Equals(url, "https://news.example/news") || Equals(url, "https://discord.gg/EXAMPLE")) {
            using (Process.Start(new ProcessStartInfo((string)url) { UseShellExecute = true })) { }
        }
    }

    /// <summary>
    /// With nativeWindow the patcher shows its own window and ready stays false afterwards; the
    /// other path runs the patcher with --update and a report file, and only its success sets
    /// ready.
    /// </summary>
    async Task Update(bool nativeWindow) {
        busy = true; ready = false;
        try {
            if (nativeWindow) Send("launcherSessionStarted", "update");
            await Task.Run(() => VerifyUpdate(nativeWindow));
            if (nativeWindow) Send("launcherSessionEnded", "Select Check updates to verify the client before playing.", false);
            else { ready = true; RefreshNews(); Send("patchingStatusReady"); }
        } catch (Exception ex) {
            if (nativeWindow) Send("launcherSessionEnded", ex.Message, false);
            else Send("patchingStatusError", ex.Message);
        } finally {
            busy = false;
        }
    }

    /// <summary>
    /// Session returns false when elevation was declined; either way normal maps were restored, so
    /// ready is set again. After an exception ready stays false.
    /// </summary>
    async Task Play(bool gray) {
        busy = true; ready = false;
        try {
            Send("launcherSessionStarted", gray ? "gray" : "normal");
            bool restored = await Task.Run(() => Session(gray));
            ready = true; RefreshNews();
            Send("launcherSessionEnded", restored ? "Game closed. Normal maps restored." : "Windows approval was cancelled. Normal maps restored.", true);
        } catch (Exception ex) {
            Send("launcherSessionEnded", ex.Message, false);
        } finally {
            busy = false;
        }
    }


    /// <summary>
    /// Walks from the full path up through every parent to the drive root, where GetDirectoryName
    /// returns null, and throws if any existing part is a reparse point. For example,
    /// Root\data\patcher\news.json checks the file, data\patcher, data, Root and Root's ancestors;
    /// parts that do not exist are skipped.
    /// </summary>
    static string PathAt(string rel) {
        string path = Path.Combine(Root, rel);
        for (string part = path; part != null; part = Path.GetDirectoryName(part))
            if ((Directory.Exists(part) || File.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Unexpected linked path in the client installation.");
        return path;
    }

    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex
    /// characters, the format of the pinned constants.
    /// </summary>
    static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    static string Digest(byte[] bytes) { using (MemoryStream stream = new MemoryStream(bytes)) return Hash(stream); }
    static void Check(string file, string pin) { using (FileStream stream = File.OpenRead(PathAt(file))) if (Hash(stream) != pin) throw new IOException("File mismatch: " + file); }
    /// <summary>
    /// True only when a process with that name runs from this install's executable; processes whose
    /// module raises InvalidOperationException, or Win32Exception as when access is denied, are skipped.
    /// </summary>
    static bool Active(string name) {
        foreach (Process process in Process.GetProcessesByName(name)) {
            using (process) try { if (string.Equals(process.MainModule.FileName, PathAt(name + ".exe"), StringComparison.OrdinalIgnoreCase)) return true; }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
        }
        return false;
    }
    /// <summary>
    /// A leftover journal from the patcher, or this install's game or patcher running, blocks any
    /// layout change.
    /// </summary>
    static void EnsureIdle() { if (File.Exists(PathAt(".rpatchur-state/journal.json")) || Active("Ragexe") || Active("rpatchur")) throw new IOException("Close this client's game and patcher and finish any interrupted update."); }
    /// <summary>
    /// FileShare.None makes any second open of the lock, from this or another process, fail with
    /// IOException while the lease is held.
    /// </summary>
    static FileStream OpenUpdateLease() { return File.Open(PathAt(".rpatchur-state/update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }

    /// <summary>
    /// Switches only between the two known whole-file digests by swapping one archive line, then
    /// hashes the result and requires it to equal the target. Any other difference in DATA.INI, or
    /// the line appearing twice, makes the digest differ and aborts.
    /// </summary>
    static void SelectMode(bool useGray) {
        string path = PathAt("DATA.INI"); byte[] bytes = File.ReadAllBytes(path); string current = Digest(bytes);
        if (current != NormalIni && current != GrayIni) throw new IOException("Unrecognized DATA.INI. The current layout belongs to another profile.");
        string target = useGray ? GrayIni : NormalIni;
        if (current == target) return;
        string from = "2=skills-2026-assets.grf", to = "2=skills-2026-gray.grf";
        byte[] next = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(bytes).Replace(useGray ? from : to, useGray ? to : from));
        if (Digest(next) != target) throw new IOException("Unexpected map layout.");
        string temp = PathAt(".launcher-map.tmp");
        try {
            // CreateNew fails on a stale temp file, which RecoverLayout deletes first; the data is
            // flushed to disk before File.Replace swaps it over DATA.INI.
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(next, 0, next.Length); stream.Flush(true); }
            File.Replace(temp, path, null);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Serializes whole sessions across launcher instances and the command-line path in Main.
    /// </summary>
    static FileStream OpenSessionLease() { return File.Open(PathAt(@".launcher-play.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }

    static void Recover() { using (OpenSessionLease()) RecoverLayout(); }
    /// <summary>
    /// Order matters: lock, confirm idle, delete a stale temp so SelectMode can create it, restore
    /// the normal layout, then delete old reports so they cannot be read as fresh results. Callers
    /// hold the session lease.
    /// </summary>
    static void RecoverLayout() { using (OpenUpdateLease()) { EnsureIdle(); File.Delete(PathAt(".launcher-map.tmp")); SelectMode(false); ClearReports(); } }
    static void ClearReports() { foreach (string path in new[] { ".launcher-play.yml", ".launcher-play.yml.launcher-tmp", ".launcher-play-update.json", ".launcher-play-check.json" }) File.Delete(PathAt(path)); }
    static Dictionary<string, object> ReadReport(string path) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
    /// <summary>
    /// Runs the patcher in-process with one flag; success needs exit code 0, a report file and
    /// ready equal to boolean true, otherwise the report's error text is added to the message. The
    /// parsed report is returned for further checks.
    /// </summary>
    static Dictionary<string, object> VerifyNative(string flag, string config, string report) {
        int status = MineNoPatcher.Launch(new[] { flag }, config, report);
        Dictionary<string, object> result = File.Exists(report) ? ReadReport(report) : null;
        object verified;
        if (status != 0 || result == null || !result.TryGetValue("ready", out verified) || !Equals(verified, true)) {
            object error; string detail = result != null && result.TryGetValue("error", out error) ? " " + error : "";
            throw new IOException("The verified patcher refused " + flag + "." + detail);
        }
        return result;
    }
    static void VerifyUpdate(bool nativeWindow) {
        using (OpenSessionLease()) {
            RecoverLayout();
            string config = PathAt(".launcher-play.yml");
            try {
                // File.OpenRead shares only reading, so these files cannot be rewritten while they
                // are hashed and the patcher runs.
                using (FileStream ro = File.OpenRead(PathAt("Ragexe.exe")))
                using (FileStream engine = File.OpenRead(PathAt("rpatchur.exe")))
                using (FileStream template = File.OpenRead(PathAt("rpatchur.template.yml"))) {
                    if (Hash(ro) != Game) throw new IOException("File mismatch: Ragexe.exe");
                    if (Hash(engine) != Engine || Hash(template) != Template) throw new IOException("The verified patcher or its template changed.");
                    if (nativeWindow) {
                        if (MineNoPatcher.Launch(new string[0], config, null) != 0)
                            throw new IOException("The update window exited with an error.");
                    } else VerifyNative("--update", config, PathAt(".launcher-play-update.json"));
                }
            } finally { ClearReports(); }
        }
    }

    /// <summary>
    /// Keeps the game, patcher and template open from their hash checks through the update check
    /// and the launch.
    /// </summary>
    static bool StartElevatedGame(bool useGray, string config, string updateReport, string launchReport) {
        using (FileStream ragexe = File.OpenRead(PathAt("Ragexe.exe")))
        using (FileStream engine = File.OpenRead(PathAt("rpatchur.exe")))
        using (FileStream template = File.OpenRead(PathAt("rpatchur.template.yml"))) {
            if (Hash(ragexe) != Game) throw new IOException("File mismatch: Ragexe.exe");
            if (Hash(engine) != Engine || Hash(template) != Template) throw new IOException("The verified patcher or its template changed.");
            Dictionary<string, object> update = VerifyNative("--update", config, updateReport);
            return LaunchCheckedGame(useGray, config, launchReport, update);
        }
    }

    /// <summary>
    /// The patch index from the update report must equal the one in version.json, read while that
    /// file is held open; the int test rejects non-integer values. The game is hashed again, the
    /// launch check must return checked as true, and the layout switch then runs under the update
    /// lease.
    /// </summary>
    static bool LaunchCheckedGame(bool useGray, string config, string launchReport, Dictionary<string, object> update) {
        string versionPath = PathAt(".rpatchur-state/version.json"), gamePath = PathAt("Ragexe.exe");
        using (FileStream version = File.OpenRead(versionPath))
        using (FileStream game = File.OpenRead(gamePath)) {
            Dictionary<string, object> versionJson = ReadReport(versionPath);
            object verifiedVersion, latest;
            if (!update.TryGetValue("last_patch_index", out verifiedVersion) || !(verifiedVersion is int) ||
                versionJson == null || !versionJson.TryGetValue("last_patch_index", out latest) || !Equals(verifiedVersion, latest))
                throw new IOException("The installed patch version changed after verification.");
            if (Hash(game) != Game) throw new IOException("File mismatch: Ragexe.exe");
            object verified;
            Dictionary<string, object> launch = VerifyNative("--launch-check", config, launchReport);
            if (!launch.TryGetValue("checked", out verified) || !Equals(verified, true)) throw new IOException("The verified patcher did not confirm the game launch check.");
            using (OpenUpdateLease()) {
                EnsureIdle();
                using (FileStream pack = File.OpenRead(PathAt(useGray ? "skills-2026-gray.grf" : "skills-2026-assets.grf"))) {
                    // The archive stays open from its hash check until the game exits, so the
                    // checked archive is the one the game reads.
                    if (Hash(pack) != (useGray ? GrayPack : NormalPack)) throw new IOException("Map archive changed."); SelectMode(useGray);
                    try {
                        using (FileStream dataIni = File.OpenRead(PathAt("DATA.INI"))) {
                            if (Hash(dataIni) != (useGray ? GrayIni : NormalIni)) throw new IOException("Map layout changed.");
                            DisplaySettings.ApplySaved(Root); return RunGame(gamePath);
                        }
                    } finally { SelectMode(false); }
                }
            }
        }
    }

    static bool RunGame(string gamePath) {
        Process game;
        // A Win32Exception with native code 1223 returns false, which Play reports as cancelled
        // approval; other errors propagate.
        try { game = Process.Start(new ProcessStartInfo(gamePath, "1rag1") { WorkingDirectory = Root, UseShellExecute = true, Verb = "runas" }); }
        catch (Win32Exception ex) { if (ex.NativeErrorCode == 1223) return false; throw; }
        if (game == null) throw new IOException("Windows returned no game process.");
        // Blocks the worker thread until the game exits, keeping every lease and open file held
        // for the whole session.
        using (game) game.WaitForExit();
        return true;
    }
    static bool Session(bool useGray) {
        using (OpenSessionLease()) {
            // Both archives are checked before any patcher run; the gray one only when it will be
            // used.
            RecoverLayout(); Check("skills-2026-assets.grf", NormalPack); if (useGray) Check("skills-2026-gray.grf", GrayPack);
            try { return StartElevatedGame(useGray, PathAt(".launcher-play.yml"), PathAt(".launcher-play-update.json"), PathAt(".launcher-play-check.json")); }
            finally { ClearReports(); }
        }
    }

    /// <summary>
    /// Forces TLS 1.2 for the whole process, refuses redirects and uses 5-second timeouts. It reads
    /// at most 4097 characters, so a body over 4096 is rejected without reading the rest.
    /// </summary>
    static string ReadCount() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(StatusUrl);
        http.Timeout = http.ReadWriteTimeout = 5000; http.AllowAutoRedirect = false;
        using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
        using (StreamReader body = new StreamReader(response.GetResponseStream())) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException();
            char[] text = new char[4097]; int length = body.ReadBlock(text, 0, text.Length);
            if (length > 4096) throw new IOException();
            return FormatCount(new string(text, 0, length));
        }
    }

    /// <summary>
    /// server_status is optional: offline returns a fixed text, and any value other than online
    /// throws. The count must be an int from 0 to 1,000,000; for example, online with 42 players
    /// gives "Players online: 42".
    /// </summary>
    internal static string FormatCount(string json) {
        Dictionary<string, object> value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        if (value == null) throw new IOException();
        object status;
        if (value.TryGetValue("server_status", out status)) {
            if (Equals(status, "offline")) return "Server offline";
            if (!Equals(status, "online")) throw new IOException();
        }
        object count;
        if (!value.TryGetValue("online_players", out count) || !(count is int) || (int)count < 0 || (int)count > 1000000) throw new IOException();
        return "Players online: " + count;
    }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        // Refuses to run elevated; the game itself is elevated separately through runas.
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            MessageBox.Show("Open the patcher as an ordinary Windows user."); return 1;
        }
        // With arguments the program acts as a command-line front end to the patcher and never
        // opens the window. Any IOException, including a held session lock, returns 1.
        if (args.Length != 0) {
            try {
                using (OpenSessionLease()) {
                    // For --update-only with the gray layout active, the normal layout is restored
                    // before patching.
                    if (args.Length == 1 && args[0] == "--update-only" && Digest(File.ReadAllBytes(PathAt("DATA.INI"))) == GrayIni) RecoverLayout();
                    using (FileStream ro = File.OpenRead(PathAt("Ragexe.exe")))
                    using (FileStream engine = File.OpenRead(PathAt("rpatchur.exe")))
                    using (FileStream template = File.OpenRead(PathAt("rpatchur.template.yml"))) {
                        if (Hash(ro) != Game || Hash(engine) != Engine || Hash(template) != Template) return 1;
                        return MineNoPatcher.Launch(args, null, null);
                    }
                }
            } catch (IOException) { return 1; }
        }
        try { Application.Run(new PrivatePlay()); return 0; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "MineNo Patcher", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }

    /// <summary>
    /// Files over 64 KiB are skipped; the strict UTF-8 decoder throws on invalid bytes, and both
    /// that and a missing file leave the news unchanged.
    /// </summary>
    void RefreshNews() {
        try {
            using (FileStream file = File.OpenRead(PathAt("data/patcher/news.json"))) {
                if (file.Length > 65536L) return;
                using (StreamReader reader = new StreamReader(file, new UTF8Encoding(false, true), false))
                    Send("launcherNewsJson", reader.ReadToEnd());
            }
        } catch (IOException) {
        } catch (DecoderFallbackException) { }
    }

    /// <summary>
    /// Timer ticks and the first probe can overlap, so a running request makes later calls return;
    /// any failure shows the count as unavailable.
    /// </summary>
    async Task RefreshCount() {
        if (countRunning) return;
        countRunning = true;
        string count;
        try { count = await Task.Run(() => ReadCount()); }
        catch { count = "Players online: unavailable"; }
        countRunning = false;
        Send("launcherCountText", count);
    }
}
