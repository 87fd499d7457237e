using System.Collections.Generic;
using Xunit;

[Collection("app")]
public class DeviceTests
{
    readonly App app;
    public DeviceTests(App app) { this.app = app; }

    [Fact]
    public void WmReadPrefersOverridesAndFallsBackToPhysicalValues()
    {
        // Only the size is overridden, so the density read back is the physical 420 with no
        // override reported.
        app.Device("{\"size\": \"720x1600\"}");
        var wm = app.PostD("wm_read", "id", "STUB0001");
        Assert.Equal("720x1600", wm["currentSize"]);
        Assert.Equal(true, wm["hadSizeOverride"]);
        Assert.Equal(420, wm["currentDpi"]);
        Assert.Equal(false, wm["hadDpiOverride"]);
    }

    [Fact]
    public void WmSaveAppliesSizeAndDensityThroughTheKernelAndWmResetUndoesThem()
    {
        app.Device();
        var saved = app.PostD("wm_save", "id", "STUB0001", "size", "900x2000", "density", "350", "batchsec", "0");
        Assert.Equal(true, saved["ok"]);
        Assert.Contains("Override size: 900x2000", (string)saved["text"]);
        Assert.Equal("900x2000", app.State()["size"]);
        Assert.Equal(350, app.State()["density"]);

        app.Post("wm_reset", "id", "STUB0001");
        Assert.Null(app.State()["size"]);
        Assert.Null(app.State()["density"]);
    }

    [Fact]
    public void RotationOffTurnsAutoRotateOffAndAValueLocksIt()
    {
        app.Device();
        app.Post("rotation_set", "id", "STUB0001", "rotation", "off");
        var settings = (Dictionary<string, object>)app.State()["settings"];
        Assert.Equal("0", settings["accelerometer_rotation"]);
        // "off" sets accelerometer_rotation to "0" and writes no user_rotation.
        Assert.False(settings.ContainsKey("user_rotation"));

        // A numeric rotation writes user_rotation with that value, and accelerometer_rotation then
        // reads "1".
        app.Post("rotation_set", "id", "STUB0001", "rotation", "3");
        settings = (Dictionary<string, object>)app.State()["settings"];
        Assert.Equal("1", settings["accelerometer_rotation"]);
        Assert.Equal("3", settings["user_rotation"]);

        app.Post("orient_set", "id", "STUB0001", "rotation", "1");
        Assert.Equal("1", ((Dictionary<string, object>)app.State()["settings"])["user_rotation"]);
    }

    [Fact]
    public void PowerOffIsRefusedWhileBusyUnlessForcedAndWakeUnlocks()
    {
        app.Device();
        // Without force, a busy flag makes the call report failure and leaves the phone awake.
        Assert.Equal(false, app.PostD("power_turn_off", "id", "STUB0001", "busy", "1")["ok"]);
        Assert.Equal(true, app.State()["awake"]);

        app.Post("power_turn_off", "id", "STUB0001", "busy", "1", "force", "1");
        Assert.Equal(false, app.State()["awake"]);

        app.Post("power_wake", "id", "STUB0001");
        Assert.Equal(true, app.State()["awake"]);
        Assert.Equal(false, app.State()["locked"]);
    }

    /// <summary>
    /// For fit, 0.45 is 1080/2400, so the height limits the factor, because 1920/1080 would allow
    /// about 1.78. That gives 1080 × 0.45 = 486 and 420 × 0.45 = 189. Fill's 189 is the same 420 ×
    /// 1080/2400.
    /// </summary>
    [Theory]
    [InlineData("factor", "540×1200 / 210")]   // 1080x2400 at 420 dpi, factor 0.5
    [InlineData("fit", "486×1080 / 189")]      // the largest factor that fits 1920x1080: 0.45
    [InlineData("fill", "1920×1080 / 189")]    // the monitor's size; density follows the height
    public void ResApplyScalesSizeAndDensityTogetherAndMirrorsFullscreen(string kind, string applied)
    {
        app.Device();
        var r = app.PostD("res_apply", "id", "STUB0001", "kind", kind, "factor", "0.5", "monW", "1920", "monH", "1080");
        Assert.Equal(applied, r["applied"]);
        Assert.Contains("--fullscreen", (string)r["cmd"]);
        // Closes the mirror window so later tests in the shared program start with none.
        app.Post("windows_close");
    }

    [Fact]
    public void RestorePutsBackTheBackupOnceThenResetsToFactory()
    {
        app.Device("{\"size\": \"1000x2200\"}");
        app.Post("res_apply", "id", "STUB0001", "kind", "factor", "factor", "0.5");
        app.Post("windows_close");
        var back = app.PostD("restore", "id", "STUB0001");
        Assert.Equal("1000x2200", back["currentSize"]);
        Assert.Equal(420, back["currentDpi"]);

        // The second restore finds no backup left, so the phone goes back to its physical
        // 1080x2400 with no override.
        var reset = app.PostD("restore", "id", "STUB0001");
        Assert.Equal("1080x2400", reset["currentSize"]);
        Assert.Equal(false, reset["hadSizeOverride"]);
    }
}
