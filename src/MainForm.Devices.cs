/*
 * Finds adb-connected devices and collects each one's model, Android version, screen size, density
 * and rotation, then starts scrcpy on a new virtual display and works out that display's id. Scan
 * starts the adb server, parses `devices -l`, and queries every ready device in parallel. It
 * merges the ReadWm results into each device's entry. Start records the existing display ids
 * before spawning, so the new display can be found later by set difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class MainForm : Form
{
    // ---------- 设备 ----------
    public async Task<object> Scan()
    {
        // Without adb nothing can run, so an error is returned before any process starts.
        if (adbExe == null) return Err("没找到 scrcpy 目录，请把程序放在 scrcpy 旁边");
        await Run(adbExe, new[] { "start-server" }, 4000);
        Sh d = await Run(adbExe, new[] { "devices", "-l" }, 15000);

        var ids = new List<string>();
        string[] lines = d.text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string t = lines[i].Trim();
            string[] c = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Only rows whose second column is exactly "device" are kept, so the "List of devices
            // attached" header and offline or unauthorized devices are skipped.
            if (c.Length < 2 || c[1] != "device") continue;
            ids.Add(c[0]);
        }

        var tasks = ids.Select(async id =>
        {
            // getprop 取不到型号时，退回 devices -l 里的 model
            string fallback = RegexVal(d.text, "(?m)^" + Regex.Escape(id) + @"\s.*?model:(\S+)") ?? id;

            // 型号也并行问
            Task<Sh> mt = Adb(id, new[] { "shell", "getprop", "ro.product.model" });
            Task<Sh> at = Adb(id, new[] { "shell", "getprop", "ro.build.version.release" });
            Task<Dictionary<string, object>> wt = ReadWm(id);
            Task<Sh> rt = Adb(id, new[] { "shell", "dumpsys display | grep mCurrentOrientation" });
            await Task.WhenAll(mt, at, wt, rt);

            Sh mt2 = await mt, at2 = await at;
            Dictionary<string, object> wm = await wt;
            Sh rt2 = await rt;
            // An empty getprop reply falls back to the model from `devices -l`, and then to the id
            // itself.
            string name = Clean(mt2.text).Length > 0 ? Clean(mt2.text) : fallback;
            if (!string.IsNullOrEmpty(name)) RememberName(id, name);
            // An id containing a colon, such as host:port, is reported as wireless; any other id
            // is reported as usb.
            var dev = new Dictionary<string, object> {
                { "id", id }, { "name", name }, { "android", Clean(at2.text) },
                { "via", id.Contains(":") ? "wireless" : "usb" }, { "rot", RotVal(rt2.text) }
            };
            // The wm keys are added last and overwrite any entries with the same name; the log
            // line below relies on currentSize coming from here.
            foreach (var kv in wm) dev[kv.Key] = kv.Value;
            Log("device " + id + " " + dev["name"] + " " + dev["currentSize"]);
            return (object)dev;
        }).ToList();
        // Task.WhenAll returns results in the same order as ids, so the device list follows the
        // adb output.
        object[] all = await Task.WhenAll(tasks);
        List<object> devices = new List<object>(all);

        string ver = "";
        if (scrcpyExe != null)
        {
            Sh s = await Run(scrcpyExe, new[] { "--version" }, 15000);
            // The version stays empty when scrcpy is missing or its output has no match.
            ver = RegexVal(s.text, @"scrcpy\s+([0-9.]+)") ?? "";
        }

        Log("scan done: devices=" + devices.Count + " ver=" + ver + " engine=" + (engineDir??"NULL"));
        return new Dictionary<string, object> {
            { "devices", devices }, { "version", ver }, { "engine", engineDir ?? "" }
        };
    }

    // 启动
    // 新建副屏没有反馈、也取不到 displayId —— 启动前登记基线，启动后轮询差集补齐
    public async Task<object> Start(Dictionary<string, object> p)
    {
        string id = Ps(p, "id", "");
        // The snapshot must be taken before Spawn, otherwise the new display would already be in
        // the baseline and never appear as new.
        List<int> baseline = await ListDisplayIds(id);

        var args = new List<string>();
        args.Add("-s"); args.Add(id);
        args.Add("--new-display=" + Ps(p, "size", "1280x720/240"));
        args.Add("--video-bit-rate=" + Ps(p, "bitrate", "12M"));
        args.Add("--keyboard=uhid");
        string app = Ps(p, "app", "");
        if (app.Length > 0)
        {
            // Only names made of letters, digits, underscores and dots, with at least one dot
            // (e.g. com.example.app), pass through as-is; anything else gets a "?" prefix and is
            // remembered.
            bool real = Regex.IsMatch(app, @"^[A-Za-z0-9_.]+$") && app.Contains(".");
            args.Add("--start-app=" + (real ? app : "?" + app));
            if (!real) Remember(app);
        }

        object result = Spawn(args);
        var o = result as Dictionary<string, object>;
        if (o != null && o.ContainsKey("ok") && Convert.ToBoolean(o["ok"]))
        {
            int found = 0;
            // Polls at most 10 times, 700 ms apart (about 7 s), and stops at the first poll that
            // shows a new id.
            for (int i = 0; i < 10 && found == 0; i++)
            {
                await Task.Delay(700);
                List<int> now = await ListDisplayIds(id);
                List<int> novel = now.Except(baseline).ToList();
                // If several new ids appear at once, the highest is taken.
                if (novel.Count > 0) found = novel.Max();
            }
            // When no new display shows up, the result is returned without displayId.
            if (found > 0) o["displayId"] = found;
        }
        return result;
    }

    public async Task<Dictionary<string, object>> ReadWm(string id)
    {
        Task<Sh> wsT = Adb(id, new[] { "shell", "wm", "size" });
        Task<Sh> wdT = Adb(id, new[] { "shell", "wm", "density" });
        await Task.WhenAll(wsT, wdT);
        Sh wsT2 = await wsT, wdT2 = await wdT;
        string physSize = RegexVal(wsT2.text, @"Physical size:\s*([0-9x]+)") ?? "";
        string corrSize = RegexVal(wsT2.text, @"Override size:\s*([0-9x]+)") ?? "";
        // A missing or unparsable physical density leaves physDpi at 0.
        int physDpi = 0; int.TryParse(RegexVal(wdT2.text, @"Physical density:\s*([0-9]+)") ?? "0", out physDpi);
        string corrDpi = RegexVal(wdT2.text, @"Override density:\s*([0-9]+)") ?? "";
        int corrDpiV = 0;
        // An override that fails to parse is treated as absent, so currentDpi falls back to
        // physDpi.
        if (corrDpi.Length > 0 && !int.TryParse(corrDpi, out corrDpiV)) corrDpi = "";
        // For example, Physical 1080x2400 with Override 720x1600 gives currentSize 720x1600 and
        // hadSizeOverride true.
        return new Dictionary<string, object> {
            { "physicalSize", physSize },
            { "currentSize", corrSize.Length > 0 ? corrSize : physSize },
            { "hadSizeOverride", corrSize.Length > 0 },
            { "physicalDpi", physDpi },
            { "currentDpi", corrDpi.Length > 0 ? corrDpiV : physDpi },
            { "hadDpiOverride", corrDpi.Length > 0 }
        };
    }
}
