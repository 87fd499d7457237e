/*
 * Covers wireless debugging: pairing, connecting, the device limit, switching between USB and
 * wireless, discovery, probing remembered addresses, disconnecting, forgetting, reconnecting and
 * restarting the server. app.Device can take JSON for the phone's state (tcp_port, paired,
 * connected), and app.State reads that state back. Book() reads wifi-addresses.json, the list of
 * remembered addresses, and last-device.json holds the last address used.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[Collection("app")]
public class WirelessTests
{
    readonly App app;
    public WirelessTests(App app) { this.app = app; }

    static object[] Connected(Dictionary<string, object> state) { return (object[])state["connected"]; }
    string Book() { return File.ReadAllText(Path.Combine(app.DataDir, "wifi-addresses.json")); }

    [Fact]
    public void WifiConnectPairsFindsTheConnectPortAndRemembersTheDevice()
    {
        app.Device();
        app.Forget("wifi-addresses.json", "last-device.json");
        // The wrong code fails at pairing. The right code below pairs on port 37002, then connects
        // on a different port, 37001.
        Assert.StartsWith("配对没成功", (string)app.PostD("wifi_connect", "ip", "127.0.0.2:37002", "code", "999999")["text"]);

        var r = app.PostD("wifi_connect", "ip", "127.0.0.2:37002", "code", "123456");
        Assert.Equal(true, r["ok"]);
        Assert.Equal("配对成功\n已连上 127.0.0.2:37001", r["text"]);
        Assert.Equal(new object[] { "127.0.0.2:37001" }, Connected(app.State()));
        Assert.Contains("127.0.0.2:37001", File.ReadAllText(Path.Combine(app.DataDir, "last-device.json")));
        Assert.Contains("127.0.0.2:37001", Book());
    }

    [Fact]
    public void WifiConnectNeedsAPortAndReportsARefusedConnection()
    {
        app.Device();
        // An IP without a port is refused before any connection attempt.
        Assert.Equal("还要填端口，就是手机页面上 IP 后面那个数字", app.PostD("wifi_connect", "ip", "127.0.0.2")["error"]);
        var r = app.PostD("wifi_connect", "ip", "127.0.0.2", "port", "6000");
        Assert.Equal(false, r["ok"]);
        Assert.Equal("连接失败：failed to connect to '127.0.0.2:6000': Connection refused", r["text"]);
    }

    [Fact]
    public void WifiConnectStopsAtTheDeviceLimitUnlessTheIpIsAlreadyConnected()
    {
        var others = string.Join(",", Enumerable.Range(1, 15).Select(i => "\"127.0.1." + i + ":5555\""));
        app.Device("{\"tcp_port\": 5555, \"connected\": [" + others + "]}");
        Assert.Equal("已达连接上限（16 台），先断开一台设备再连。", app.PostD("wifi_connect", "ip", "127.0.0.2", "port", "5555")["text"]);

        app.Device("{\"tcp_port\": 5555, \"paired\": true, \"connected\": [" + others + ", \"127.0.0.2:37001\"]}");
        Assert.Equal(true, app.PostD("wifi_connect", "ip", "127.0.0.2", "port", "5555")["ok"]);
    }

    [Fact]
    public void WifiPairIsJudgedBySuccessfullyPaired()
    {
        app.Device();
        // Pairing is judged by the code: 000000 leaves paired false and 123456 sets it.
        Assert.Equal(false, app.PostD("wifi_pair", "host", "127.0.0.2", "pairport", "37002", "code", "000000")["ok"]);
        Assert.Equal(false, app.State()["paired"]);
        Assert.Equal(true, app.PostD("wifi_pair", "host", "127.0.0.2", "pairport", "37002", "code", "123456")["ok"]);
        Assert.Equal(true, app.State()["paired"]);
    }

    [Fact]
    public void EnableTcpThenToWirelessAndBackToWired()
    {
        app.Device();
        app.Forget("wifi-addresses.json", "last-device.json");
        app.Post("wifi_enable_tcp", "id", "STUB0001");
        Assert.Equal(5555, app.State()["tcp_port"]);
        Assert.Contains("127.0.0.2:5555", Book());

        app.Device();
        Assert.Equal("已切无线 127.0.0.2:5555 (SELinux audit 是 OEM 日志，无碍)", app.PostD("wifi_to_wireless", "id", "STUB0001")["text"]);
        Assert.Equal(new object[] { "127.0.0.2:5555" }, Connected(app.State()));

        // Going back to wired clears tcp_port and drops every connection.
        Assert.Equal(true, app.PostD("wifi_to_wired", "id", "STUB0001")["ok"]);
        Assert.Null(app.State()["tcp_port"]);
        Assert.Empty(Connected(app.State()));

        app.Device();
        // This time the wireless switch is given the address explicitly.
        app.Post("wifi_to_wireless", "id", "STUB0001", "ip", "127.0.0.2:5555");
        Assert.Equal(new object[] { "127.0.0.2:5555" }, Connected(app.State()));
    }

    [Fact]
    public void WifiDiscoverListsAdvertisedPhonesLeavesConnectedOutAndProbesTheBook()
    {
        app.Device();
        app.Forget("last-device.json");
        // The book is seeded with one address. Discovery then returns the advertised phone first
        // as kind "connect", with the book entry marked "gone", for two results.
        File.WriteAllText(Path.Combine(app.DataDir, "wifi-addresses.json"), "[{\"addr\":\"127.0.0.9:5555\"}]");
        var found = ((object[])app.Post("wifi_discover")).Cast<Dictionary<string, object>>().ToList();
        Assert.Equal("127.0.0.2:37001", found[0]["addr"]);
        Assert.Equal("connect", found[0]["kind"]);
        Assert.Equal("gone", found[1]["state"]);
        Assert.Equal(2, found.Count);

        // Once 37001 is connected it is left out, and only the book entry remains.
        app.Device("{\"paired\": true, \"connected\": [\"127.0.0.2:37001\"]}");
        Assert.Equal("127.0.0.9:5555", ((Dictionary<string, object>)((object[])app.Post("wifi_discover")).Single())["addr"]);
    }

    [Fact]
    public void WifiProbeKnownConnectsWhatAnswersAndExplainsTheRest()
    {
        app.Device("{\"paired\": true}");
        // The three entries are one that answers, one whose port refuses, and one that is absent.
        // Only the first ends up connected, and its result is null.
        File.WriteAllText(Path.Combine(app.DataDir, "wifi-addresses.json"), "[{\"addr\":\"127.0.0.2:37001\"},{\"addr\":\"127.0.0.2:6000\"},{\"addr\":\"127.0.0.9:5555\"}]");
        var r = (object[])app.Post("wifi_probe_known");
        Assert.Null(r[0]);
        Assert.Equal("fail", ((Dictionary<string, object>)r[1])["state"]);
        Assert.StartsWith("端口不接受连接", (string)((Dictionary<string, object>)r[1])["note"]);
        Assert.Equal("gone", ((Dictionary<string, object>)r[2])["state"]);
        Assert.Equal(new object[] { "127.0.0.2:37001" }, Connected(app.State()));
    }

    [Fact]
    public void DisconnectForgetAndReconnectLast()
    {
        app.Device("{\"paired\": true}");
        app.Forget("wifi-addresses.json");
        app.Post("wifi_connect", "ip", "127.0.0.2", "port", "37001");
        // flock holds the device-state lock for 60 s. The one-second sleep lets it take the lock
        // before the disconnect, which must then return ok false after 9 to 30 seconds.
        using (var stall = Process.Start("flock", "-o " + app.DeviceState + ".lock sleep 60")) {
            Thread.Sleep(1000);
            var clock = Stopwatch.StartNew();
            Assert.Equal(false, app.PostD("wifi_disconnect_one", "addr", "127.0.0.2:37001")["ok"]);
            Assert.InRange(clock.Elapsed.TotalSeconds, 9, 30);
            stall.Kill();
        }
        // With the lock released, the same disconnect succeeds.
        Assert.Equal("disconnected 127.0.0.2:37001", app.PostD("wifi_disconnect_one", "addr", "127.0.0.2:37001")["text"]);
        Assert.Empty(Connected(app.State()));

        // Reconnect uses the address remembered in last-device.json.
        var back = app.PostD("reconnect_last");
        Assert.Equal("127.0.0.2:37001", back["addr"]);
        Assert.Equal(new object[] { "127.0.0.2:37001" }, Connected(app.State()));

        app.Post("wifi_disconnect", "id", "127.0.0.2:37001");
        Assert.Empty(Connected(app.State()));
        // Forgetting removes the address from the book and blanks addr in last-device.json. A
        // second forget reports it missing, and reconnect reports no last device.
        Assert.Equal("已忘记 127.0.0.2:37001", app.PostD("wifi_forget", "addr", "127.0.0.2:37001")["text"]);
        Assert.Contains("\"addr\":\"\"", File.ReadAllText(Path.Combine(app.DataDir, "last-device.json")));
        Assert.Equal("常用地址里没有这条", app.PostD("wifi_forget", "addr", "127.0.0.2:37001")["text"]);
        Assert.Equal("没有记录上次设备", app.PostD("reconnect_last")["text"]);
    }

    [Fact]
    public void AdbRestartDropsTheServersConnections()
    {
        app.Device("{\"paired\": true, \"connected\": [\"127.0.0.2:37001\"]}");
        // Restarting the server empties the connected list.
        Assert.Equal(true, app.PostD("adb_restart")["ok"]);
        Assert.Empty(Connected(app.State()));
    }

    [Fact]
    public void TheBookKeepsEightAddressesNewestFirst()
    {
        app.Device("{\"tcp_port\": 5555}");
        app.Forget("last-device.json");
        File.WriteAllText(Path.Combine(app.DataDir, "wifi-addresses.json"),
            "[" + string.Join(",", Enumerable.Range(1, 8).Select(i => "{\"addr\":\"127.0.1." + i + ":5555\"}")) + "]");
        app.Post("wifi_connect", "ip", "127.0.0.2", "port", "5555");
        var book = Book();
        Assert.StartsWith("[{\"addr\":\"127.0.0.2:5555\"},{\"addr\":\"127.0.1.1:5555\"}", book);
        Assert.DoesNotContain("127.0.1.8", book);
    }
}
