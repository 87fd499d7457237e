using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class MainForm : Form
{
    readonly ScaleLogic logic = new ScaleLogic();
    int _dispId;
    Dictionary<string, string> labelCache, labelCacheMap;
    string LogsDir { get { return Path.Combine(DataDir, "logs"); } }
    // 图标池：GetAppIcon 取回的图标都缓存在这里
    string IconPool { get { return Path.Combine(DataDir, "app-icons"); } }

    /// <summary>
    /// Runs the Python kernel app.py beside the exe. The data folder and the engine's adb come
    /// first, so the kernel works on the same files and device as the window.
    /// </summary>
    Task<Sh> RunPython(params string[] args)
    {
        string python = Environment.OSVersion.Platform == PlatformID.Win32NT ? "python" : "python3";
        return Run(python, new[] { Path.Combine(AppDir(), "app.py"), DataDir, adbExe ?? "" }.Concat(args), 60000);
    }

    /// <summary>
    /// A file the kernel leaves in DataDir, trimmed; null while it is absent.
    /// </summary>
    string ReadRunFile(string name)
    {
        string f = Path.Combine(DataDir, name);
        return File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8).Trim() : null;
    }

    static string ReadText(string path) { return File.ReadAllText(path, Encoding.UTF8); }

    /// <summary>
    /// The checks Init makes: a silent one only leaves CheckUpdate's log line; the other also
    /// posts the result to the page under cb "update".
    /// </summary>
    async Task CheckUpdate(bool silent)
    {
        object r = await CheckUpdate();
        if (!silent) wv.CoreWebView2.PostWebMessageAsString(Json.Serialize(new Dictionary<string, object> { { "cb", "update" }, { "result", r } }));
    }

    async Task<object> WifiPair(string hostPort, string code)
    {
        Sh pair = await Run(adbExe, new string[] { "pair", hostPort, code }, 25000);
        // Judged as the pairing step of WifiConnect: only "Successfully paired" counts.
        bool ok = pair.text.IndexOf("Successfully paired", StringComparison.OrdinalIgnoreCase) >= 0;
        return new Dictionary<string, object> { { "ok", ok }, { "text", ok ? pair.text.Trim() : "配对没成功：" + pair.text.Trim() } };
    }

    /// <summary>
    /// scrcpy.exe of the engine folder dir against device serial, with stdout and stderr in text;
    /// a run that exits non-zero is tried again up to n more times. Safe to wait on from the UI
    /// thread, since every step runs on the pool.
    /// </summary>
    Task<Sh> Run(string dir, IEnumerable<string> args, string serial, int n, int ms)
    {
        var a = new[] { "-s", serial }.Concat(args).ToList();
        return Task.Run(() => {
            Sh r;
            do r = Run(Path.Combine(dir, "scrcpy.exe"), a, ms).Result; while (r.code != 0 && n-- > 0);
            r.text = (r.text + "\n" + r.Error).Trim();
            return r;
        });
    }

    /// <summary>
    /// Options as loose strings, the empty ones left out.
    /// </summary>
    static List<string> LooseArgs(params string[] a) { return a.Where(s => !string.IsNullOrEmpty(s)).ToList(); }

    /// <summary>
    /// The last line scrcpy printed that starts with ERROR, else its last line.
    /// </summary>
    static string PickErr(string text)
    {
        var lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        return lines.LastOrDefault(l => l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) ?? lines.LastOrDefault() ?? "scrcpy 没有输出";
    }

    string RequireDevice(Dictionary<string, object> p) { string id = Ps(p, "id", "").Trim(); return id.Length > 0 ? id : null; }
    static int? Num(string s) { int v; return int.TryParse((s ?? "").Trim(), out v) ? v : (int?)null; }
    static int Int(string s) { int v; int.TryParse((s ?? "").Trim(), out v); return v; }
    static string PsS(Dictionary<string, object> d, string k) { return Ps(d, k).Trim(); }
    static string JoinStr(params object[] a) { return string.Concat(a); }
    static string Q(string s) { return "\"" + s + "\""; }
    static bool err0(Sh s) { return s.code == 0; }

    /// <summary>
    /// Records the mirror target that the kernel's -launch reads, beside the resolution backup
    /// that RestoreResolution reads from the same file.
    /// </summary>
    void Save(string target)
    {
        var st = ReadJson(StateFile) as Dictionary<string, object> ?? new Dictionary<string, object> { { "id", "" } };
        st["target"] = target;
        WriteJson(StateFile, st);
    }

    string DisplayDump(string id) { return Run(adbExe, new[] { "-s", id, "shell", "dumpsys", "display" }).Result.text; }

    /// <summary>
    /// Reuses a virtual display of W×H, else creates one through the engine; either way _dispId
    /// names it, and the result says whether one was created. Runs synchronously.
    /// </summary>
    object EnsureVirtualForMirror(string id, int W, int H)
    {
        Func<Dictionary<int, string>> sizes = () => Regex.Matches(DisplayDump(id), @"mDisplayId=(\d+)\s+mBaseDisplayInfo=DisplayInfo\{[^}]*?real (\d+) x (\d+)").Cast<Match>()
            .ToDictionary(m => int.Parse(m.Groups[1].Value), m => m.Groups[2].Value + "x" + m.Groups[3].Value);
        var before = sizes();
        var same = before.Where(d => d.Key != 0 && d.Value == W + "x" + H).Select(d => d.Key).ToList();
        if (same.Count > 0) { _dispId = same.Max(); return false; }
        Sh r = Run(engineDir, LooseArgs("--create-display:v0", W + "x" + H, "--no-audio", "--no-control", "--no-playback"), id, 0, 12000).Result;
        var made = sizes().Keys.Except(before.Keys).ToList();
        if (r.code != 0 || made.Count == 0) throw new Exception("虚拟屏没建起来：" + PickErr(r.text));
        _dispId = made.Max();
        return true;
    }

    /// <summary>
    /// The display mode the device reports nearest to size "WxH" (least width plus height
    /// difference); size itself when the device reports none.
    /// </summary>
    string ClosestMode(string id, string size)
    {
        int w = Int(size.Split('x')[0]), h = Int(size.Split('x')[1]);
        Match best = Regex.Matches(DisplayDump(id), @"width=(\d+), height=(\d+)").Cast<Match>()
            .OrderBy(m => Math.Abs(Int(m.Groups[1].Value) - w) + Math.Abs(Int(m.Groups[2].Value) - h)).FirstOrDefault();
        return best == null ? size : best.Groups[1].Value + "x" + best.Groups[2].Value;
    }

    class ScaleLogic
    {
        public class Verdict { public bool Ok; public string Reason; }

        /// <summary>
        /// The window scale the page asks for: null when it asks none; otherwise a number above 0
        /// and at most 1 is served, since a larger window no longer fits the screen.
        /// </summary>
        public Verdict FriendlyScale(Dictionary<string, object> p)
        {
            string raw = Ps(p, "scale", "").Trim();
            if (raw.Length == 0) return null;
            double s;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out s)) return new Verdict { Reason = "缩放比例要是数字" };
            return s > 0 && s <= 1 ? new Verdict { Ok = true } : new Verdict { Reason = "缩放比例要在 0 到 1 之间" };
        }
    }

    /// <summary>
    /// A loopback MJPEG-over-HTTP server: each client gets the images of a folder as JPEG frames
    /// of one multipart/x-mixed-replace reply.
    /// </summary>
    class JpegStreamServer
    {
        readonly string dir;
        public int Port { get; private set; }
        public JpegStreamServer(string dir) { this.dir = dir; }

        public void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient c)
        {
            try {
                using (c)
                using (NetworkStream s = c.GetStream()) {
                    var req = new StreamReader(s, Encoding.ASCII);
                    while (!string.IsNullOrEmpty(req.ReadLine())) { }
                    Action<string> write = t => { byte[] b = Encoding.ASCII.GetBytes(t); s.Write(b, 0, b.Length); };
                    write("HTTP/1.0 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n");
                    foreach (string f in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0]) {
                        byte[] jpg;
                        try { using (var img = Image.FromFile(f)) using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Jpeg); jpg = ms.ToArray(); } }
                        catch { continue; }
                        write("--frame\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpg.Length + "\r\n\r\n");
                        s.Write(jpg, 0, jpg.Length);
                        write("\r\n");
                    }
                    write("--frame--\r\n");
                }
            } catch { }
        }
    }
}
