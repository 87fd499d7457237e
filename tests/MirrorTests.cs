using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

[Collection("app")]
public class MirrorTests
{
    readonly App app;
    public MirrorTests(App app) { this.app = app; }

    /// <summary>
    /// JavaScriptSerializer returns JSON arrays as object[], with each display as a dictionary.
    /// </summary>
    static object[] Displays(Dictionary<string, object> state) { return (object[])state["displays"]; }

    [Fact]
    public void MirrorLaunchOpensAWindowThatWindowsListShowsAndWindowsCloseEnds()
    {
        app.Device();
        // Closing any leftover windows first makes windows_list count only the window opened here.
        app.Post("windows_close");
        var r = app.PostD("mirror_launch", "id", "STUB0001", "bitrate", "8M", "fps", "30", "fullscreen", "1");
        // Bitrate maps to --video-bit-rate, fps to --max-fps and fullscreen to --fullscreen;
        // --keyboard=uhid appears in both expected commands of this class.
        Assert.Equal("scrcpy -s STUB0001 --video-bit-rate=8M --max-fps=30 --keyboard=uhid --fullscreen", r["cmd"]);
        Assert.Single((object[])app.Post("windows_list"));
        Assert.Equal(1, app.PostD("windows_close")["closed"]);
        Assert.Empty((object[])app.Post("windows_list"));
    }

    [Fact]
    public void MirrorWindowLaunchesTheSavedTargetAndRefusesAScaleItCannotServe()
    {
        app.Device();
        // With last-scale.json gone, no target is saved, so mirror_window reports failure.
        app.Forget("last-scale.json");
        Assert.Equal(false, app.PostD("mirror_window")["ok"]);

        // The target comes back trimmed of its spaces, and no device id is needed to record it.
        Assert.Equal("1280x800", app.PostD("launch_scaled", "target", " 1280x800 ")["target"]);
        // This message is the one ScaleLogic.FriendlyScale gives for values outside 0 < s ≤ 1.
        Assert.Equal("缩放比例要在 0 到 1 之间", app.PostD("mirror_window", "scale", "2")["error"]);
        var r = app.PostD("mirror_window", "scale", "0.8");
        Assert.Equal("scrcpy --new-display=1280x800 --keyboard=uhid", r["cmd"]);
        app.Post("windows_close");
    }

    [Fact]
    public void LaunchScaledCreatesAVirtualDisplayOnceThenReusesItAndKeepsLandscape()
    {
        // Auto-rotate is off and user_rotation is 1, so the phone starts locked to landscape.
        app.Device("{\"settings\": {\"accelerometer_rotation\": \"0\", \"user_rotation\": \"1\"}}");
        var first = app.PostD("launch_scaled", "id", "STUB0001", "size", "1280x1600");
        Assert.Equal(true, first["recreated"]);
        var made = (Dictionary<string, object>)Displays(app.State()).Single();
        Assert.Equal(1280, made["w"]);
        Assert.Contains("--display-id=" + made["id"], (string)((Dictionary<string, object>)first["cmd"])["cmd"]);

        var again = app.PostD("launch_scaled", "id", "STUB0001", "size", "1280x1600");
        // The second call with the same size reports no new display, and the state still lists
        // one.
        Assert.Equal(false, again["recreated"]);
        Assert.Single(Displays(app.State()));
        // Landscape survives the relaunch: user_rotation is still 1.
        Assert.Equal("1", ((Dictionary<string, object>)app.State()["settings"])["user_rotation"]);
        Assert.Contains("\"target\":\"1280x1600\"", File.ReadAllText(Path.Combine(app.DataDir, "last-scale.json")));
        app.Post("windows_close");
    }

    [Fact]
    public void LaunchScaledKeepsTheResolutionBackupThatRestoreReads()
    {
        app.Device("{\"size\": \"1000x2200\"}");
        app.Post("res_apply", "id", "STUB0001", "kind", "factor", "factor", "0.5");
        // launch_scaled runs between res_apply and restore, and restore must still give back the
        // size from before res_apply.
        app.Post("launch_scaled", "id", "STUB0001", "size", "1280x1600");
        app.Post("windows_close");
        Assert.Equal("1000x2200", app.PostD("restore", "id", "STUB0001")["currentSize"]);
    }

    [Fact]
    public void DisplaysListShowsTheExtraDisplaysAndDisplaysRemoveRemovesThem()
    {
        app.Device("{\"displays\": [{\"id\": 2, \"w\": 800, \"h\": 600, \"dpi\": 160, \"name\": \"a\"}, {\"id\": 3, \"w\": 640, \"h\": 480, \"dpi\": 160, \"name\": \"b\"}]}");
        var ids = ((object[])app.PostD("displays_list", "id", "STUB0001")["displays"]).Select(d => ((Dictionary<string, object>)d)["id"]);
        Assert.Equal(new object[] { 2, 3 }, ids.ToArray());
        Assert.Equal(2, ((object[])app.PostD("displays_remove", "id", "STUB0001")["removed"]).Length);
        Assert.Empty(Displays(app.State()));
    }

    [Fact]
    public void VdCreateMakesTheDisplayRecordsItAndStreamsTheIconPool()
    {
        app.Device();
        // Fetching an icon first leaves an image in the icon pool, which the stream below then
        // serves as a frame.
        app.Post("app_icon", "id", "STUB0001", "pkg", "com.example.notes");
        // A density of 700 lies outside the accepted 60 to 640.
        Assert.Equal("虚拟屏DPI 需在 60-640", app.PostD("vd_create", "id", "STUB0001", "w", "720", "h", "1280", "dpi", "700")["error"]);

        var r = app.PostD("vd_create", "id", "STUB0001", "w", "720", "h", "1280", "dpi", "240");
        Assert.Equal(true, r["created"]);
        var made = (Dictionary<string, object>)Displays(app.State()).Single();
        Assert.Equal("水月清影虚拟屏 720x1280/240", made["name"]);
        Assert.True(File.Exists(Path.Combine(app.DataDir, "vd-STUB0001.json")));
        // The reply's port belongs to the loopback JPEG stream, which skips the request lines
        // until the blank line.
        using (var c = new TcpClient("127.0.0.1", (int)r["port"]))
        using (var s = c.GetStream()) {
            var get = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n");
            s.Write(get, 0, get.Length);
            // ReadBytes stops at 1 MiB or when the server closes the connection after "--frame--",
            // whichever comes first.
            string body = Encoding.ASCII.GetString(new BinaryReader(s).ReadBytes(1 << 20));
            Assert.Contains("multipart/x-mixed-replace", body);
            Assert.Contains("Content-Type: image/jpeg", body);
        }

        // The first cleanup finds the one display this test made, and the second finds none left.
        Assert.Equal(1, app.PostD("vd_cleanup", "id", "STUB0001")["mine"]);
        Assert.Equal(0, app.PostD("vd_cleanup", "id", "STUB0001")["mine"]);
    }

    [Fact]
    public void VdTemplatesAreSavedCheckedAndDeleted()
    {
        // An empty name is refused even though a size is given.
        Assert.Equal("模板名称和分辨率都要填", app.PostD("vd_template_save", "name", "", "size", "1600x900")["error"]);
        // The size needs the form WxH/DPI; '*' is not accepted as the separator.
        Assert.Equal("尺寸格式要像 1920x1080/320", app.PostD("vd_template_save", "name", "tv", "size", "1600*900")["error"]);
        app.Post("vd_template_save", "name", "tv", "size", "1600x900/200");
        var custom = (object[])app.PostD("vd_templates")["custom"];
        Assert.Equal("1600x900/200", ((Dictionary<string, object>)custom.Single())["size"]);
        app.Post("vd_template_delete", "name", "tv");
        Assert.Empty((object[])app.PostD("vd_templates")["custom"]);
    }

    [Fact]
    public void WinCreateStartsTheAppOnTheVirtualDisplayElseOpensANewOne()
    {
        app.Device("{\"displays\": [{\"id\": 2, \"w\": 1920, \"h\": 1080, \"dpi\": 320, \"name\": \"a\"}]}");
        // Display 2 already exists and the activity starts, so the app runs there and no display
        // is created.
        var reuse = app.PostD("win_create", "id", "STUB0001", "pkg", "com.example.notes", "activity", "/.MainActivity");
        Assert.Equal(false, reuse["created"]);
        Assert.Equal(2, reuse["displayId"]);

        // With this activity, a new display is opened and takes id 3, the next after the existing
        // 2.
        var fresh = app.PostD("win_create", "id", "STUB0001", "pkg", "com.example.notes", "activity", "/.Missing");
        Assert.Equal(true, fresh["created"]);
        Assert.Equal(3, fresh["displayId"]);
        Assert.Equal(2, Displays(app.State()).Length);
        app.Post("windows_close");
    }
}
