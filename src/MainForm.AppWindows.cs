/*
 * Handlers that drive an Android device through adb shell commands and return result dictionaries.
 * ListApps parses package listings and marks system packages. It resolves a launch activity only
 * for non-system packages missing from a persisted cache, at most six lookups at a time, then
 * saves the cache. RemoveDisplays and CurrentVirtualDisplay both build on ListDisplayIds.
 * WinCreate launches an app on the highest listed display, or calls Start to create a new display
 * when there is none or the launch fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public partial class MainForm : Form {
    /// <summary>
    /// Tries to remove every listed display id and reports success and cleaned output for each one,
    /// instead of stopping at the first failure.
    /// </summary>
    private async Task<object> RemoveDisplays(Dictionary<string,object> p) {
        string id = Ps(p, "id", ""); if (id.Length == 0) return Err("先选设备");
        var ids = await ListDisplayIds(id);
        var removed = new List<object>();
        foreach (var did in ids) {
            Sh r = await Adb(id, "shell", "display", "remove", did.ToString());
            removed.Add(new Dictionary<string,object>{{"id",did}, {"ok",r.ok}, {"text", Clean(r.text)}});
        }
        return new Dictionary<string,object>{{"ok",true},{"removed",removed}};
    }
    private async Task<object> ListApps(Dictionary<string,object> p) {
        string id = Ps(p, "id", ""); if (id.Length == 0) return Err("先选设备");
        Sh a = await Adb(id, "shell", "pm", "list", "packages", "-f");
        var raw = new List<string>();
        foreach (string line in a.text.Split('\n')) {
            string l = line.Trim();
            if (!l.StartsWith("package:")) continue;
            // Lines from `pm list packages -f` have the form package:<path>=<name>. Taking the
            // text after the last '=' turns "package:/data/app/x/base.apk=com.example" into
            // "com.example".
            int idx = l.LastIndexOf('=');
            if (idx < 0) continue;
            string pkg = l.Substring(idx+1).Trim();
            if (pkg.Length > 0) raw.Add(pkg);
        }
        raw = raw.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var sysPkgs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Sh s = await Adb(id, "shell", "pm", "list", "packages", "-s");
        foreach (string line in s.text.Split('\n')) {
            string l = line.Trim();
            if (l.StartsWith("package:")) {
                // Skips the 8-character "package:" prefix.
                string pkg = l.Substring(8).Trim();
                if (pkg.Length > 0) sysPkgs.Add(pkg);
            }
        }
        var cache = LoadAppsCache();
        // System packages are never resolved here, so their activity comes only from an existing
        // cache entry or is empty.
        var fresh = raw.Where(x => !sysPkgs.Contains(x) && !cache.ContainsKey(x)).ToList();
        if (fresh.Count > 0) {
            // The semaphore caps concurrent adb lookups at six. The lock is needed because tasks
            // write the shared cache from thread-pool threads. An empty result is cached too, so
            // that package is not retried on later calls.
            var sem = new SemaphoreSlim(6);
            Task[] tasks = fresh.Select(pkg => Task.Run(async () => {
                string useAct = "";
                await sem.WaitAsync();
                try {
                    useAct = await ResolveActivity(id, pkg);
                } finally { sem.Release(); }
                lock (cache) cache[pkg] = useAct;
            })).ToArray();
            await Task.WhenAll(tasks);
            SaveAppsCache(cache);
        }
        var items = raw.Select(pkg => (object)new Dictionary<string,object>{
            {"pkg",pkg},
            {"activity", cache.ContainsKey(pkg) ? cache[pkg] : ""},
            {"sys", sysPkgs.Contains(pkg)}
        }).ToList();
        return new Dictionary<string,object>{{"ok",true},{"apps",items},{"total",raw.Count},{"fresh",fresh.Count}};
    }
    private async Task<int> CurrentVirtualDisplay(string id) {
        var ids = await ListDisplayIds(id);
        // Returns the highest display id as the current virtual display, or 0 when none is listed,
        // which WinCreate treats as no display.
        return ids.Count > 0 ? ids.Max() : 0;
    }
    private async Task<string> ResolveActivity(string id, string pkg) {
        Sh a = await Adb(id, "shell", "pm", "resolve-activity", "--brief", pkg);
        // Matches "package/class" and keeps only the "/class" part. For example, "com.a/.Main"
        // yields "/.Main", which WinCreate appends to the package name.
        var m = Regex.Match(a.text, @"([A-Za-z0-9_.]+)(/[A-Za-z0-9_.]+)");
        return m.Success ? m.Groups[2].Value : "";
    }
    private async Task<object> WinCreate(string dir, Dictionary<string,object> p) {
        string id = Ps(p, "id", ""), pkg = Ps(p, "pkg", ""), activity = Ps(p, "activity", "");
        string size = Ps(p, "size", "1920x1080/320");
        if (id.Length == 0) return Err("先选设备");
        if (pkg.Length == 0) return Err("缺包名");
        int disp = await CurrentVirtualDisplay(id);
        if (disp != 0) {
            // With an empty activity, act equals pkg, so the direct launch is skipped and a new
            // display is created through Start.
            string act = pkg + activity;
            if (act != pkg && act.Length > 0) {
                Sh r0 = await Adb(id, "shell", "am", "start", "--display-id="+disp, "-n", act);
                // The command output is also checked for "Unknown option" and "Error" before
                // treating the launch as a success. created=false tells the caller an existing
                // display was reused.
                if (r0.ok && r0.text.IndexOf("Unknown option", StringComparison.OrdinalIgnoreCase) < 0 && r0.text.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0)
                    return new Dictionary<string,object>{{"ok",true},{"displayId",disp},{"created",false}};
            }
        }
        var r = await Start(new Dictionary<string, object> {
            {"id", id}, {"size", size}, {"app", pkg}, {"bitrate", "12M"}
        });
        var d = r as Dictionary<string, object>;
        object dv;
        if (d == null || !d.TryGetValue("displayId", out dv))
            return new Dictionary<string,object>{{"ok",false},{"error","虚拟屏没起来：窗口启动失败"}};
        int dispId;
        // A displayId that is missing, non-numeric or not positive counts as failure.
        if (!int.TryParse(Convert.ToString(dv), out dispId) || dispId <= 0)
            return new Dictionary<string,object>{{"ok",false},{"error","虚拟屏没起来：没检测到新显示器"}};
        return new Dictionary<string,object>{{"ok",true},{"displayId",dispId},{"created",true}};
    }
}
