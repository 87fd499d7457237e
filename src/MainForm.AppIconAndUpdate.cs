/*
 * Fetches an app's launcher icon from a connected Android device over ADB and checks a remote
 * manifest for a newer build of this program, answering both as result dictionaries. The icon path
 * asks the package manager for the APK path, lists the APK's entries, keeps the best-ranked
 * ic_launcher PNG, streams its bytes out and caches them as a PNG under DataDir. Later requests
 * for the same package read the cache without calling ADB.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;

public partial class MainForm : Form
{
    // ADB 取应用图标：pm path -> unzip 列表挑启动器图标 -> exec-out 取字节落盘缓存
    private async Task<object> GetAppIcon(Dictionary<string, object> p)
    {
        string id = Ps(p, "id", "");
        string pkg = Ps(p, "pkg", "");
        if (id.Length == 0 || pkg.Length == 0) return Err("缺参数");
        // Limits the package name to word characters and dots before it is used in the cache file
        // name and in the adb shell commands.
        if (!Regex.IsMatch(pkg, @"^[\w.]+$")) return Err("包名无效");
        string dir = Path.Combine(DataDir, "app-icons");
        try { Directory.CreateDirectory(dir); } catch { }
        string cache = Path.Combine(dir, San(pkg) + ".png");
        // If the cached file cannot be turned into a result, the exception is swallowed and the
        // icon is fetched again from the device.
        if (File.Exists(cache))
        {
            try { return PngResult(cache); } catch { }
        }
        var pr = await Adb(id, "shell", "pm", "path", pkg);
        // 用行解析：挨行 Trim 再判 StartsWith("package:")
        string apk = "";
        foreach (var a in pr.text.Split('\n'))
        {
            string ln = a.Trim();
            if (ln.StartsWith("package:"))
            {
                // Skips the 8-character "package:" prefix, so "package:/data/app/x/base.apk" gives
                // "/data/app/x/base.apk"; the first non-empty path wins.
                apk = ln.Substring(8).Trim();
                if (apk.Length > 0) break;
            }
        }
        if (apk.Length == 0)
        {
            return new Dictionary<string, object>() { { "ok", false }, { "icon", false } };
        }
        // 列表里排名挑启动器 PNG
        var lsr = await Adb(id, "shell", "unzip", "-l", apk);
        // Lower rank from IconRank is better; because the comparison is strict, a tie keeps the
        // entry listed earlier.
        string best = null; int bestRank = int.MaxValue;
        foreach (var a in lsr.text.Split('\n'))
        {
            // Takes the PNG path at the end of each unzip listing line; lines that do not end in a
            // .png name are skipped.
            var m = Regex.Match(a, @"([\w./-]+\.png)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            if (m.Value.IndexOf("ic_launcher", StringComparison.OrdinalIgnoreCase) < 0) continue;
            string rel = m.Groups[1].Value;
            int rank = IconRank(rel);
            if (rank < bestRank) { bestRank = rank; best = rel; }
        }
        if (best == null)
        {
            return new Dictionary<string, object>() { { "ok", false }, { "icon", false } };
        }

        // exec-out 取字节（省一个中间文件）
        byte[] bytes = await AdbRaw(id, "exec-out", "unzip", "-p", apk, best);
        // A null result or fewer than 100 bytes counts as no icon, and nothing is written to the
        // cache.
        if (bytes == null || bytes.Length < 100)
        {
            return new Dictionary<string, object>() { { "ok", false }, { "icon", false } };
        }
        // A failed write is ignored; the following read then fails too, and the method answers
        // with no icon.
        try { File.WriteAllBytes(cache, bytes); } catch { }
        try { return PngResult(cache); } catch { }
        return new Dictionary<string, object>() { { "ok", false }, { "icon", false } };
    }

    private async Task<object> CheckUpdate()
    {
        string body;
        try
        {
            body = await Task.Run(() =>
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(UpdateUrl + "?v=" + AppVersionCode);
                // Both timeouts are 8000 ms, and setting Proxy to null makes the request skip any
                // system proxy.
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                req.Proxy = null; req.UserAgent = "shuiyue/" + AppVersion;
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            });
        }
        catch (Exception ex)
        {
            Log("检查更新失败：" + ex.Message);
            return new System.Collections.Generic.Dictionary<string, object>{{"ok", false}, {"error", "连不上更新服务器（" + ex.Message + "）"}, {"local", AppVersion}};
        }
        object parsed;
        // Only ArgumentException is caught; a body that parses to something other than an object
        // also ends up as null through the cast below.
        try { parsed = MainForm.Json.DeserializeObject(body); } catch (ArgumentException) { parsed = null; }
        var o = parsed as System.Collections.Generic.Dictionary<string, object>;
        if (o == null)
        {
            return new System.Collections.Generic.Dictionary<string, object>{{"ok", false}, {"error", "更新清单格式不对"}, {"local", AppVersion}};
        }
        // A missing or non-numeric versionCode becomes 0, which is not newer than any non-negative
        // local code.
        int remoteCode = 0; int.TryParse(MainForm.Ps(o, "versionCode", ""), out remoteCode);
        string sizeStr = MainForm.Ps(o, "size", "");
        long size = 0; long.TryParse(sizeStr, out size);
        var remote = new System.Collections.Generic.Dictionary<string, object>();
        remote.Add("versionName", MainForm.Ps(o, "versionName", ""));
        remote.Add("versionCode", remoteCode);
        remote.Add("notes", MainForm.Ps(o, "notes", ""));
        remote.Add("url", MainForm.Ps(o, "url", ""));
        remote.Add("size", size);
        remote.Add("published", MainForm.Ps(o, "published", ""));
        string forceRaw = MainForm.Ps(o, "force", "");
        // Only the spellings "True" and "true" turn force on; values such as "1" or "yes" give
        // false.
        remote.Add("force", (forceRaw == "True" || forceRaw == "true"));
        // The comparison is strict, so equal codes report no update.
        bool hasUpdate = remoteCode > AppVersionCode;
        Log("检查更新：本地 " + AppVersionCode + " 远端 " + remoteCode + (hasUpdate ? " → 有新版" : " → 已最新"));
        return new System.Collections.Generic.Dictionary<string, object>{{"ok", true}, {"local", AppVersion}, {"localCode", AppVersionCode}, {"hasUpdate", hasUpdate}, {"remote", remote}};
    }
}
