/*
 * Handles requests from the embedded web page for virtual displays, display-size templates,
 * third-party app lookup and launch, and small utilities such as opening links and showing about
 * info. Device work goes through Adb or Run, whose Sh results carry ok, text and exit code. Each
 * handler returns a dictionary that OnPayloadMessage serializes back to the page's __cb callback
 * along with the request id. Persistent state lives in JSON files under DataDir: recent names,
 * custom templates, a per-device virtual display record and a label-to-package apps cache. Any
 * read or write failure on these files is swallowed, so a missing or corrupt file behaves as
 * empty.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public partial class MainForm : Form {
    /// <summary>
    /// Shared by every read and write here. JavaScriptSerializer turns JSON objects into
    /// Dictionary&lt;string, object&gt; and arrays into an enumerable, which is why callers test
    /// for those shapes.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly object NameLock = new object();

    /// <summary>
    /// Result of one adb or engine call, with code -1 until a process exit code is set. The
    /// serializer writes the lowercase public fields, and Ok and Text are marked ScriptIgnore so
    /// the same values are not emitted twice.
    /// </summary>
    private class Sh {
        public bool ok;
        public string text = "";
        public string Error;
        public int code = -1;
        [ScriptIgnore] public bool Ok { get { return ok; } set { ok = value; } }
        [ScriptIgnore] public string Text { get { return text; } set { text = value; } }
    }

    private class WifiDev {
        public string ip;
        public string name;
        public string connAddr;
        public string pairAddr;
        public string serial = "";
    }


    /// <summary>
    /// Returns null when the file is absent or when reading or parsing fails, so callers cannot
    /// tell those cases apart.
    /// </summary>
    private object ReadJson(string file) {
        try {
            if (!File.Exists(file)) return null;
            return Json.DeserializeObject(File.ReadAllText(file));
        } catch { return null; }
    }

    /// <summary>
    /// Keeps up to 8 distinct entries, newest first. Example: the stored list [b,a,c] plus "a"
    /// becomes [a,b,a,c], and de-duplication keeps the first "a", giving [a,b,c].
    /// </summary>
    private void Remember(string name) {
        List<object> list = new List<object>();
        IEnumerable cur = ReadJson(RecentFile) as IEnumerable;
        if (cur != null) foreach (object o in cur) list.Add(o);
        list.Insert(0, name);
        List<object> uniq = new List<object>();
        foreach (object o in list) if (!uniq.Contains(o)) uniq.Add(o);
        WriteJson(RecentFile, uniq.Take(8).ToList());
    }

    /// <summary>
    /// Creates DataDir first so the first save works. Any failure is dropped silently, so callers
    /// never learn whether the data was saved.
    /// </summary>
    private void WriteJson(string file, object obj) {
        try { Directory.CreateDirectory(DataDir); File.WriteAllText(file, Json.Serialize(obj), Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Reads "(0x..., N)" pairs from dumpsys display and keeps each N in the range 0–64 once,
    /// sorted ascending. For example, "(0x1a2b, 3)" yields 3, and display 0 is kept whenever it is
    /// printed.
    /// </summary>
    private async Task<List<int>> ListDisplayIdsWithMain(string id) {
        List<int> ids = new List<int>();
        var r = await Adb("-s " + id + " shell dumpsys display");
        foreach (string raw in r.text.Split('\n')) {
            string l = raw.Trim();
            Match m = Regex.Match(l, @"\(\s*0x[0-9a-fA-F]+\s*,\s*(\d+)\s*\)");
            if (m.Success) { int v = int.Parse(m.Groups[1].Value); if (v >= 0 && v <= 64 && !ids.Contains(v)) ids.Add(v); }
        }
        ids.Sort();
        return ids;
    }

    /// <summary>
    /// Creates a virtual display through the engine and reports which display ids appeared on the
    /// device during the call.
    /// </summary>
    private async Task<object> VirtualDisplays(Dictionary<string, object> p) {
        string id = RequireDevice(p);
        if (id == null) return Err("请先选设备");
        string w = Ps(p, "w", "720"), h = Ps(p, "h", "1280"), dpi = Ps(p, "dpi", "240");
        int? W = Num(w), H = Num(h), DPI = Num(dpi);
        if (W == null || H == null || W <= 0 || H <= 0) return Err("虚拟屏尺寸填写不正确");
        if (DPI == null || DPI < 60 || DPI > 640) return Err("虚拟屏DPI 需在 60-640");
        // The scale shrinks anything larger than 1280x720 toward that pixel area and is clamped to
        // the range 0.25–1. Example: 1920x1080 gives sqrt(921600/2073600) ≈ 0.667, and 720x1280
        // gives exactly 1.
        double scale = Math.Max(0.25, Math.Min(1.0, Math.Sqrt(1280.0 * 720.0 / ((double)W * (double)H))));
        // The scale is formatted to two decimals, then trailing zeros and the dot are trimmed, so
        // 0.50 becomes "0.5". The suffix is left out at full scale.
        string name = "水月清影虚拟屏 " + W + "x" + H + "/" + DPI + (scale < 0.999 ? "@" + scale.ToString("0.00").TrimEnd('0').TrimEnd('.') : "");
        // Ids present before creation are recorded so that ids added afterwards can be flagged as
        // "mine".
        HashSet<int> before = new HashSet<int>(await ListDisplayIds(id));
        // The stream server is built before the run, but it is only started on success. Its Port
        // is reported in either case.
        JpegStreamServer stream = new JpegStreamServer(IconPool);
        // Passes the display name and a W x H / DPI create spec, with audio, control and playback
        // turned off.
        var r = await Run(engineDir, LooseArgs("--display-name", name, "--create-display:v0", W + "x" + H + "/" + DPI, "--display-max-fps:v0", "60", "--no-audio", "--no-control", "--no-playback", "--force-adb-forward"), id, 0, 12000);
        // On exit code 0, the settings are saved to vd-<id>.json. That per-device file is what
        // CleanupVirtualDisplays looks for.
        if (r.code == 0) {
            stream.Start();
            WriteJson(Path.Combine(DataDir, "vd-" + id + ".json"), new Dictionary<string, object>{{"name", name}, {"port", stream.Port}, {"w", W}, {"h", H}, {"dpi", DPI}, {"createdAt", DateTime.UtcNow.ToString("o")}});
        }
        List<int> after = await ListDisplayIds(id);
        List<Dictionary<string, object>> displays = new List<Dictionary<string, object>>();
        foreach (int n in after) displays.Add(new Dictionary<string, object>{{"id", (object)n}, {"name", (object)("虚拟屏 #" + n)}, {"mine", (object)!before.Contains(n)}});
        // On success, myId and id are 0; on failure, they are -1 and the message comes from
        // PickErr on the engine output.
        return new Dictionary<string, object>{{"ok", (object)(r.code == 0)}, {"created", (object)(r.code == 0)}, {"myId", (object)(r.code == 0 ? 0 : -1)}, {"id", (object)(r.code == 0 ? 0 : -1)}, {"name", (object)name}, {"port", (object)stream.Port}, {"listenCmd", (object)"localhost"}, {"displays", displays}, {"windows", new List<object>()}, {"message", (object)(r.code == 0 ? "已创建 " + name : PickErr(r.text))}};
    }

    /// <summary>
    /// Only deletes the per-device record file. "mine" is 1 when the file existed beforehand, and
    /// any delete error is ignored.
    /// </summary>
    private async Task<object> CleanupVirtualDisplays(Dictionary<string, object> p) {
        string id = RequireDevice(p);
        if (id == null) return Err("请先选设备");
        string file = Path.Combine(DataDir, "vd-" + id + ".json");
        bool removed = File.Exists(file);
        try { if (removed) File.Delete(file); } catch { }
        return new Dictionary<string, object>{{"ok", (object)true}, {"mine", (object)(removed ? 1 : 0)}, {"message", (object)(removed ? "已清理 1 个程序虚拟屏" : "未找到程序虚拟屏")}};
    }

    /// <summary>
    /// The five presets are fixed. Custom templates come from TemplatesFile and form an empty list
    /// when that file is missing.
    /// </summary>
    private object VdTemplates() {
        List<object> presets = new List<object>{
            new Dictionary<string, object>{{"name", "720P 轻量"}, {"size", "1280x720/240"}},
            new Dictionary<string, object>{{"name", "1080P 办公"}, {"size", "1920x1080/320"}},
            new Dictionary<string, object>{{"name", "2K 高清"}, {"size", "2560x1440/480"}},
            new Dictionary<string, object>{{"name", "720P 竖屏"}, {"size", "720x1280/240"}},
            new Dictionary<string, object>{{"name", "1080P 竖屏"}, {"size", "1080x1920/320"}}
        };
        IEnumerable cur = ReadJson(TemplatesFile) as IEnumerable;
        List<object> custom = new List<object>();
        if (cur != null) foreach (object o in cur) custom.Add(o);
        return new Dictionary<string, object>{{"ok", (object)true}, {"presets", presets}, {"custom", custom}};
    }

    private object VdTemplateSave(Dictionary<string, object> p) {
        string name = Ps(p, "name", "").Trim(), size = Ps(p, "size", "").Trim();
        if (name.Length == 0 || size.Length == 0) return Err("模板名称和分辨率都要填");
        // The size must be WxH with an optional /DPI, for example "1920x1080" or "1920x1080/320".
        // An uppercase X does not match.
        if (!Regex.IsMatch(size, @"^\d+x\d+(/\d+)?$")) return Err("尺寸格式要像 1920x1080/320");
        List<object> list = new List<object>();
        IEnumerable cur = ReadJson(TemplatesFile) as IEnumerable;
        if (cur != null) foreach (object o in cur) list.Add(o);
        // An entry with the same name is removed before the new one is appended, so saving over an
        // existing name moves it to the end.
        list.RemoveAll(delegate(object o){ Dictionary<string, object> d = o as Dictionary<string, object>; return d != null && Get(d, "name") == name; });
        list.Add(new Dictionary<string, object>{{"name", name}, {"size", size}});
        WriteJson(TemplatesFile, list);
        return new Dictionary<string, object>{{"ok", (object)true}, {"custom", list}};
    }

    private object VdTemplateDelete(Dictionary<string, object> p) {
        string name = Ps(p, "name", "").Trim();
        List<object> list = new List<object>();
        IEnumerable cur = ReadJson(TemplatesFile) as IEnumerable;
        if (cur != null) foreach (object o in cur) list.Add(o);
        // Removes entries by exact trimmed name. When nothing matches, the unchanged list is still
        // written back.
        list.RemoveAll(delegate(object o){ Dictionary<string, object> d = o as Dictionary<string, object>; return d != null && Get(d, "name") == name; });
        WriteJson(TemplatesFile, list);
        return new Dictionary<string, object>{{"ok", (object)true}, {"custom", list}};
    }

    private async Task<object> AppsList(Dictionary<string, object> p) {
        string id = RequireDevice(p);
        if (id == null) return Err("请先选设备");
        string pkg, label;
        // Ids that contain whitespace or end in ":5555" take the single-app resolution path. All
        // other ids get the full cached list further down.
        if (Regex.IsMatch(id, @"\s") || id.EndsWith(":5555")) {
            // Only ":5555" ids are passed with -s. For whitespace ids, adb is called without a
            // serial.
            string sub = id.EndsWith(":5555") ? " -s " + id : "";
            string target = pkg = label = null;
            // An explicit pkg takes priority; otherwise the "app" label drives the lookup.
            if (p.ContainsKey("pkg") && p["pkg"] != null) target = ((string)p["pkg"]).Trim();
            if (!string.IsNullOrEmpty(target))
                pkg = target;
            else
                label = Ps(p, "app", "");
            // When neither is given, a built-in default label and package pair is used.
            if (string.IsNullOrWhiteSpace(target) && string.IsNullOrWhiteSpace(label)) {
                label = "壁纸模拟器";
                pkg = "com.example.flutter_web_wallpaper";
            }
            if (string.IsNullOrEmpty(target)) {
                Dictionary<string, string> cache = LoadAppsCache();
                if (string.IsNullOrEmpty(label)) {
                    // When only the package is known, its label is found by searching the cache
                    // values; otherwise the package name itself becomes the label.
                    label = cache.Where(delegate(KeyValuePair<string, string> kv) { return kv.Value == pkg; }).Select(delegate(KeyValuePair<string, string> kv) { return kv.Key; }).FirstOrDefault() ?? pkg;
                } else {
                    // Label-to-package lookup tries the cache first, then three progressively
                    // wider device searches.
                    pkg = cache.ContainsKey(label) ? cache[label] : "";
                    if (string.IsNullOrEmpty(pkg)) {
                        Sh s = await Adb(sub + " shell cmd package list packages -3");
                        foreach (string l in (s.text ?? "").Split('\n')) {
                            string line = l.Trim();
                            if (!line.StartsWith("package:")) continue;
                            string c = line.Substring(8);
                            bool match;
                            // The label is used as a regex inside a group. If it is not a valid
                            // pattern, a case-insensitive substring test is used instead. For
                            // example, "wall" matches "com.x.wallpaper".
                            try { match = Regex.IsMatch(c, "(" + label + ")", RegexOptions.IgnoreCase); } catch { match = c.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0; }
                            if (match) { pkg = c; break; }
                        }
                        if (string.IsNullOrEmpty(pkg)) {
                            // Escapes regex metacharacters but turns * and ? into wildcards, and
                            // strips quotes so the pattern fits inside the single-quoted grep.
                            // Example: "a*b" becomes "a.*b".
                            string pat = label.Replace("\\", "\\\\").Replace(".", "\\.").Replace("*", ".*").Replace("?", ".").Replace("[", "\\[").Replace("(", "\\(").Replace(")", "\\)").Replace("|", "\\|").Replace("^", "\\^").Replace("+", "\\+").Replace("{", "\\{").Replace("}", "\\}").Replace("'", "").Replace("\"", "");
                            Sh g = await Adb(sub + " shell \"cmd package list packages -3 | grep -Ei 'package:(" + pat + ")'\"");
                            string first = g.text.Split('\n').Select(delegate(string l){ return l.Trim(); }).Where(delegate(string l){ return l.StartsWith("package:"); }).Select(delegate(string l){ return l.Substring(8); }).FirstOrDefault();
                            // The first grep hit wins. Otherwise, the "Package [name]" lines from
                            // dumpsys are scanned, and the bracketed name is taken from the first
                            // line that matches.
                            if (!string.IsNullOrEmpty(first)) pkg = first; else { Sh d = await Adb(sub + " shell dumpsys package packages"); foreach (string l in (d.text ?? "").Split('\n')) { string line = l.Trim(); if (!line.StartsWith("Package [")) continue; bool match; try { match = Regex.IsMatch(line, "(" + label + ")", RegexOptions.IgnoreCase); } catch { match = line.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0; } if (match) { pkg = Regex.Match(line, @"\[(.+?)\]").Groups[1].Value; break; } } }
                        }
                        // When every search fails, the label itself is used as the package.
                        if (string.IsNullOrEmpty(pkg)) pkg = label;
                    }
                }
            }
            // Reached with an explicit pkg: takes the first listed package that starts with pkg,
            // so a longer name sharing that prefix can be chosen.
            if (string.IsNullOrEmpty(label)) { Sh gl = await Adb(sub + " shell cmd package list packages -3"); label = ((gl.text ?? "").Split('\n').Select(delegate(string l){ return l.TrimStart(); }).Where(delegate(string l){ return l.StartsWith("package:" + pkg); }).Select(delegate(string l){ return l.Substring(8); }).FirstOrDefault()); }
            if (string.IsNullOrEmpty(label)) {
                label = pkg;
            }
            // Only lookups done without an explicit pkg are cached, as label -> package, and
            // returned as a one-app list.
            if (string.IsNullOrEmpty(target)) {
                Dictionary<string, string> cache = LoadAppsCache();
                cache.Remove("total");
                cache[label] = pkg;
                SaveAppsCache(cache);
                return new Dictionary<string, object>{{"ok", (object)true}, {"pkg", (object)pkg ?? ""}, {"label", (object)label ?? ""}, {"apps", (object)new List<object>{ new Dictionary<string, object>{{"pkg", (object)pkg}, {"label", (object)label}} }}};
            }
            // The package is placed in a device path only if it consists of letters, digits, _ and
            // dot. Otherwise an empty Sh, whose ok is false, skips the icon lookup.
            Sh icon = Regex.IsMatch(pkg, @"^[A-Za-z0-9_.]+$") ? await Adb(sub + " shell ls \"/data/data/" + pkg + "/files/app_data/\"") : new Sh();
            string iconPath = null;
            // Takes the first .png file listed in the app's app_data folder.
            if (icon.ok) { string first = (icon.text ?? "").Split('\n').Select(delegate(string l){ return l.Trim(); }).Where(delegate(string l){ return l.EndsWith(".png", StringComparison.OrdinalIgnoreCase); }).FirstOrDefault(); if (!string.IsNullOrEmpty(first)) iconPath = "/data/data/" + pkg + "/files/app_data/" + first; }
            if (!string.IsNullOrEmpty(iconPath)) {
                // Asks for the icon bytes to be redirected into __appicon.png under LogsDir, and
                // returns that path.
                await Adb(sub + " shell cat \"" + iconPath + "\" > " + Q(LogsDir + "/__appicon.png"));
                return new Dictionary<string, object>{{"ok", (object)true}, {"pkg", (object)pkg ?? ""}, {"label", (object)label ?? ""}, {"icon", (object)LogsDir + "/__appicon.png"}};
            }
            return new Dictionary<string, object>{{"ok", (object)true}, {"pkg", (object)pkg ?? ""}, {"label", (object)label ?? ""}};
        }
        // Full-list path: builds per-package display specs, then resolves placeholder labels in
        // the cache.
        List<object> dumpspecs = new List<object>();
        Dictionary<string, string> cache2 = LoadAppsCache();
        cache2.Remove("total");
        {
            string touseWifi = id;
            if (touseWifi != null) { while (touseWifi.EndsWith(":5555")) touseWifi = touseWifi.Substring(0, touseWifi.Length - 5); }
            string filter = p.ContainsKey("app") && p["app"] != null ? ((string)p["app"]).Trim() : "";
            HashSet<int> TaskDisplayFilter = new HashSet<int>();
            // Collects display ids from activity dump lines such as "mDisplayId=2" or "Display id:
            // 2".
            foreach (string l in (await Adb("-s " + id + " shell dumpsys activity activities")).text.Split('\n')) { Match m = Regex.Match(l.Trim(), @"(?:mDisplayId|Display id)\s*[=:]\s*(\d+)", RegexOptions.IgnoreCase); if (m.Success) TaskDisplayFilter.Add(int.Parse(m.Groups[1].Value)); }
            Sh sh = await Adb("-s " + id + " shell cmd package list packages -3 -f");
            List<KeyValuePair<string, string>> raw = new List<KeyValuePair<string, string>>();
            foreach (string l in (sh.text ?? "").Split('\n')) {
                string line = l.Trim();
                if (!line.StartsWith("package:") && !line.StartsWith("Package [")) continue;
                // Both values are the text after the first eight characters, which drops
                // "package:" but only part of the "Package [" prefix.
                string c = line.Substring(8); string pk = line.Substring(8);
                if (!string.IsNullOrEmpty(filter)) {
                    // The filter is a regex with the same substring fallback as the label search.
                    bool match; try { match = Regex.IsMatch(pk, "(" + filter + ")", RegexOptions.IgnoreCase); } catch { match = pk.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0; }
                    if (!match) continue;
                }
                raw.Add(new KeyValuePair<string, string>(c, pk));
            }
            foreach (KeyValuePair<string, string> it in raw) {
                // A spec is added only when the listed text is a cache key. "mine" is the first id
                // in HashSet enumeration order, which is not necessarily the smallest.
                if (!string.IsNullOrEmpty(touseWifi) && cache2.ContainsKey(it.Value)) {
                    int mine = 0; foreach (int t in TaskDisplayFilter) { mine = t; break; }
                    var spec = new Dictionary<string, object>();
                    spec.Add("pkg", it.Value);
                    spec.Add("label", cache2[it.Value]);
                    spec.Add("tag", "pkg");
                    spec.Add("mine", mine);
                    spec.Add("multiDisplay", true);
                    dumpspecs.Add(spec);
                }
            }
        }
        // Iterating over a copy lets the loop below add keys to cache2 without breaking the
        // enumeration.
        Dictionary<string, string> raw2 = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> kv in cache2) {
            if (kv.Key != "total") raw2[kv.Key] = kv.Value;
        }
        HashSet<string> unresolved = new HashSet<string>();
        foreach (KeyValuePair<string, string> dumpspec in raw2) {
            string appPkg = dumpspec.Value;
            string appLabel = dumpspec.Key;
            if (string.IsNullOrEmpty(appPkg) || string.IsNullOrEmpty(appLabel)) continue;
            // Only placeholder entries, whose label equals their package, are resolved. The real
            // label is added as a new key, and the placeholder entry stays.
            if (appLabel != appPkg) continue;
            if (unresolved.Contains(appPkg)) continue;
            string realLabel = await ResolveActivity(id, appPkg);
            if (string.IsNullOrEmpty(realLabel)) {
                unresolved.Add(appPkg);
                continue;
            }
            if (!cache2.ContainsKey(realLabel)) cache2[realLabel] = appPkg;
        }
        SaveAppsCache(cache2);
        // Clears the in-memory label caches so they are rebuilt from the saved file.
        labelCache = null;
        labelCacheMap = null;
        List<object> apps = new List<object>();
        // Every cache entry is listed, so one package can appear under both its placeholder key
        // and its resolved label.
        foreach (var app in cache2) {
            if (app.Key == "total") continue;
            var entry = new Dictionary<string, object>();
            entry["pkg"] = app.Value;
            entry["label"] = app.Key;
            entry["installed"] = true;
            apps.Add(entry);
        }
        int current = await CurrentVirtualDisplay(id);
        return new Dictionary<string, object>{{"ok", true}, {"pkg", ""}, {"label", ""}, {"apps", apps}, {"virtual", new List<object>() }, {"dumpspecs", dumpspecs}, {"currentDisplay", current}, {"supportedVirtualDisplaySystems", new List<object>() }};
    }


    /// <summary>
    /// Map of label -&gt; package. Empty keys, null values and "total" are skipped, values are
    /// converted to strings, and a missing file gives an empty map.
    /// </summary>
    private Dictionary<string, string> LoadAppsCache() {
        Dictionary<string, string> d = new Dictionary<string, string>();
        Dictionary<string, object> raw = ReadJson(AppsCacheFile) as Dictionary<string, object>;
        if (raw != null) {
            foreach (var kv in raw) if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null && kv.Key != "total") d[kv.Key] = Convert.ToString(kv.Value);
        }
        return d;
    }

    /// <summary>
    /// Copies the map into object values for the serializer. Failures are ignored.
    /// </summary>
    private void SaveAppsCache(Dictionary<string, string> d) {
        try {
            Dictionary<string, object> o = new Dictionary<string, object>();
            foreach (var kv in d) o[kv.Key] = kv.Value;
            WriteJson(AppsCacheFile, o);
        } catch { }
    }

    private async Task<object> LaunchApp(Dictionary<string, object> p) {
        string id = RequireDevice(p), pkg = Ps(p, "pkg", ""), app = Ps(p, "app", ""), displayRaw = Ps(p, "virtualDisplayId", "").Trim();
        // An empty id gives -1, and non-numeric text gives int.MinValue. Both are negative, so
        // neither adds a --display flag.
        int virtualDisplayId = displayRaw.Length == 0 ? -1 : Num(displayRaw) ?? int.MinValue;
        if (id == null) return Err("请先选设备");
        // Example: display "2" and pkg "com.x" give "shell am start --display 2 com.x". The pkg
        // text is passed through unchanged.
        var a = await Adb((id.EndsWith(":5555") ? "-s " + id + " " : "") + "shell am start" + (virtualDisplayId >= 0 ? " --display " + virtualDisplayId : "") + " " + pkg);
        return new Dictionary<string, object>{{"ok", (object)err0(a)}, {"message", (object)("正在启动 " + app)}, {"detail", (object)a}};
    }

    /// <summary>
    /// Empty or non-numeric property output yields 0.
    /// </summary>
    private async Task<int> CurrentVirtualDisplayFromProp(string id) {
        var r = await Adb((id.EndsWith(":5555") ? "-s " + id + " " : "") + "shell getprop ro.vimi.displayid");
        int n;
        return int.TryParse((r.text ?? "").Trim(), out n) ? n : 0;
    }

    /// <summary>
    /// Returns the file as a base64 data URL. A missing file throws to the caller.
    /// </summary>
    private static object PngResult(string path) {
        byte[] bytes = File.ReadAllBytes(path);
        return new Dictionary<string, object>{{"ok", (object)true}, {"png", (object)("data:image/png;base64," + Convert.ToBase64String(bytes))}};
    }

    /// <summary>
    /// A lower number means a preferred density. Because "xxxhdpi" contains "xxhdpi", and "xxhdpi"
    /// contains "xhdpi" and "hdpi", the longer names must be tested first. Example:
    /// "mipmap-xxhdpi/ic.png" gives 1, and "mipmap-xxxhdpi" gives 5.
    /// </summary>
    private static int IconRank(string f) {
        string lower = f.ToLowerInvariant();
        if (lower.Contains("xxxhdpi")) return 5;
        else if (lower.Contains("xxhdpi")) return 1;
        else if (lower.Contains("xhdpi")) return 2;
        else if (lower.Contains("hdpi")) return 3;
        else if (lower.Contains("mdpi")) return 4;
        else if (lower.Contains("drawable")) return 6;
        else return 7;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_'. On Windows, "a/b:c"
    /// becomes "a_b_c".
    /// </summary>
    private static string San(string s) {
        char[] bad = Path.GetInvalidFileNameChars();
        return new string(s.Select(delegate(char c){ return bad.Contains(c) ? '_' : c; }).ToArray());
    }

    private object OpenUrl(Dictionary<string, object> p) {
        string url = Ps(p, "url", "");
        // Only http and https links are opened, through the shell. Other text is ignored but still
        // reported as ok.
        if (url.StartsWith("https://") || url.StartsWith("http://")) {
            try {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            } catch (Exception ex) {
                return Err("打开失败：" + ex.Message);
            }
        }
        return new Dictionary<string, object> { { "ok", true } };
    }

    /// <summary>
    /// "engine" is an empty string when engineDir is null.
    /// </summary>
    private object About() {
        return new Dictionary<string, object> {
            { "ok", true },
            { "app", "水月清影" },
            { "version", AppVersion },
            { "versionCode", AppVersionCode },
            { "engine", engineDir ?? "" },
            { "license", "GPL-3.0" },
            { "dir", AppDir() }
        };
    }


    /// <summary>打赏二维码图：存到桌面。</summary>
    private object SaveRewardQr() {
        // The image must sit in the app folder. The copy overwrites an existing file of the same
        // name on the desktop.
        string path = Path.Combine(AppDir(), "alipay_reward_qr.png");
        if (!File.Exists(path))
            return Err("打赏二维码图片缺失（alipay_reward_qr.png）");
        try {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string dest = Path.Combine(desktop, "水月清影-打赏二维码.png");
            File.Copy(path, dest, true);
            return new Dictionary<string, object> {
                { "ok", true },
                { "path", dest }
            };
        } catch (Exception ex) {
            return Err("保存失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Initialization starts once the form is first shown.
    /// </summary>
    private async void Form_Shown(object sender, EventArgs e) {
        await Init();
    }

    /// <summary>
    /// DataDir doubles as the WebView2 user data folder, so it is created before the environment.
    /// </summary>
    private async Task InitWithIndexPage() {
        Directory.CreateDirectory(DataDir);
        try {
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, DataDir, null);
            await wv.EnsureCoreWebView2Async(env);

            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Page messages arrive through OnMessage after the page loads from the app folder as a
            // file URI.
            wv.CoreWebView2.WebMessageReceived += OnMessage;
            wv.CoreWebView2.Navigate(new Uri(Path.Combine(AppDir(), "index.html")).AbsoluteUri);
        } catch (Exception ex) {
            Log("界面初始化失败: " + ex.Message);
            // A missing WebView2 runtime gets its own notice; any other failure shows the raw
            // error.
            if (IsWebView2Missing(ex)) ShowWebView2Missing();
            else MessageBox.Show("界面初始化失败：\n\n" + ex.Message, "水月清影", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Expects {id, action, payload}. Each failure before dispatch is logged and ends the handler
    /// without replying.
    /// </summary>
    private async void OnPayloadMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        string json;
        try {
            json = e.WebMessageAsJson;
        } catch (Exception ex) {
            Log("取消息失败: " + ex.Message);
            return;
        }
        Dictionary<string, object> dict;
        try {
            dict = Json.DeserializeObject(json) as Dictionary<string, object>;
        } catch (Exception ex) {
            // The raw JSON in the log is cut to 200 characters.
            Log("解析失败: " + ex.Message + " / " + (json.Length > 200 ? json.Substring(0, 200) : json));
            return;
        }
        if (dict == null) { Log("解析结果为空: " + json); return; }
        string id = Get(dict, "id");
        string action = Get(dict, "action");
        Log("recv " + action + " id=" + id);
        // A missing payload becomes an empty dictionary. A non-object payload becomes null and is
        // replaced when passed to Dispatch.
        Dictionary<string, object> payload = dict.ContainsKey("payload") ? (dict["payload"] as Dictionary<string, object>) : new Dictionary<string, object>();
        // 页面的报错：记到日志
        if (action == "__jserror") {
            Log("JS错误: " + Get(payload, "msg") + " @行" + Get(payload, "line"));
            return;
        }

        object result;
        try {
            // Any exception from a handler becomes {ok:false, error}, so the page still receives a
            // reply.
            result = await Dispatch(action, payload ?? new Dictionary<string, object>());
        } catch (Exception ex) {
            Log("dispatch error " + action + ": " + ex.Message);
            result = new Dictionary<string, object>{{ "ok", false }, { "error", ex.Message }};
        }
        // The callback runs only if the page defined window.__cb. Serializing the id keeps it a
        // valid JS literal, even when it is null.
        string js = "window.__cb && window.__cb(" + Json.Serialize(id) + "," + Json.Serialize(result) + ");";
        // The script call is not awaited, so only errors thrown synchronously are logged.
        try { wv.CoreWebView2.ExecuteScriptAsync(js); } catch (Exception ex) { Log("exec error " + ex.Message); }
    }
}
