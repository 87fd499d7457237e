/*
 * Hosts a WebView2 page as the whole user interface and answers its JSON messages by shelling out
 * to adb.exe and scrcpy.exe. The constructor locates the engine folder and builds the browser
 * control; Init runs on Load, prepares the page and subscribes OnMessage. OnMessage parses each
 * message and hands its "action" to Dispatch, then posts the handler's result back under the same
 * "cb" value. Most handlers start child processes through Run or RunRaw, which run on the thread
 * pool, capture output and kill the child on timeout. Persistent state is a set of small JSON
 * files under DataDir that are re-read on every call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

public partial class MainForm : Form {
    public const string AppVersion = "0.1.1";
    public const int AppVersionCode = 2;
    // SCREENZOOM_UPDATE_URL points the update check elsewhere, such as a server on this machine.
    static readonly string UpdateUrl = Environment.GetEnvironmentVariable("SCREENZOOM_UPDATE_URL") ?? "https://updates.example/update.json";
    /// <summary>
    /// Created in the constructor, but wv.CoreWebView2 exists only after Init's
    /// EnsureCoreWebView2Async succeeds; OnMessage posts replies through it.
    /// </summary>
    WebView2 wv;
    /// <summary>
    /// All three stay null when FindEngine finds nothing; Spawn checks scrcpyExe for that case.
    /// </summary>
    string engineDir, scrcpyExe, adbExe;
    /// <summary>
    /// Also passed to WebView2 as its user-data folder and used for debug.log, so the browser
    /// profile sits beside these JSON files. Each path property below is recomputed on every
    /// access.
    /// </summary>
    string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "投屏工作台"); } }
    string StateFile { get { return Path.Combine(DataDir, "last-scale.json"); } }
    string RecentFile { get { return Path.Combine(DataDir, "recent-apps.json"); } }
    string TemplatesFile { get { return Path.Combine(DataDir, "vd-templates.json"); } }
    string AppsCacheFile { get { return Path.Combine(DataDir, "apps-cache.json"); } }
    string LastDevFile { get { return Path.Combine(DataDir, "last-device.json"); } }
    string WifiBookFile { get { return Path.Combine(DataDir, "wifi-addresses.json"); } }
    string LegacyWifiFile { get { return Path.Combine(DataDir, "wifi-last.json"); } }   // 老版本只记一个地址
    string NameBookFile { get { return Path.Combine(DataDir, "device-names.json"); } }

    // 按地址记住的机型名：无线调试重启一次端口变了，serial 也换了，但地址还是那台机，
    // 靠它避免"明明连着却显示(未连接)、名字不显示"

    Dictionary<string, string> LoadNames() {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var o = ReadJson(NameBookFile) as Dictionary<string, object>;
        if (o != null)
            foreach (var kv in o) { var v = Convert.ToString(kv.Value); if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(v)) d[kv.Key] = v; }
        return d;
    }
    void RememberName(string id, string name) {
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) return;
        lock (NameLock) {
            var d = LoadNames();
            d[id] = name;
            if (id.Contains(":")) d[id.Split(':')[0]] = name;   // 同一台机另一个端口也认得
            WriteJson(NameBookFile, d);
        }
    }
    string LookupName(Dictionary<string, string> map, string serial, string addr) {
        string n;
        if (!string.IsNullOrEmpty(serial) && map.TryGetValue(serial, out n) && n.Length > 0) return n;
        if (!string.IsNullOrEmpty(addr)) {
            if (map.TryGetValue(addr, out n) && n.Length > 0) return n;
            var ip = addr.Split(':')[0];
            if (map.TryGetValue(ip, out n) && n.Length > 0) return n;
        }
        return "";
    }

    const int AdbMaxDevices = 16;

    /// <summary>
    /// Only sets up the window, engine paths and browser control; all page work waits for the Load
    /// event.
    /// </summary>
    public MainForm() {
        Text = "solvotor ScreenZoom";
        Width = 1180; Height = 780;
        MinimumSize = new Size(1020, 640);     // 再窄右栏就压没了
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(0x0b, 0x03, 0x1a);
        // If the executable's icon cannot be read, the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        engineDir = FindEngine();
        if (engineDir != null) { scrcpyExe = Path.Combine(engineDir, "scrcpy.exe"); adbExe = Path.Combine(engineDir, "adb.exe"); }
        Log("启动 engine=" + (engineDir ?? "NULL") + " exe=" + AppDir());

        wv = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(wv);
        // The async lambda returns at its first await, so the window appears before Init finishes.
        Load += async (s, e) => await Init();
    }

    /// <summary>
    /// Order matters: create the environment, configure settings and subscribe OnMessage before any
    /// navigation, so the very first page can already send messages. Any failure to start WebView2
    /// ends Init without a page.
    /// </summary>
    async Task Init() {
        try {
            var env = await CoreWebView2Environment.CreateAsync(null, DataDir);
            await wv.EnsureCoreWebView2Async(env);
        } catch (Exception ex) {
            if (IsWebView2Missing(ex)) { ShowWebView2Missing(); return; }   // 没装运行时，弹下载引导而不是静默退出
            // WriteAllText replaces debug.log rather than appending as Log does; if DataDir cannot
            // be written, the message goes to debug.log in the working directory, and a second
            // failure is ignored.
            try { try { File.WriteAllText(DataDir + "/debug.log", "WebView2 初始化失败: " + ex.Message); } catch { File.WriteAllText("debug.log", "WebView2 初始化失败: " + ex.Message); } } catch {}
            return;
        }
        var core = wv.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.WebMessageReceived += OnMessage;

        // 和 ESET 弹出器同一招：-open 只在第一次生成前端，已经有了就直接连旧窗口的 CDP
        bool freshUi = false;
        // A missing ui.html marks a first run: a placeholder page is shown, RunPython("-open") is
        // awaited, and freshUi records the case for the steps below.
        if (!File.Exists(Path.Combine(DataDir, "ui.html"))) {
            core.NavigateToString("<html><body style=\"background:#0f172a;color:#94a3b8;font:15px Consolas\">加载中…</body></html>");
            await RunPython("-open");
            freshUi = true;
        }

        // 复用有头久开的 Edge 实例
        string cdp = null;
        // Polls up to 60 times at 100 ms, about 6 seconds, for cdp_endpoint.txt; cdp stays null if
        // it never appears.
        for (int i = 0; i < 60 && cdp == null; i++) { cdp = ReadRunFile("cdp_endpoint.txt"); if (cdp == null) await Task.Delay(100); }
        if (cdp != null) {
            // The port is the text before the first ':' of the endpoint file, so contents
            // "9222:abc" give port 9222. Failures are ignored.
            try { await core.CallDevToolsProtocolMethodAsync("Target.setRemoteLocations", "{\"locations\":[{\"host\":\"127.0.0.1\",\"port\":" + cdp.Split(':')[0] + "}]}"); } catch { }
            string tid = null;
            // Up to 150 rounds: while cdp_target.txt is missing it waits 200 ms; once present it
            // asks for Page.reload, and a throwing reload clears tid and retries after 250 ms. The
            // loop stops after the first reload that does not throw, or after at most about 37
            // seconds.
            for (int i = 0; i < 150 && tid == null; i++) {
                tid = ReadRunFile("cdp_target.txt");
                if (tid == null) { await Task.Delay(200); continue; }
                try { await core.CallDevToolsProtocolMethodAsync("Page.reload", "{}"); }
                catch { tid = null; await Task.Delay(250); }
            }
        }

        // 热启动不 reload：核心 JS 在 home.html 里，TL/waitReady 都要 display:none 里完成，
        // reload 会让它们全在隐藏状态下重做一遍，很慢
        if (freshUi || !File.Exists(Path.Combine(DataDir, "ui.html")))
            core.NavigateToString("<html><body style=\"background:#0f172a;color:#94a3b8;font:15px Consolas\">界面生成中…</body></html>");

        // 冷启动先把界面让出来，后台静默自检；热启动顺序无所谓，照旧
        if (freshUi) { var t = new System.Windows.Forms.Timer(); t.Interval = 30000; t.Tick += async (s, e) => { t.Stop(); try { await CheckUpdate(true); } catch { } t.Dispose(); }; t.Start(); }

        core.NavigateToString(Regex.Replace(ReadText(Path.Combine(DataDir, "ui.html")),
            @"(?:src|href)=""(hero\.(?:webp|jpg)[^""]*)""",
            m => m.Value.Replace("src=\"hero", "src=\"file:///"+engineDir.Replace("\\","/")+"/outui/hero").Replace("href=\"hero", "href=\"file:///"+engineDir.Replace("\\","/")+"/outui/hero")));
        // Awaited on every start after the page is shown; a fresh start has also scheduled the
        // delayed CheckUpdate(true) above.
        await CheckUpdate(false);
    }

    // 缺 WebView2 运行时：弹引导，给微软官方下载入口
    static bool IsWebView2Missing(Exception ex) {
        string type = ex.GetType().Name ?? "";
        string msg = (ex.Message ?? "") + " " + (ex.InnerException != null ? ex.InnerException.Message : "");
        if (type.IndexOf("WebView2RuntimeNot", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        bool mentions = msg.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0;
        bool missing = msg.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
            || msg.IndexOf("未安装", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("找不到", StringComparison.OrdinalIgnoreCase) >= 0;
        return mentions && missing;
    }
    /// <summary>
    /// The form closes whichever button is chosen, and a failure to open the download page is
    /// ignored.
    /// </summary>
    void ShowWebView2Missing() {
        var ans = MessageBox.Show("这台电脑缺少微软的 WebView2 组件，程序的界面需要它才能显示。\n\nWindows 11 自带；Windows 10 多数已随 Edge 装过。\n点「是」打开微软官方下载页，装一次以后就不用管了。",
            "solvotor · 缺少界面组件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (ans == DialogResult.Yes) { try { Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/"); } catch { } }
        Close();
    }

    static string AppDir() { return Path.GetDirectoryName(Application.ExecutablePath); }
    /// <summary>
    /// Appends one UTF-8 line prefixed with a millisecond time of day, creating DataDir first; any
    /// I/O failure is swallowed so logging never breaks a caller.
    /// </summary>
    void Log(string s) { try { Directory.CreateDirectory(DataDir); File.AppendAllText(Path.Combine(DataDir, "debug.log"), DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine, Encoding.UTF8); } catch { } }

    /* 找打好补丁的 scrcpy + 汉字字体 */
    static string FindEngine() {
        var inApp = Path.Combine(AppDir(), "engine");
        if (File.Exists(Path.Combine(inApp, "scrcpy.exe"))) return inApp;
        var a = NewestEngine(new string[] { Path.GetDirectoryName(AppDir()) }); if (a != null) return a;
        return NewestEngine(new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") });
    }
    /// <summary>
    /// Candidates must have "scrcpy" in the folder name, ignoring case, and contain scrcpy.exe. The
    /// sort key is the whole path with every digit run padded to 10 characters, so runs longer than
    /// 10 digits are left as they are. Returns null when nothing qualifies.
    /// </summary>
    static string NewestEngine(string[] roots) {
        var found = new List<string>();
        foreach (var r in roots) {
            if (string.IsNullOrEmpty(r) || !Directory.Exists(r)) continue;
            // The newest folder is the last one in name order. For example, "scrcpy-v2.4" beats
            // "scrcpy-v2.3", and numbers compare by value, so "scrcpy-v2.10" beats "scrcpy-v2.9".
            foreach (var d in Directory.GetDirectories(r).Where(d => Path.GetFileName(d).IndexOf("scrcpy", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(d => Regex.Replace(d, @"\d+", m => m.Value.PadLeft(10, '0'))))
                if (File.Exists(Path.Combine(d, "scrcpy.exe"))) found.Add(d);
        }
        return found.Count > 0 ? found[found.Count - 1] : null;
    }

    /// <summary>
    /// An async void event handler: every reply carries the incoming "cb" value, or "" when absent,
    /// so the page can match it to its request. A null handler result is sent as an empty object,
    /// and an exception from Dispatch becomes an Err reply rather than escaping.
    /// </summary>
    async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        string data;
        try { data = e.TryGetWebMessageAsString() ?? e.WebMessageAsJson; }
        catch (Exception ex) { try { File.WriteAllText(DataDir + "/debug.log", "TryGetWebMessageAsString: " + ex.Message); } catch { File.WriteAllText("debug.log", "TryGetWebMessageAsString: " + ex.Message); } return; }
        var js = new JavaScriptSerializer();
        Dictionary<string, object> msg;
        try { msg = js.Deserialize<Dictionary<string, object>>(data); }
        catch (Exception ex) { try { File.WriteAllText(DataDir + "/debug.log", "JsonParse: " + ex.Message + " data=" + data); } catch { File.WriteAllText("debug.log", "JsonParse: " + ex.Message); } return; }
        string action = msg.ContainsKey("action") ? msg["action"].ToString() : "";
        object result;
        try { result = await Dispatch(action, msg); } catch (Exception ex) { result = Err(ex.Message); }
        string cb = msg.ContainsKey("cb") ? msg["cb"].ToString() : "";
        wv.CoreWebView2.PostWebMessageAsString(js.Serialize(new Dictionary<string, object>{{ "cb", cb }, { "result", result ?? new {} }}));
    }

    /// <summary>
    /// Both turn values into text with ToString, so a JSON number 1 arrives as "1" and a boolean as
    /// "True"; Get gives "" for a missing or null key, Ps gives def.
    /// </summary>
    static string Get(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
    static string Ps(Dictionary<string, object> d, string k, string def = "") { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : def; }

    /// <summary>
    /// Maps each action name to a handler; the returned object is serialized as "result" by
    /// OnMessage.
    /// </summary>
    async Task<object> Dispatch(string action, Dictionary<string, object> p) {
        // 把前端封套透传进 Python 的 p，ts 才进得去 history 记录
        if (p != null && action != "dispatch" && action != "open") { try { foreach (var kv in p.Where(kv => kv.Key.StartsWith("_")).ToList()) p[kv.Key.Substring(1)] = kv.Value; } catch { } }   // 仅真 action（app.py 的 ACTIONS 集合），dispatch/open 走老路
        switch (action) {
            // 设备
            case "rescan": return await Scan();
            case "wm_read": return await ReadWm(Get(p, "id"));
            case "wm_save": return await RunPython("-wm", "set", Get(p, "id"), Get(p, "size"), Get(p, "density"), Get(p, "batchsec"));
            // The size-reset result is discarded; only the density reset's outcome reaches the
            // page.
            case "wm_reset": await Adb(Get(p, "id"), "shell", "wm", "size", "reset"); return await Run(adbExe, new[] { "-s", Get(p, "id"), "shell", "wm", "density", "reset" });
            // "off" only disables auto-rotation; any other value enables it and writes that value
            // as user_rotation. The reply is ok whatever adb returned.
            case "rotation_set":
                if (Get(p, "rotation") == "off") await Adb(Get(p, "id"), "shell", "settings", "put", "system", "accelerometer_rotation", "0");
                else { await Adb(Get(p, "id"), "shell", "settings", "put", "system", "accelerometer_rotation", "1"); await Adb(Get(p, "id"), "shell", "settings", "put", "system", "user_rotation", Get(p, "rotation")); }
                return new Dictionary<string, object>() { { "ok", true } };
            // 镜像
            case "mirror_launch": return LaunchMirror(p);
            case "mirror_window": return await LaunchWindow(p);
            // 核心：一步完成
            case "launch_scaled": return await LaunchScaled(p);
            // 窗口
            case "windows_list": return await ListWindows();
            case "windows_close": return await CloseWindows();
            case "restore": return await RestoreResolution(p);
            case "power_turn_off":
                // Refuses while the page reports busy="1", unless force="1" is also sent.
                if (Ps(p, "force") != "1" && Ps(p, "busy") == "1") return new Dictionary<string, object>(){{ "ok", false }, { "text", "有投屏正开着——关屏只会息屏，投屏还在进程里照样会卡（电脑死机也是同一个原因）。要真关掉。再点按钮，或用「⏹ 结束投屏」。" }};
                return await Adb(Get(p, "id"), "shell", "input", "keyevent", "KEYCODE_SLEEP");
            // Wakes the screen, then dismisses the keyguard; only the second command's result is
            // returned.
            case "power_wake": await Run(adbExe, new[] { "-s", Get(p, "id"), "shell", "input", "keyevent", "KEYCODE_WAKEUP" }); return await Run(adbExe, new[] { "-s", Get(p, "id"), "shell", "wm", "dismiss-keyguard" });
            // 无线
            case "wifi_enable_tcp":
                var addrT = ""; var mTcp = Regex.Match((await Run(adbExe, new[] { "-s", Get(p, "id"), "shell", "ip", "-f", "inet", "addr", "show", "wlan0" })).Text, "inet ([\\d\\.]+)");
                if (mTcp.Success) addrT = mTcp.Groups[1].Value + ":5555";
                var rT = await Run(adbExe, new[] { "-s", Get(p, "id"), "tcpip", "5555" }, 20000);
                if (addrT.Length > 0 && rT.Ok) RememberWifi(addrT);
                return rT;
            case "wifi_pair": return await WifiPair(Get(p, "host") + ":" + Get(p, "pairport"), Get(p, "code"));
            // 重启/排障：先关 adb server，清掉可能残留的坏上下文，再起一个全新的
            case "adb_restart": return await RestartAdb();
            case "wifi_to_wireless": return await ToWireless(p);
            case "wifi_to_wired": return await ToWired(p);
            case "wifi_discover": return await WifiDiscover();
            // Reads the raw address-book file, so the legacy entry and last device that WifiBook
            // merges in are not probed. All probes run at once sharing one names map, and
            // Task.WhenAll keeps results in address order.
            case "wifi_probe_known": {
                var o = ReadJson(WifiBookFile);
                var addrs = new List<string>();
                var arr = o as object[];
                if (arr != null) foreach (var x in arr) { var a = x as Dictionary<string, object>; if (a != null && a.ContainsKey("addr")) { var s = Convert.ToString(a["addr"]); if (s.Contains(":")) addrs.Add(s); } }
                var probeNames = LoadNames();
                var tasks = addrs.Select(a => ProbeKnown(a, probeNames)).ToArray();
                return await Task.WhenAll(tasks);
            }
            // The same id is used both to select the device and as the disconnect target.
            case "wifi_disconnect": return await Adb(Get(p, "id"), "disconnect", Get(p, "id"));
            case "reconnect_last": return await ReconnectLastWifi();
            case "orient_set": return await Adb(Get(p, "id"), "shell", "settings", "put", "system", "user_rotation", Get(p, "rotation"));
            case "wifi_forget": return WifiForget(p);
            case "wifi_disconnect_one": return await WifiDisconnect(p);
            case "res_apply": return await ApplyResolution(p);
            case "displays_list": return await ListDisplays(p);
            case "displays_remove": return await RemoveDisplays(p);
            case "vd_create": return await VirtualDisplays(p);
            case "vd_cleanup": return await CleanupVirtualDisplays(p);
            case "vd_templates": return VdTemplates();
            case "vd_template_save": return VdTemplateSave(p);
            case "vd_template_delete": return VdTemplateDelete(p);
            case "win_create": return await WinCreate(engineDir, p);
            case "apps_list": return await ListApps(p);
            case "app_icon": return await GetAppIcon(p);
            case "wifi_connect": return await WifiConnect(p);
            case "check_update": return await CheckUpdate();
            case "about": return About();
            case "open_url": return OpenUrl(p);
            case "reward_qr_save": return SaveRewardQr();
            // Unlike Err, this reply has no "ok" key, only "error".
            default: return new Dictionary<string, object>() { { "error", "未知动作: " + action } };
        }
    }

    /// <summary>
    /// The standard failure shape: {"ok": false, "error": m}.
    /// </summary>
    static Dictionary<string, object> Err(string m) { return new Dictionary<string, object>() { { "ok", false }, { "error", m } }; }

    /// <summary>
    /// Prepends "-s id"; an empty id becomes the literal "" argument through EscapeArg.
    /// </summary>
    async Task<Sh> Adb(string id, params string[] args) {
        var a = new List<string> { "-s", id }; a.AddRange(args);
        return await Run(adbExe, a);
    }

    /// <summary>
    /// One string is a whole adb argument line, "-s SERIAL shell …" included.
    /// </summary>
    Task<Sh> Adb(string line) { return Run(adbExe, line); }

    /// 读一条设置 / 跑一条可能很大量输出的命令，要原始字节
    async Task<byte[]> AdbRaw(string id, params string[] args) {
        var a = new List<string> { "-s", id }; a.AddRange(args);
        // RunRaw blocks, so it runs on the thread pool; the result is null on timeout or any
        // failure.
        return await Task.Run(() => RunRaw(adbExe, a));
    }
    /// 打回原始字节，中间不转文本编码
    static byte[] RunRaw(string exe, IEnumerable<string> args, int ms = 40000) {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(EscapeArg)))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        try {
            using (var p = Process.Start(psi)) {
                using (var ms2 = new MemoryStream()) {
                    var copy = p.StandardOutput.BaseStream.CopyToAsync(ms2); p.StandardError.ReadToEndAsync();
                    // Both streams are drained while the timeout runs.
                    if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } return null; }
                    // Waiting for the copy after exit makes sure the buffer holds all output
                    // before ToArray.
                    copy.Wait();
                    return ms2.ToArray();
                }
            }
        } catch { return null; }
    }

    /// <summary>
    /// Escapes each argument, joins with spaces and uses the 15 s default timeout.
    /// </summary>
    static Task<Sh> Run(string exe, IEnumerable<string> args, int ms = 15000) {
        return Run(exe, string.Join(" ", args.Select(EscapeArg)), ms);
    }

    /// <summary>
    /// The same with the arguments as one ready command line, as the one-string Adb passes them.
    /// </summary>
    static Task<Sh> Run(string exe, string argLine, int ms = 15000) {
        return Task.Run(() => {
            var psi = new ProcessStartInfo(exe, argLine)
                        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, CreateNoWindow = true };
            try {
                using (var p = Process.Start(psi)) {
                    var ot = p.StandardOutput.ReadToEndAsync(); var et = p.StandardError.ReadToEndAsync();
                    // As in RunRaw, both streams are drained while the timeout runs.
                    if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } return new Sh { Ok = false, Error = "超时" }; }
                    var o = ot.Result; var e = et.Result;
                    return new Sh { Ok = p.ExitCode == 0, code = p.ExitCode, Text = (o ?? "").Trim(), Error = e == null ? null : e.Trim() };
                }
            } catch (Exception ex) { return new Sh { Ok = false, Error = ex.Message }; }
        });
    }

    /// <summary>
    /// Empty becomes "", text without spaces, tabs or quotes passes unchanged, anything else is
    /// wrapped in quotes with inner quotes backslash-escaped: a b gives "a b", and say "hi" gives
    /// "say \"hi\"". Backslashes are left as they are.
    /// </summary>
    static string EscapeArg(string s) {
        if (s.Length == 0) return "\"\"";
        if (!s.Contains(" ") && !s.Contains("\t") && !s.Contains("\"")) return s;
        return "\"" + s.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Reads only the single digit after mCurrentOrientation=, so "mCurrentOrientation=1" gives 1;
    /// no match gives 0.
    /// </summary>
    static int RotVal(string t) { var m = Regex.Match(t ?? "", @"mCurrentOrientation=(\d)"); int v; return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : 0; }

    /* ---- 扫描 ---- */
    async Task<object> ScanWithPaired() {
        var r = await Run(adbExe, new[] { "devices", "-l" });
        if (!r.Ok) return Err(r.Error ?? "adb failed");
        var list = new List<object>();
        foreach (var l in (r.Text ?? "").Split(new[]{'\n','\r'}, StringSplitOptions.RemoveEmptyEntries)) {
            if (l.StartsWith("List of")) continue;
            var parts = l.Split();
            var serial = parts[0]; var state = parts.Length > 1 ? parts[1] : "";
            if (state != "device") continue;
            var names = LoadNames();
            list.Add(new { id = serial, name = LookupName(names, serial, ""), wifi = serial.Contains(":"), list_state = "connected" });
        }
        /* --no-mdns-discovery：老版会等 mdns 探测超时；-a 又会把 kill:5037 冲掉 */
        try {
            var paired = (await Run(adbExe, new[] { "mdns", "services", "--no-mdns-discovery" }, 3000)).Text ?? "";
            // One placeholder entry is added whenever the pairing service appears, however many
            // devices advertise it.
            if (paired.IndexOf("_adb-tls-pairing._tcp") >= 0) list.Add(new { id = "", name = "", wifi = true, list_state = "paired", endpoint = "(已配对，待连接)" });
        } catch { }
        return list;
    }

    static string RegexVal(string s, string pat) { var m = Regex.Match(s, pat); return m.Success ? m.Groups[1].Value : null; }
    static string Clean(string s) { return (s ?? "").Trim(); }

    /// <summary>
    /// Defaults apply only when a key is missing or null; an empty string is passed through as an
    /// empty flag value, unlike LaunchScaled, which substitutes the defaults.
    /// </summary>
    object LaunchMirror(Dictionary<string, object> p) {
        var a = new List<string> { "-s", Ps(p, "id",""), "--video-bit-rate="+Ps(p,"bitrate","12M"), "--max-fps="+Ps(p,"fps","60"), "--keyboard=uhid" };
        if (Ps(p, "fullscreen","") == "1") a.Add("--fullscreen");
        return Spawn(a);
    }

    /// <summary>
    /// Expects RunPython output as JSON with response.cmd as a list of strings, which become
    /// scrcpy's arguments. A failed run reports its text, or its error when the text is empty; a
    /// FriendlyScale result with Ok false stops the launch with its Reason.
    /// </summary>
    async Task<object> LaunchWindow(Dictionary<string, object> p) {
        var b = await RunPython("-launch");
        if (!b.Ok) return Err(string.IsNullOrEmpty(b.Text) ? b.Error : b.Text);
        var j = new JavaScriptSerializer().DeserializeObject(b.Text);
        var jd = j as Dictionary<string,object>;
        var resp = jd != null && jd.ContainsKey("response") ? jd["response"] as Dictionary<string,object> : null;
        if (resp == null || resp.ContainsKey("cmd") == false) return Err("内核没返回 cmd: " + (b.Text ?? "空"));
        var fs = logic.FriendlyScale(p); if (fs != null && !fs.Ok) return Err(fs.Reason ?? "");
        return Spawn(((object[])resp["cmd"]).Cast<string>().ToList());
    }

    /// —— 虚拟屏无感投放核心 ——
    /// 动作链：
    ///   ① 同分辨率已有就地复用，否则 CREATE
    ///   ② scrcpy --display-id=N 窗口友好铺屏
    ///   ③ 手机横屏时把 user_rotation 锁在横屏
    /// 调试接口 -launch 为脚本批量/日志用，正常用户两键搞定
    async Task<object> LaunchScaled(Dictionary<string, object> p) {
        // Without a device id nothing is launched: the target is saved and echoed back as success.
        if (string.IsNullOrEmpty(Ps(p, "id",""))) { Save(Ps(p,"target"));                return new Dictionary<string, object>() { { "ok", true }, { "target", PsS(p, "target") } }; }
        // A size without 'x' makes the [1] index throw here, before the try, and OnMessage turns
        // it into an error reply. "1080x2400" gives W=1080, H=2400.
        var id = Ps(p, "id",""); int W = Int(Ps(p, "size","1280x1600").Split('x')[0]), H = Int(Ps(p, "size","1280x1600").Split('x')[1]);
        object cr = null;
        try {
            cr = EnsureVirtualForMirror(id, W, H);
            // _dispId is read only after EnsureVirtualForMirror has run. An empty bitrate or fps
            // falls back to 12M and 60.
            var a = new List<string> { "-s", id, "--display-id="+_dispId, "--video-bit-rate=" + (Ps(p,"bitrate","12M")==""?"12M":Ps(p,"bitrate","12M")), "--max-fps=" + (Ps(p,"fps","60")==""?"60":Ps(p,"fps","60")) };
            if (Ps(p, "fullscreen","") == "1") a.Add("--fullscreen");
            var sp = Spawn(a);
            // A failed Spawn reply is returned unchanged, so nothing is saved and rotation is not
            // touched.
            if (sp is Dictionary<string, object>) { var spd = sp as Dictionary<string, object>; if (spd.ContainsKey("ok") && spd["ok"] is bool && !(bool)spd["ok"]) return sp; }
            Save(ClosestMode(id, Ps(p, "size","1280x1600")));
            /* 宿主在横屏而竖屏虚拟屏抢到了 kad/toto 焦点，横屏时锁在横屏 */
            var autoR = 0;
            // Blocks on .Result with a 3 s timeout; unreadable output leaves autoR at 0.
            try { autoR = Convert.ToInt32(Run(adbExe, new[] { "-s", id, "shell", "settings", "get", "system", "user_rotation" }, 3000).Result.Text ?? "0"); } catch { }
            // Android numbers rotations 0 to 3, so 1 and 3 are the landscape values; only those
            // are written back. This command and the next are not awaited.
            if (autoR == 1 || autoR == 3) Run(adbExe, new[] { "-s", id, "shell", "settings", "put", "system", "user_rotation", JoinStr(autoR) }, 3000);
            Run(adbExe, new[] { "-s", id, "shell", "svc", "power", "stayon", "false" }, 3000);
            return new Dictionary<string, object>() { { "ok", true }, { "cmd", sp }, { "recreated", cr } };
        } catch (Exception e) {
            return new Dictionary<string, object>() { { "ok", false }, { "error", e.Message } };
        }
    }

    /// <summary>
    /// Starts scrcpy in engineDir without a window and logs each output and error line through Log.
    /// It neither waits for the process nor keeps its handle; the reply reports only that the start
    /// succeeded.
    /// </summary>
    object Spawn(List<string> a) {
        if (scrcpyExe == null) return Err("没找到 scrcpy.exe");
        try {
            var psi = new ProcessStartInfo(scrcpyExe, string.Join(" ", a.Select(EscapeArg))) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true, WorkingDirectory=engineDir };
            var proc = Process.Start(psi);
            proc.OutputDataReceived += (s,e2) => { Log("scrcpy: " + e2.Data); };
            proc.ErrorDataReceived += (s,e2) => { Log("scrcpy err: " + e2.Data); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            return new Dictionary<string, object>(){{ "ok", true }, { "cmd", "scrcpy " + string.Join(" ", a) }};
        } catch (Exception e2) { return Err(e2.Message); }
    }

    /// <summary>
    /// Lists every process named scrcpy, including ones this form did not start; a title that
    /// cannot be read is reported as "".
    /// </summary>
    Task<object> ListWindows() {
        var names = new List<object>();
        foreach (var p in Process.GetProcessesByName("scrcpy")) { string ti=""; try { ti=p.MainWindowTitle;} catch {} names.Add(new Dictionary<string, object>(){{ "pid", p.Id }, { "title", ti }}); }
        return Task.FromResult<object>(names);
    }

    async Task<object> CloseWindows() {
        int n = 0;
        // Kills every process named scrcpy and waits up to 3 s for each; closed counts only kills
        // that did not throw.
        foreach (var p in Process.GetProcessesByName("scrcpy")) using (p) { try { p.Kill(); p.WaitForExit(3000); n++; } catch { } }
        return new Dictionary<string, object>() { { "ok", true }, { "closed", n } };
    }

    void SaveState(string id, string sizeOverride, string dpiOverride) {
        WriteJson(StateFile, new Dictionary<string, object>() { { "id", id }, { "sizeOverride", sizeOverride }, { "dpiOverride", dpiOverride } });
    }

    /// <summary>
    /// A failed size reset stops with an error; the density reset's result is ignored.
    /// </summary>
    async Task<object> Restore(Dictionary<string, object> p) {
        var r = await Adb(Get(p, "id"), "shell", "wm", "size", "reset");
        if (!r.Ok) return Err(r.Error ?? "复位失败");
        var t = await Run(adbExe, new[] { "-s", Get(p, "id"), "shell", "wm", "density", "reset" });
        return new Dictionary<string, object>() { { "ok", true }, { "export", Get(p, "id") }, { "mode", "" }, { "color", "" }, { "density", 0 }, { "text", new Dictionary<string,object>() { {"export",Get(p,"id")} }.Count + " 已复位" } };
    }

    /// <summary>
    /// The endpoint is the ip value when it already contains ':', else ip:port with port defaulting
    /// to 5555. Whenever an IP is known the device's adb port is set, adbd restarted and the local
    /// adb server killed, then 1.5 s pass before connecting with a 25 s timeout.
    /// </summary>
    async Task<object> ToWireless(Dictionary<string, object> p) {
        string ipo;
        if (!string.IsNullOrEmpty(Ps(p, "ip"))) ipo = Ps(p, "ip");
        else {
            var wl = await Run(adbExe, new[] { "-s", Ps(p, "id"), "shell", "ip", "-f", "inet", "addr", "show", "wlan0" });
            var rm = Regex.Match(wl.Text ?? "", @"inet (\d+\.\d+\.\d+\.\d+)");
            ipo = rm.Success ? rm.Groups[1].Value : null;
        }
        var port = string.IsNullOrEmpty(Ps(p, "port")) ? "5555" : Ps(p, "port");
        if (ipo != null) { await Run(adbExe, new[] { "-s", Ps(p, "id"), "shell", "setprop", "service.adb.tcp.port", port }); await Run(adbExe, new[] { "-s", Ps(p, "id"), "shell", "svc", "adb", "restart" }); await Run(adbExe, new[] { "kill-server" }); await Task.Delay(1500); }
        var ep = !string.IsNullOrEmpty(Ps(p, "ip")) && Ps(p, "ip").Contains(":") ? Ps(p, "ip") : (ipo != null ? ipo + ":" + port : null);
        if (ep == null) return new Dictionary<string, object>() { { "ok", false }, { "error", "没拿到手机 IP" } };
        var c = await Run(adbExe, new[] { "connect", ep }, 25000);
        var s = c.Text ?? "";
        // The reply text is checked because connect output is what reports the outcome here; text
        // containing cannot, failed or offline is matched before refused, so a message with both
        // "failed" and "refused" takes this branch without the hint.
        if (s.IndexOf("cannot", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0)
            return new Dictionary<string, object>() { { "ok", false }, { "error", s.Trim() } };
        if (s.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0) return new Dictionary<string, object>() { { "ok", false }, { "error", "连接被拒绝（端口可能变了，或没开无线调试）" }, { "hint", KnownFailHint(s) } };
        // Reached only when none of those words appear; the endpoint then moves to the front of
        // the address book.
        RememberWifi(ep);
        return new Dictionary<string, object>() { { "ok", true }, { "text", "已切无线 " + ep + " (SELinux audit 是 OEM 日志，无碍)" } };
    }

    /* 无线地址本：别把 WiFi IP 硬编码成「后续操作地址」
       地址会在两次测试之间变（换 WiFi、DHCP 换租、路由器重启）。每次成功连上就记一条。 */
    string LoadLastDevice() { var o = ReadJson(LastDevFile) as Dictionary<string, object>; return o != null && o.ContainsKey("addr") ? Convert.ToString(o["addr"]) ?? "" : ""; }
    void SaveLastDevice(string addr) { WriteJson(LastDevFile, new Dictionary<string, object>() { { "addr", addr ?? "" } }); }

    /// <summary>
    /// Merges book entries (objects with "addr" or plain strings), keeping only values with ':' and
    /// dropping duplicates. The legacy file is used only when the book file reads as null. The last
    /// device is put first only if it is not already listed; otherwise it keeps its place. At most
    /// 8 are returned.
    /// </summary>
    List<string> WifiBook() {
        var list = new List<string>();
        var o = ReadJson(WifiBookFile);
        // 读回来的是 ArrayList(object[])，不能用 Dictionary 去 as，
        // as 不中就整份被当成裸字符串了，地址本就地塌方
        var enum1 = o as System.Collections.IEnumerable;
        if (enum1 != null)
            foreach (var e in enum1) { var m = e as Dictionary<string, object>; var a2 = m != null ? Convert.ToString(m["addr"]) : Convert.ToString(e); 
                if (!string.IsNullOrEmpty(a2) && a2.Contains(":") && !list.Contains(a2)) list.Add(a2); }
        // 旧版只记 ip:port 两项，无缝接上
        var o2 = ReadJson(LegacyWifiFile) as Dictionary<string, object>;
        if (o2 != null && o == null) {
            var ip = Convert.ToString(o2["ip"]) ?? ""; var port = Convert.ToString(o2["port"]) ?? "";
            if (ip.Length > 0) { var a3 = port.Length > 0 ? ip + ":" + port : ip; if (!list.Contains(a3)) list.Add(a3); }
        }
        // 上次连的那台排最前
        var last = LoadLastDevice();
        if (last.Length > 0 && last.Contains(":") && !list.Contains(last)) list.Insert(0, last);
        return list.Take(8).ToList();
    }
    /// <summary>
    /// Moves addr to the front and keeps 8; for book [A, B], remembering B gives [B, A]. Because
    /// WifiBook merges the legacy and last-device entries, this write stores them in the book too.
    /// </summary>
    void RememberWifi(string addr) {
        if (string.IsNullOrEmpty(addr) || !addr.Contains(":")) return;
        var list = WifiBook(); list.Remove(addr); list.Insert(0, addr);
        WriteJson(WifiBookFile, list.Take(8).Select(a => new Dictionary<string, object>() { { "addr", a } }).ToList());
    }
    /// <summary>
    /// Removes the exact trimmed match and rewrites the file even when nothing was removed; ok is
    /// false in that case. Clearing the last device keeps WifiBook from putting the address
    /// straight back.
    /// </summary>
    object WifiForget(Dictionary<string, object> p) {
        var addr = Ps(p, "addr", "").Trim();
        var list = WifiBook(); var had = list.Remove(addr);
        WriteJson(WifiBookFile, list.Select(a => new Dictionary<string, object>() { { "addr", a } }).ToList());
        if (had && LoadLastDevice() == addr) SaveLastDevice("");
        return new Dictionary<string, object>() { { "ok", had }, { "text", had ? "已忘记 " + addr : "常用地址里没有这条" } };
    }

    /// <summary>
    /// ok reflects only the disconnect command's exit code; the book and last device are cleaned up
    /// regardless.
    /// </summary>
    async Task<object> WifiDisconnectAndForget(Dictionary<string, object> p) {
        var r = await Run(adbExe, new[] { "disconnect", Ps(p, "addr").Trim() });
        var a = Ps(p, "addr").Trim();
        if (LoadLastDevice() == a) SaveLastDevice("");
        var list = WifiBook(); if (list.Remove(a)) WriteJson(WifiBookFile, list.Select(x => new Dictionary<string, object>() { { "addr", x } }).ToList());
        return new Dictionary<string, object>() { { "ok", r.Ok }, { "text", r.Ok ? "已断开 " + Ps(p, "addr") : Ps(p, "addr") + " 不在线" } };
    }

    /// <summary>
    /// The usb command is sent to the selected device; ok follows its exit code.
    /// </summary>
    async Task<object> ToWired(Dictionary<string, object> p) { var r = await Adb(Ps(p, "id"), "usb"); return new Dictionary<string, object>() { { "ok", r.Ok }, { "text", r.Ok ? "已切回有线" : "切换失败" } }; }

    async Task<List<string>> ConnectedWireless() {
        var c = new List<string>();
        // Keeps serials in "device" state that contain ':', which marks network connections.
        foreach (var l in ((await Run(adbExe, new[] { "devices" })).Text ?? "").Split(new[]{'\n','\r'}, StringSplitOptions.RemoveEmptyEntries)) { var pr = l.Split(); if (pr.Length >= 2 && pr[1] == "device" && pr[0].Contains(":")) c.Add(pr[0]); }
        return c;
    }


    /* 探测一个已知地址：
       直接 adb connect 一次，连上了就按地址查出记住的机型名，没连上附一句排障提示。 */
    async Task<Dictionary<string,object>> ProbeKnownByConnect(string addr, Dictionary<string,string> names) {
        var s = await Run(adbExe, new[] { "connect", addr }, 6000);
        var txt = ((s.Text ?? "") + " " + (s.Error ?? "")).Trim();
        var names2 = new Dictionary<string,string>();
        if (s.Ok) { try { names2 = LoadNames(); } catch { } }
        var nm = s.Ok ? LookupName(names2, addr, addr) : "";
        return new Dictionary<string, object>() { { "addr", addr }, { "ok", s.Ok }, { "text", txt }, { "probeNow", true }, { "paired", s.Ok }, { "desc", nm }, { "device", nm }, { "cd_l", s.Ok ? "☄️ 可直接连" : "☄️ 试过没连上" }, { "cd_r", s.Ok ? "0" : "" }, { "hint", s.Ok ? "" : KnownFailHint(txt) } };
    }

    /// <summary>
    /// Checks run in order: refused, then authentication or offline, then timeout or empty text;
    /// anything else returns the raw text. "failed to connect: Connection refused" gives the first
    /// hint.
    /// </summary>
    static string KnownFailHint(string raw) {
        var r = raw ?? "";
        if (r.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0) return "端口不接受连接：无线调试可能已关掉，或端口换了，去手机页面上看新端口";
        if (r.IndexOf("authenticat", StringComparison.OrdinalIgnoreCase) >= 0 || r.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0 || r.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0)
            return "要重新配对：手机上无线调试页填配对码再连一次";
        if (r.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 || r.Length == 0) return "这台机器没回应：多半是端口变了，去手机无线调试页面上看当前端口";
        return "连不上：" + r;
    }

    /// adb kill-server 再 start-server：清掉服务端残留的坏上下文，否则设备明明在也看不见
    async Task<object> RestartAdbQuietly() {
        try { await Run(adbExe, new[] { "kill-server" }, 8000); } catch { }
        try { await Run(adbExe, new[] { "start-server" }, 12000); } catch { }
        return new Dictionary<string, object>() { { "ok", true }, { "text", "adb 已重启：之前打不开的地方现在再试一次" } };
    }

    async Task<object> ReconnectLast() {
        var last = LoadLastDevice();
        if (last.Length > 0) {
            var r = await Run(adbExe, new[] { "connect", last }, 15000);
            var txt = ((r.Text ?? "") + " " + (r.Error ?? "")).Trim();
            // Success is exit code 0 or output containing "connected", which also matches "already
            // connected to …".
            if (r.Ok || txt.IndexOf("connected", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Dictionary<string, object>() { { "ok", true }, { "text", "已连回 " + last }, { "device", last } };
        }
        // Recent 没记录或连不上，回退到地址本其余地址
        foreach (var a in WifiBook()) {
            if (a == last) continue;
            var r = await Run(adbExe, new[] { "connect", a }, 15000);
            var txt = ((r.Text ?? "") + " " + (r.Error ?? "")).Trim();
            if (r.Ok || txt.IndexOf("connected", StringComparison.OrdinalIgnoreCase) >= 0) { SaveLastDevice(a); return txt.Length > 0 ? new Dictionary<string, object>() { { "ok", true }, { "text", "已连到 " + a }, { "device", a } } : new Dictionary<string, object>() { { "ok", true }, { "text", "已连上" }, { "device", a } }; }
        }
        return new Dictionary<string, object>() { { "ok", false }, { "error", "Recent 里没有记录，也连不上其余地址" } };
    }
}
