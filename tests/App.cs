using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The built program, started once under the stand-ins as README's start command does, and
/// reached the way its page reaches it: messages posted to the WebView2 stand-in, replies polled.
/// </summary>
public sealed class App : IDisposable
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public readonly string Root, Temp, DataDir, DeviceState, UpdateDir, Desktop, Opened;
    readonly string page;
    readonly Process app, updates;

    public App()
    {
        Root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "ScreenZoom.csproj"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
        // A GUID in the name gives each run its own folder, so data left by earlier runs is never
        // read.
        Temp = Path.Combine(Path.GetTempPath(), "screenzoom-tests-" + Guid.NewGuid().ToString("N"));
        // The program's files land under XDG_DATA_HOME; the tests read and delete them here, for
        // example last-scale.json and vd-STUB0001.json.
        DataDir = Path.Combine(Temp, "data", "投屏工作台");
        DeviceState = Path.Combine(Temp, "device.json");
        UpdateDir = Path.Combine(Temp, "updates");
        Desktop = Path.Combine(Temp, "desktop");
        Opened = Path.Combine(Temp, "opened.txt");
        Directory.CreateDirectory(UpdateDir);
        Directory.CreateDirectory(Desktop);
        // The feed has to exist before the update server and the program start, so the first check
        // already finds version 3.
        SetUpdate(3);

        int webPort = FreePort(), updatePort = FreePort();
        page = "http://127.0.0.1:" + webPort;
        var env = new Dictionary<string, string> {
            { "XDG_DATA_HOME", Path.Combine(Temp, "data") }, { "XDG_DESKTOP_DIR", Desktop },
            { "STUB_DEVICE_STATE", DeviceState }, { "STUB_OPENED_URLS", Opened },
            { "WEBVIEW2_STUB_PORT", webPort.ToString() },
            { "SCREENZOOM_UPDATE_URL", "http://127.0.0.1:" + updatePort + "/update.json" },
            { "PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH") },
        };
        updates = Start("python3", "-m http.server " + updatePort + " --bind 127.0.0.1 --directory " + UpdateDir, env);
        app = Start("mono", Path.Combine(Root, "bin", "Debug", "net48", "ScreenZoom.exe"), env);
        // Waits up to 600 × 100 ms = 60 s for the program's own page.
        for (int i = 0; i < 600 && !Served(); i++) Thread.Sleep(100);
        if (!Served()) throw new InvalidOperationException("the program did not show its page:\n" + log);
    }

    /// <summary>
    /// A field initializer runs before the constructor body, so this builder already exists when
    /// Start attaches the output handlers.
    /// </summary>
    readonly StringBuilder log = new StringBuilder();

    Process Start(string exe, string args, Dictionary<string, string> env)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var p = Process.Start(psi);
        // The handlers run on pool threads, so the lock keeps the two streams from writing into
        // the builder at once.
        p.OutputDataReceived += (o, e) => { lock (log) log.AppendLine(e.Data); };
        p.ErrorDataReceived += (o, e) => { lock (log) log.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    bool Served() { try { return Page().Contains("chrome.webview.postMessage(JSON.stringify(msg))"); } catch (WebException) { return false; } }

    public string Page() { using (var w = new WebClient { Encoding = Encoding.UTF8 }) return w.DownloadString(page + "/"); }

    /// <summary>Everything the program has posted to the page so far.</summary>
    public List<Dictionary<string, object>> Sent(int since = 0)
    {
        using (var w = new WebClient { Encoding = Encoding.UTF8 })
            return ((object[])Json.DeserializeObject(w.DownloadString(page + "/poll?since=" + since))).Cast<Dictionary<string, object>>().ToList();
    }

    /// <summary>Posts {action, cb, ...fields} as the page does and waits for the reply to that cb.</summary>
    public object Post(string action, params string[] fields)
    {
        // Counting before posting means the reply cannot fall before since. After the constructor,
        // the navigate entry exists, so this count is at least 1 and the poll does not wait.
        int since = Sent().Count;
        // The GUID makes each cb unique, so a reply to an earlier post of the same action is never
        // taken for this one.
        var msg = new Dictionary<string, object> { { "action", action }, { "cb", action + ":" + Guid.NewGuid().ToString("N") } };
        // Fields go in as name/value pairs; an odd trailing name is dropped.
        for (int i = 0; i + 1 < fields.Length; i += 2) msg[fields[i]] = fields[i + 1];
        // Serializing twice makes the body a JSON string that holds the message text, which is
        // what the page's postMessage(JSON.stringify(msg)) produces.
        using (var w = new WebClient { Encoding = Encoding.UTF8 }) w.UploadString(page + "/post", Json.Serialize(Json.Serialize(msg)));
        // Each Sent call may block for 25 s, so the loop can run past the 90 s deadline by up to
        // that much.
        var end = DateTime.Now.AddSeconds(90);
        while (DateTime.Now < end) {
            foreach (var item in Sent(since)) {
                // Seq is 1-based, so using the last seq as since makes the next poll start after
                // that item.
                since = (int)item["seq"];
                // Navigate and script entries are skipped; only message entries can carry a reply.
                if ((string)item["type"] != "message") continue;
                var reply = (Dictionary<string, object>)Json.DeserializeObject((string)item["data"]);
                if ((string)reply["cb"] == (string)msg["cb"]) return reply["result"];
            }
        }
        throw new TimeoutException(action);
    }

    public Dictionary<string, object> PostD(string action, params string[] fields) { return (Dictionary<string, object>)Post(action, fields); }

    /// <summary>A fresh stand-in phone, with these keys of its state set (JSON).</summary>
    public void Device(string json = "{}") { File.WriteAllText(DeviceState, json); }

    public Dictionary<string, object> State()
    {
        Adb("devices");
        return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(DeviceState));
    }

    /// <summary>The stand-in adb, run directly to look at or change the phone as a test step.</summary>
    public string Adb(string args)
    {
        // Runs the adb from the build's engine folder, passing only the device-state variable on
        // top of the inherited environment.
        var psi = new ProcessStartInfo(Path.Combine(Root, "bin", "Debug", "net48", "engine", "adb.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["STUB_DEVICE_STATE"] = DeviceState;
        using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
    }

    public void SetUpdate(int versionCode)
    {
        // The feed gives versionName "0.N.0" for versionCode N, and size and force as strings.
        File.WriteAllText(Path.Combine(UpdateDir, "update.json"), "{\"versionName\":\"0." + versionCode + ".0\",\"versionCode\":" + versionCode + ",\"url\":\"http://127.0.0.1/ScreenZoom.zip\",\"size\":\"1024\",\"force\":\"true\"}");
    }

    public void Forget(params string[] files) { foreach (var f in files) File.Delete(Path.Combine(DataDir, f)); }

    public void Dispose()
    {
        // Asks the program to close its windows before both processes are killed. Each step
        // swallows its own failure, so cleanup always continues.
        try { Post("windows_close"); } catch (Exception) { }
        foreach (var p in new[] { app, updates }) { try { p.Kill(); } catch (Exception) { } }
        try { Directory.Delete(Temp, true); } catch (Exception) { }
    }
}

/// <summary>
/// This name must match [Collection("app")] on the test classes for them to share one App.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<App> { }
