/*
 * Exercises the shell-side actions of the shared App fixture by posting a named action with
 * key-value arguments and checking the dictionary that comes back: the installed-app list, app
 * icons, the update check, the about data, opening URLs and saving the reward picture. All tests
 * in the "app" collection share one App instance. Tests that need a phone call app.Device() first
 * and clear cached files with Forget, so results don't depend on earlier tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[Collection("app")]
public class ShellTests
{
    readonly App app;
    public ShellTests(App app) { this.app = app; }

    [Fact]
    public void AppsListGivesPackagesWithLaunchActivitiesAndResolvesEachOnce()
    {
        app.Device();
        app.Forget("apps-cache.json");
        var r = app.PostD("apps_list", "id", "STUB0001");
        var apps = ((object[])r["apps"]).Cast<Dictionary<string, object>>().ToDictionary(a => (string)a["pkg"]);
        // Four packages are listed. Only three of them need their launch activity resolved, which
        // is why "fresh" is 3 further down.
        Assert.Equal(4, apps.Count);
        Assert.Equal(true, apps["com.android.settings"]["sys"]);
        Assert.Equal("", apps["com.android.settings"]["activity"]);
        Assert.Equal("/.MainActivity", apps["com.example.notes"]["activity"]);
        Assert.Equal("", apps["com.example.sync"]["activity"]);
        // The cache was forgotten above, so this call resolves three activities. The repeat call
        // on the next line gets 0 fresh because the results now come from apps-cache.json.
        Assert.Equal(3, r["fresh"]);
        Assert.Equal(0, app.PostD("apps_list", "id", "STUB0001")["fresh"]);
    }

    [Fact]
    public void AppIconTakesTheBestRankedLauncherIconAndCachesIt()
    {
        app.Device();
        app.Forget("app-icons/com.example.player.png");
        var r = app.PostD("app_icon", "id", "STUB0001", "pkg", "com.example.player");
        // The icon comes back as a data URL, so the fixed prefix is cut off before base64
        // decoding.
        byte[] png = Convert.FromBase64String(((string)r["png"]).Substring("data:image/png;base64,".Length));
        // In a PNG, bytes 16–19 hold the big-endian width, so byte 19 equal to 144 means a
        // 144-pixel-wide image.
        Assert.Equal(144, png[19]);   // the xxhdpi icon, though an xxxhdpi one is listed before it
        Assert.True(File.Exists(Path.Combine(app.DataDir, "app-icons", "com.example.player.png")));

        // This package was listed above with an empty activity, and asking for its icon gives ok
        // false.
        Assert.Equal(false, app.PostD("app_icon", "id", "STUB0001", "pkg", "com.example.sync")["ok"]);
        // A package name containing shell characters is refused with the invalid-name error text.
        Assert.Equal("包名无效", app.PostD("app_icon", "id", "STUB0001", "pkg", "x; rm -rf /")["error"]);
    }

    [Fact]
    public void CheckUpdateComparesVersionCodesAndReportsAnUnreachableServer()
    {
        // Remote version code 3 counts as newer and 2 does not, so the installed code is at least
        // 2 and below 3.
        app.SetUpdate(3);
        var r = app.PostD("check_update");
        Assert.Equal(true, r["hasUpdate"]);
        Assert.Equal(true, ((Dictionary<string, object>)r["remote"])["force"]);
        app.SetUpdate(2);
        Assert.Equal(false, app.PostD("check_update")["hasUpdate"]);

        File.Delete(Path.Combine(app.UpdateDir, "update.json"));
        var down = app.PostD("check_update");
        Assert.Equal(false, down["ok"]);
        Assert.StartsWith("连不上更新服务器", (string)down["error"]);
        app.SetUpdate(3);
    }

    [Fact]
    public void AboutNamesTheVersionAndEngine()
    {
        var r = app.PostD("about");
        Assert.Equal("0.1.1", r["version"]);
        Assert.EndsWith("engine", (string)r["engine"]);
    }

    [Fact]
    public void OpenUrlHandsOnlyHttpAddressesToTheBrowser()
    {
        // The marker is removed first, so its existence afterwards proves that an opener was
        // called.
        File.Delete(app.Opened);
        // A file: URL still answers ok true, but nothing is handed to the opener.
        Assert.Equal(true, app.PostD("open_url", "url", "file:///etc/passwd")["ok"]);
        Assert.False(File.Exists(app.Opened));

        var r = app.PostD("open_url", "url", "https://example.org/help");
        // Mono's shell-execute never reaches an opener for a URL; elsewhere the stand-in records it.
        Assert.True(File.Exists(app.Opened) ? File.ReadAllText(app.Opened).Contains("https://example.org/help") : ((string)r["error"]).StartsWith("打开失败"));
    }

    [Fact]
    public void RewardQrSaveCopiesThePictureToTheDesktop()
    {
        var r = app.PostD("reward_qr_save");
        Assert.Equal(true, r["ok"]);
        // The saved file must be byte-for-byte the picture kept under the app root, and its path
        // must lie on the desktop.
        Assert.Equal(File.ReadAllBytes(Path.Combine(app.Root, "alipay_reward_qr.png")), File.ReadAllBytes((string)r["path"]));
        Assert.StartsWith(app.Desktop, (string)r["path"]);
    }
}
