/*
 * Checks startup end to end. The page is written to ui.html and shown, an update check runs on its
 * own and posts its result back to the page as a message, and a rescan reports the connected phone
 * with its name, link type and screen size.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[Collection("app")]
public class StartTests
{
    readonly App app;
    public StartTests(App app) { this.app = app; }

    [Fact]
    public void StartWritesThePageShowsItChecksForUpdatesAndRescanFindsTheDevice()
    {
        app.Device();
        string ui = File.ReadAllText(Path.Combine(app.DataDir, "ui.html"));
        Assert.Contains("chrome.webview.postMessage", ui);
        // Page() must end with the exact contents written to ui.html.
        Assert.EndsWith(ui, app.Page());
        Dictionary<string, object> update = null;
        // The update result arrives later as a posted message, so sent messages are polled up to
        // 100 times, 100 ms apart (about 10 s), for one whose cb is "update".
        for (int i = 0; i < 100 && update == null; i++, Thread.Sleep(100))
            update = app.Sent().Where(s => (string)s["type"] == "message")
                .Select(s => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject((string)s["data"]))
                .FirstOrDefault(m => (string)m["cb"] == "update");
        Assert.Equal(true, ((Dictionary<string, object>)update["result"])["hasUpdate"]);

        var scan = app.PostD("rescan");
        var dev = (Dictionary<string, object>)((object[])scan["devices"]).Single();
        Assert.Equal("STUB0001", dev["id"]);
        Assert.Equal("Pixel 7", dev["name"]);
        Assert.Equal("usb", dev["via"]);
        Assert.Equal("1080x2400", dev["currentSize"]);
        Assert.Equal("3.1", scan["version"]);
    }
}
