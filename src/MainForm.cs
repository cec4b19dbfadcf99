/*
 * Hosts the launcher's borderless window, which loads a bundled web UI into WebView2 and acts as
 * the bridge between that UI and the launcher services. The constructor finds the game folder and
 * builds the three services around it. Once the first page load completes, the startup work runs
 * in a fixed order: the bootstrap data, the saved language pack, then the hosts entry, the
 * self-update and the game-file update. UI messages are routed through OnWebMessage, and every
 * reply goes back as JSON through PostToUi. The _updating flag keeps updates, login, file checks
 * and language changes from overlapping.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FO3Launcher;

internal sealed class MainForm : Form
{
    public MainForm()
    {
        // Trailing separators are trimmed so the base directory can be walked with
        // DirectoryInfo.Parent and used as the game folder as it stands.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // This first guess can only resolve to the base or current directory, and the chain below
        // overrides it. It survives only when the upward search finds nothing, and in that case it
        // is always baseDir.
        var gameDir = Directory.Exists(Path.Combine(baseDir, "fifazf.exe")) || File.Exists(Path.Combine(baseDir, "fifazf.exe"))
            ? baseDir
            : (File.Exists(Path.Combine(Environment.CurrentDirectory, "fifazf.exe")) ? Environment.CurrentDirectory : baseDir);

        // The current directory wins over the executable's folder, so starting the launcher from
        // inside the game folder takes priority.
        if (File.Exists(Path.Combine(Environment.CurrentDirectory, "fifazf.exe")))
        {
            gameDir = Path.GetFullPath(Environment.CurrentDirectory);
        }
        else if (File.Exists(Path.Combine(baseDir, "fifazf.exe")))
        {
            gameDir = baseDir;
        }
        else
        {
            var dir = new DirectoryInfo(baseDir);
            // The search checks at most six levels: the base directory first, then up to five
            // ancestors. It stops early at the drive root, where Parent is null. For example, from
            // C:\a\b it checks b, then a, then C:\.
            for (var i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
            {
                // At each level a named subfolder is preferred over a fifazf.exe in the same
                // directory.
                var folder = Path.Combine(dir.FullName, "FO3_OPEN_BETA_CLEAN");
                if (Directory.Exists(folder))
                {
                    gameDir = folder;
                    break;
                }
                if (File.Exists(Path.Combine(dir.FullName, "fifazf.exe")))
                {
                    gameDir = dir.FullName;
                    break;
                }
            }
        }

        // All three services share the same game directory, so a change to the search above moves
        // all of them together.
        _svc = new LauncherService(gameDir);
        _updater = new UpdaterService(gameDir);
        _selfUpdate = new SelfUpdateService(gameDir);
        // The UI folder sits under the launcher's own directory, not the game directory.
        _wwwRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");

        Text = "FO3.ONLINE";
        try
        {
            // The embedded icon is tried first and the executable's associated icon second. Any
            // failure leaves the default form icon.
            using var icoStream = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico");
            if (icoStream != null)
            {
                Icon = new Icon(icoStream);
            }
            else if (Environment.ProcessPath is { } exe)
            {
                Icon = Icon.ExtractAssociatedIcon(exe);
            }
        }
        catch
        {
        }

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 560);
        BackColor = Color.FromArgb(11, 13, 18);
        ForeColor = Color.White;
        MinimizeBox = true;
        MaximizeBox = false;
        ShowInTaskbar = true;
        DoubleBuffered = true;
        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Color.FromArgb(11, 13, 18);
        Controls.Add(_web);

        // Web view setup waits for Load, so the form's handle exists before WebView2 is
        // initialised.
        Load += async (_, _) => await InitWebAsync();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= 0x00020000; // WS_MINIMIZEBOX
            return cp;
        }
    }

    /// <summary>
    /// Copies the three embedded UI files into wwwRoot. A resource that is missing is skipped, and
    /// any exception silently stops the remaining copies. InitWebAsync checks afterwards that
    /// index.html exists.
    /// </summary>
    private static void EnsureBundledUi(string wwwRoot)
    {
        try
        {
            Directory.CreateDirectory(wwwRoot);
            var asm = typeof(MainForm).Assembly;
            foreach (var (res, name) in new[]
            {
                ("ui.index.html", "index.html"),
                ("ui.app.js", "app.js"),
                ("ui.styles.css", "styles.css"),
            })
            {
                using var s = asm.GetManifestResourceStream(res);
                if (s == null) continue;
                using var mem = new MemoryStream();
                s.CopyTo(mem);
                var data = mem.ToArray();
                var dest = Path.Combine(wwwRoot, name);
                // A file that is already byte-identical is left alone, so unchanged UI files are
                // not rewritten on every start.
                if (File.Exists(dest) && File.ReadAllBytes(dest).AsSpan().SequenceEqual(data))
                    continue;
                // Writing to a temporary file and then moving it over the target replaces the
                // served file in one step instead of rewriting it in place.
                var tmp = dest + ".tmp";
                File.WriteAllBytes(tmp, data);
                File.Move(tmp, dest, true);
            }
        }
        catch
        {
        }
    }

    private readonly LauncherService _svc;
    private readonly string _wwwRoot;
    private readonly WebView2 _web = new();
    /// <summary>
    /// Set on the first successful navigation, so the bootstrap and startup tasks run once even if
    /// the page navigates again.
    /// </summary>
    private bool _ready;
    private readonly UpdaterService _updater;
    private readonly SelfUpdateService _selfUpdate;
    /// <summary>
    /// Busy flag shared by the self-update, the game update, login, the file check and the language
    /// change. Each of those either returns early or refuses while it is set.
    /// </summary>
    private bool _updating;

    private async Task InitWebAsync()
    {
        try
        {
            // The browser profile lives under LocalApplicationData rather than beside the
            // executable.
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FO3_Launcher", "WebView2");
            Directory.CreateDirectory(userData);

            // Passing null as the browser folder lets WebView2 pick the installed runtime.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await _web.EnsureCoreWebView2Async(env);

            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            _web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Both handlers are attached before Navigate, so the first NavigationCompleted cannot
            // be missed.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                if (args.IsSuccess && !_ready)
                {
                    _ready = true;
                    PushBootstrap();
                    // The language check and the startup updates start without being awaited, so
                    // they run side by side. Both report through PostStatus.
                    _ = EnsureSavedLanguageAsync();
                    _ = RunStartupUpdatesAsync();
                }
            };

            EnsureBundledUi(_wwwRoot);
            if (!File.Exists(Path.Combine(_wwwRoot, "index.html")))
            {
                MessageBox.Show(this, S("ui_missing"),
                    "FO3.ONLINE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "fo3.launcher", _wwwRoot, CoreWebView2HostResourceAccessKind.Allow);

            _web.CoreWebView2.Navigate("https://fo3.launcher/index.html");
        }
        catch (Exception ex)
        {
            // If WebView2 fails to start, the launcher has no UI, so the error is shown in a
            // native box and the form closes.
            MessageBox.Show(this, S("webview_fail", ex.Message),
                "FO3.ONLINE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private void PushBootstrap()
    {
        var prefs = _svc.LoadUserPrefs();
        var cfg = _svc.Config;
        var notice = _svc.LanguageNotice(prefs.Language);
        // The UI only receives the stored username when RememberUsername is true. The same
        // language notice fills both languageNotice and status.
        var payload = new
        {
            type = "bootstrap",
            ownerTag = "OPEN BETA v1.2.7",
            announcementTitle = cfg.Announcement?.Title ?? "OPEN BETA",
            announcementBody = cfg.Announcement?.Body ?? "",
            signupUrl = cfg.SignupUrl,
            discordUrl = cfg.DiscordUrl,
            username = prefs.RememberUsername ? prefs.Username ?? "" : "",
            rememberUsername = prefs.RememberUsername,
            language = LauncherService.NormalizeLanguage(prefs.Language),
            languageNotice = notice,
            status = notice,
        };
        PostToUi(payload);
    }

    /// <summary>
    /// Each message is a JSON string whose "type" property selects a case below. Messages that
    /// cannot be read, blank messages and unknown types are dropped.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? json;
        try { json = e.TryGetWebMessageAsString(); }
        catch { return; }

        if (string.IsNullOrWhiteSpace(json))
            return;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "";

        switch (type)
        {
            // The login order is: language pack, then hosts entry, then credentials and launch. A
            // failure at any step posts loginState with busy=false so the UI unlocks.
            case "login":
                if (_updating)
                {
                    PostError(S("wait_update"));
                    break;
                }
                var username = root.TryGetProperty("username", out var user) ? user.GetString() ?? "" : "";
                var password = root.TryGetProperty("password", out var pass) ? pass.GetString() ?? "" : "";
                var remember = root.TryGetProperty("rememberUsername", out var rem) && rem.ValueKind == JsonValueKind.True;
                var uiLang = _svc.GetLanguage();
                PostToUi(new { type = "loginState", busy = true });
                PostStatus(S("signing"), 25);

                // The language pack must be in place before launching. If it fails, login stops at
                // status 15 with the pack's message.
                var pack = await _svc.EnsureLanguagePackAsync(uiLang, (text, pct) => PostStatus(text, pct));
                if (!pack.Ok)
                {
                    PostError(pack.Message);
                    PostStatus(_svc.LanguageNotice(uiLang), 15);
                    PostToUi(new { type = "loginState", busy = false, ok = false, message = pack.Message });
                    break;
                }
                // An empty error string clears any earlier error shown in the UI.
                PostError("");
                PostStatus(_svc.LanguageNotice(uiLang), 100);

                var hostsOk = await EnsureHostsOrRelaunchAsync().ConfigureAwait(true);
                if (!hostsOk)
                {
                    PostToUi(new
                    {
                        type = "loginState",
                        busy = false,
                        ok = false,
                        message = S("waiting_admin"),
                    });
                    break;
                }

                LoginResult result;
                try
                {
                    // An exception from the service is turned into a failed LoginResult, so the UI
                    // always gets a final loginState.
                    result = await _svc.LoginAndLaunchAsync(username, password, remember);
                }
                catch (Exception ex)
                {
                    result = LoginResult.Fail(ex.Message);
                }

                PostToUi(new { type = "loginState", busy = false, ok = result.Ok, message = result.Message });
                if (result.Ok)
                {
                    PostStatus(result.Message, 100);
                    // The 700 ms pause keeps the success message visible before the launcher
                    // closes.
                    await Task.Delay(700);
                    if (!IsDisposed)
                        Close();
                }
                else
                {
                    PostStatus(S("login_fail"), 0);
                    PostError(result.Message);
                }
                break;

            case "checkFiles":
                if (_updating)
                {
                    break;
                }
                // The check result is posted first. Then a manual update runs, which verifies
                // files and downloads missing or changed ones.
                var check = _svc.CheckFiles();
                PostToUi(new
                {
                    type = "checkFilesResult",
                    ok = check.Ok,
                    message = check.Message,
                    hasGame = check.HasGame,
                    hostsOk = check.HostsOk,
                });
                PostStatus(check.Ok ? S("files_ok") : check.Message, check.Ok ? 100 : 35);
                // File icon = refresh + verify/re-download missing or changed game files (blocking).
                await RunUpdateAsync(manual: true);
                // RunUpdateAsync finishes by posting its own status, usually the ready line at
                // 100, so a failed check message is posted again afterwards to keep it visible.
                if (!check.Ok)
                    PostStatus(check.Message, 35);
                break;

            case "minimize":
                WindowState = FormWindowState.Minimized;
                break;

            case "close":
                Close();
                break;

            // The form has no border or title bar, so the web UI asks the native side to start
            // window dragging.
            case "drag":
                Native.ReleaseCapture();
                Native.SendMessage(Handle, 0xA1, 0x2, IntPtr.Zero);
                break;

            case "openUrl":
                var url = root.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                if (!string.IsNullOrWhiteSpace(url))
                    _svc.OpenUrl(url);
                break;

            case "openFolder":
                try { _svc.OpenGameFolder(); }
                catch (Exception ex) { PostError(ex.Message); }
                break;

            case "setLanguage":
                if (_updating)
                    break;
                // A missing or null language falls back to "ind" before it is normalised. The
                // choice is saved before the pack download, so S() already uses it for progress
                // text.
                var selected = root.TryGetProperty("language", out var languageEl)
                    ? languageEl.GetString() ?? "ind"
                    : "ind";
                selected = LauncherService.NormalizeLanguage(selected);
                _svc.SetLanguage(selected);
                var (langOk, langMsg) = await _svc.EnsureLanguagePackAsync(selected, (text, pct) => PostStatus(text, pct));
                if (!langOk) PostError(langMsg); else PostError("");
                var notice = _svc.LanguageNotice(selected);
                PostToUi(new { type = "language", language = selected, languageNotice = notice });
                // Progress shows 100 when the pack is ready and 15 when it failed, matching the
                // startup path in EnsureSavedLanguageAsync.
                PostStatus(notice, langOk ? 100 : 15);
                break;
        }
    }

    /// <summary>
    /// Runs the same pack check as setLanguage, but for the saved language at startup. Exceptions
    /// are swallowed so startup continues.
    /// </summary>
    private async Task EnsureSavedLanguageAsync()
    {
        try
        {
            var lang = _svc.GetLanguage();
            var (ok, msg) = await _svc.EnsureLanguagePackAsync(lang, (text, pct) => PostStatus(text, pct));
            if (!ok) PostError(msg); else PostError("");
            var notice = _svc.LanguageNotice(lang);
            PostToUi(new { type = "language", language = lang, languageNotice = notice });
            PostStatus(notice, ok ? 100 : 15);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Order matters here. The hosts entry is settled first, and a self-update that returns true
    /// means the process is exiting, so the game-file update only runs when the launcher itself is
    /// current.
    /// </summary>
    private async Task RunStartupUpdatesAsync()
    {
        if (!await EnsureHostsOrRelaunchAsync().ConfigureAwait(true))
            return;
        if (await RunSelfUpdateAsync())
            return;
        await RunUpdateAsync(manual: false);
    }

    /// <summary>
    /// Returns false only on the path that relaunches elevated and exits. Every other outcome,
    /// including a denied UAC prompt or an exception, returns true, so callers carry on without the
    /// entry.
    /// </summary>
    private async Task<bool> EnsureHostsOrRelaunchAsync()
    {
        try
        {
            // The hosts work runs on a worker thread. ConfigureAwait(true) resumes on the UI
            // thread for the message boxes and Close below.
            var hostsResult = await Task.Run(() => _svc.EnsureGameHostsEntry()).ConfigureAwait(true);
            if (hostsResult.Ok)
            {
                if (hostsResult.Changed)
                    PostStatus(S("hosts_ready"), 15);
                return true;
            }

            if (hostsResult.NeedsElevation)
            {
                // A second relaunch is not attempted after one has already happened, and the
                // warning text tells the two cases apart.
                if (Elevation.TryRelaunchElevatedOnce(_svc.GameDir))
                {
                    PostStatus(S("hosts_ask"), 0);
                    try { Close(); }
                    catch { /* ignore */ }
                    Environment.Exit(0);
                    return false;
                }

                var uacLine = Elevation.AlreadyRelaunchedForHosts()
                    ? S("hosts_uac_still")
                    : S("hosts_uac_denied");
                PostStatus(uacLine, 0);
                MessageBox.Show(this,
                    uacLine,
                    "FO3.ONLINE — hosts",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }

            PostStatus(hostsResult.Message, 0);
            MessageBox.Show(this, hostsResult.Message, "FO3.ONLINE — hosts",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
        catch (Exception ex)
        {
            PostStatus(S("hosts_setup", ex.Message), 0);
            return true;
        }
    }

    /// <summary>
    /// Returns true only after staging succeeds and the process is told to exit. Every other path
    /// returns false and clears the busy state.
    /// </summary>
    private async Task<bool> RunSelfUpdateAsync()
    {
        if (_updating) return false;
        _updating = true;

        try
        {
            PostStatus(S("launcher_check"), 5);
            var info = await _selfUpdate.FetchAsync();
            if (info == null)
                return false;

            // The fetched version is compared against the launcher's built-in version string.
            if (!SelfUpdateService.IsNewer(info.Version, "1.2.7"))
                return false;

            if (!string.IsNullOrWhiteSpace(info.Changelog))
                PostToUi(new { type = "announcement", title = "LAUNCHER UPDATE", body = info.Changelog });

            PostToUi(new { type = "updateState", busy = true });

            var (ok, err) = await _selfUpdate.DownloadAndStageAsync(info, (text, pct) =>
            {
                // Progress callbacks may fire while the form is closing, so posting errors are
                // swallowed here.
                try { PostStatus(text, pct); } catch { /* UI disposing */ }
            }).ConfigureAwait(true);

            if (!ok)
            {
                PostToUi(new { type = "updateState", busy = false });
                PostStatus(S("self_fail"), 100);
                if (!string.IsNullOrWhiteSpace(err))
                    PostError("Self-update: " + err);
                return false;
            }

            PostStatus(S("self_ready", (info.Version ?? "?").TrimStart('v', 'V')), 100);
            await Task.Delay(500).ConfigureAwait(true);
            try { Application.Exit(); } catch { /* ignore */ }
            Environment.Exit(0);
            return true;
        }
        catch
        {
            PostToUi(new { type = "updateState", busy = false });
            return false;
        }
        finally
        {
            // The flag is cleared and the UI unlocked only while the form and runtime are still
            // alive. After Environment.Exit has begun, neither is touched.
            if (!IsDisposed && !Environment.HasShutdownStarted)
            {
                _updating = false;
                PostToUi(new { type = "updateState", busy = false });
            }
        }
    }

    /// <summary>
    /// A null manifest is reported as offline and ends the run without an error. The finally block
    /// still resets _updating and the busy state.
    /// </summary>
    private async Task RunUpdateAsync(bool manual)
    {
        if (_updating) return;
        _updating = true;

        try
        {
            PostStatus(S("update_check"), 5);
            var manifest = await _updater.FetchManifestAsync();

            if (manifest == null)
            {
                PostStatus(S("update_offline"), 100);
                return;
            }

            if (!string.IsNullOrWhiteSpace(manifest.Announcement))
                PostToUi(new { type = "announcement", title = "OPEN BETA", body = manifest.Announcement });

            // Comparing local files against the manifest runs on a worker thread to keep the
            // window responsive.
            var outdated = await Task.Run(() => _updater.FindOutdated(manifest));

            if (outdated.Count > 0)
            {
                PostToUi(new { type = "updateState", busy = true });
                PostStatus(S("update_prep"), 0);

                var result = await _updater.ApplyAsync(outdated, (file, pct) =>
                    PostStatus(S("update_dl", file, pct), pct));

                if (result.Failed.Count > 0)
                {
                    PostToUi(new { type = "updateState", busy = false });
                    PostStatus(S("update_fail", result.Failed.Count), 0);
                    // At most three failed file names are listed. For example, five failures show
                    // a count of 5 but only the first three names.
                    PostError(S("update_partial",
                        string.Join(", ", result.Failed.Take(3))));
                    return;
                }

                // When a file needs a restart to apply, the launcher shows a message for 800 ms
                // and closes instead of reporting ready.
                if (result.RestartPending)
                {
                    PostStatus(S("update_restart"), 100);
                    await Task.Delay(800);
                    if (!IsDisposed)
                        Close();
                    return;
                }
            }

            PostToUi(new { type = "updateState", busy = false });
            PostStatus(S("ready_ver", "1.2.7"), 100);
        }
        catch (Exception ex)
        {
            PostToUi(new { type = "updateState", busy = false });
            PostStatus(S("update_skip"), 100);
            // Exceptions are always reported as a skipped update. Only a run the user started also
            // gets the error detail.
            if (manual)
                PostError(S("update_err", ex.Message));
        }
        finally
        {
            _updating = false;
            PostToUi(new { type = "updateState", busy = false });
        }
    }

    /// <summary>
    /// The language is read on every call, so text follows the current selection. Format is used
    /// only when arguments are given.
    /// </summary>
    private string S(string key, params object[] args)
    {
        var lang = _svc.GetLanguage();
        return args.Length == 0
            ? LauncherStrings.T(lang, key)
            : LauncherStrings.Format(lang, key, args);
    }

    private void PostStatus(string text, int progress)
    {
        try
        {
            PostToUi(new
            {
                type = "status",
                text,
                progress = Math.Clamp(progress, 0, 100),
            });
        }
        catch { }
    }

    private void PostError(string message)
    {
        try
        {
            // A null message becomes empty. One fixed host address is replaced by a label before
            // the text reaches the UI.
            message = (message ?? "").Replace("203.0.113.10", "GAMEHOST01", StringComparison.OrdinalIgnoreCase);
            PostToUi(new { type = "error", message });
        }
        catch { }
    }

    /// <summary>
    /// Serialisation and delivery failures are swallowed, so posting can never throw into callers,
    /// including those on worker threads.
    /// </summary>
    private void PostToUi(object payload)
    {
        string json;
        try
        {
            json = JsonSerializer.Serialize(payload);
        }
        catch
        {
            return;
        }

        void Send()
        {
            try
            {
                // Send may run later through BeginInvoke, so disposal and a missing CoreWebView2
                // are checked at send time, not at call time.
                if (IsDisposed || Disposing) return;
                var core = _web.CoreWebView2;
                if (core == null) return;
                core.PostWebMessageAsJson(json);
            }
            catch
            {
            }
        }

        try
        {
            // Calls from worker threads, such as download progress callbacks, are marshalled to
            // the UI thread that owns the web view.
            if (InvokeRequired)
                BeginInvoke(Send);
            else
                Send();
        }
        catch
        {
        }
    }
}
