// MainForm —— 本机网页界面(WebView2),把 scrcpy 拉起成独立前台窗口。
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public partial class MainForm : Form
{
    // 分辨率覆盖只改 size,到手机上像素密度还是设备默认那一档 —— 文字会显得特别小。
    // 真正按比例:size 与 density 必须一起缩。
    async System.Threading.Tasks.Task<object> ApplyResolution(Dictionary<string, object> p)
    {
        string id = Ps(p, "id", "");
        Dictionary<string, object> s0 = await ReadWm(id);
        string[] sz = ((string)s0["physicalSize"]).Split('x');
        // Both halves of the factory size are required here, because the physical width and height
        // become the base for every target size computed below.
        if (sz.Length != 2) return Err("读不到设备出厂分辨率");
        int pw = int.Parse(sz[0]), ph = int.Parse(sz[1]);
        int dpi = (int)s0["physicalDpi"];
        int monW = int.Parse(Ps(p, "monW", "1920")), monH = int.Parse(Ps(p, "monH", "1080"));
        string kind = Ps(p, "kind", "factor");

        int targetW, targetH, targetDpi;
        // Here "fill" resizes toward the monitor's shape, "fit" scales the physical size to fit
        // inside the monitor, and any other kind scales by the given factor.
        if (kind == "fill")
        {
            // 拉满整块屏:先按屏幕尺寸试设,以设备实际接受的尺寸为准按屏幕比例取目标尺寸,密度随高度同比缩放。
            await Adb(id, "shell", "wm", "size", monW + "x" + monH);
            // Waits before reading back so the read reflects whatever size the device actually
            // took for the monitor request.
            await System.Threading.Tasks.Task.Delay(900);
            Dictionary<string, object> s = await ReadWm(id);
            string[] cur = ((string)s["currentSize"]).Split('x');
            if (cur.Length != 2) return Err("设备不接受该分辨率");
            // For example, if the device settles at 1600x900 for a 1920x1080 request, both ratios
            // are 0.833, so the target becomes 1600x900.
            double fit = Math.Min((double)int.Parse(cur[0]) / monW, (double)int.Parse(cur[1]) / monH);
            targetW = (int)Math.Round(monW * fit);
            targetH = (int)Math.Round(monH * fit);
            // Density follows the height ratio, so a 1080x2400 phone at 420 dpi gets
            // round(420*900/2400) = 158.
            targetDpi = (int)Math.Round(dpi * ((double)targetH / ph));
        }
        else
        {
            double factor;
            // For a 1080x2400 phone on 1920x1080, this picks min(1.78, 0.45) = 0.45, giving
            // 486x1080 at 189 dpi.
            if (kind == "fit") factor = Math.Min((double)monW / pw, (double)monH / ph);
            else factor = double.Parse(Ps(p, "factor", "1.5"));

            // The default factor 1.5 turns 1080x2400 at 420 dpi into 1620x3600 at 630 dpi.
            targetW = (int)Math.Round(pw * factor); targetH = (int)Math.Round(ph * factor); targetDpi = (int)Math.Round(dpi * factor);
        }
        // Backs up only the overrides that existed before this call, null otherwise, and must run
        // before the wm commands so RestoreResolution can return to them.
        SaveState(id, (bool)s0["hadSizeOverride"] ? (string)s0["currentSize"] : null, (bool)s0["hadDpiOverride"] ? Convert.ToString(s0["currentDpi"]) : null);

        await Adb(id, "shell", "wm", "size", targetW + "x" + targetH);
        await Adb(id, "shell", "wm", "density", targetDpi.ToString());
        await System.Threading.Tasks.Task.Delay(1200);

        Dictionary<string, object> f = await ReadWm(id);
        string[] applied = ((string)f["currentSize"]).Split('x');
        object result = Spawn(new System.Collections.Generic.List<string> { "-s", id, "--video-bit-rate=" + Ps(p, "bitrate", "12M"), "--max-fps=" + Ps(p, "fps", "60"), "--keyboard=uhid", "--fullscreen" });
        Dictionary<string, object> info = result as Dictionary<string, object>;
        // The label uses the read-back size and density rather than the requested target, and is
        // added only when Spawn returned a dictionary.
        if (info != null && applied.Length == 2) info["applied"] = applied[0] + "×" + applied[1] + " / " + f["currentDpi"];
        return result;
    }

    async System.Threading.Tasks.Task<object> RestoreResolution(Dictionary<string, object> p)
    {
        string id = Ps(p, "id", "");
        Dictionary<string, object> st = ReadJson(StateFile) as Dictionary<string, object>;
        // A backup is used only when it was saved for this same device id; otherwise both values
        // are reset.
        if (st != null && Convert.ToString(st["id"]) == id)
        {
            string size = Convert.ToString(st["sizeOverride"]), dpi = Convert.ToString(st["dpiOverride"]);
            // A missing override may come back as an empty string or the text "null", and either
            // one means reset.
            await Adb(id, "shell", "wm", "size", string.IsNullOrEmpty(size) || size == "null" ? "reset" : size);
            await Adb(id, "shell", "wm", "density", string.IsNullOrEmpty(dpi) || dpi == "null" ? "reset" : dpi);
            // Removing the backup after use makes a second restore fall through to a plain reset.
            try { System.IO.File.Delete(StateFile); } catch { }
        }
        else
        {
            // 没有备份 = 程序没动过它,直接复位到出厂值。
            await Adb(id, "shell", "wm", "size", "reset");
            await Adb(id, "shell", "wm", "density", "reset");
        }
        return await ReadWm(id);
    }

    // 无线调试:读出手机 WiFi 地址,切到 tcpip 5555 再连过去。
    async System.Threading.Tasks.Task<object> TcpipConnect(Dictionary<string, object> p)
    {
        string id = Ps(p, "id", "");
        Sh ip = await Adb(id, "shell", "ip -4 addr show wlan0 | grep -oE 'inet [0-9.]+' | cut -d' ' -f2");
        // Only the first address is kept when wlan0 reports several.
        string addr = Clean(ip.text).Split('\n')[0];
        if (addr.Length == 0) return Err("读不到手机 WiFi 地址，确认手机已连 WiFi");
        await Adb(id, "tcpip", "5555");
        // The device's adb daemon restarts on port 5555, so connecting right away could fail.
        await System.Threading.Tasks.Task.Delay(2500);
        Sh conn = await Run(adbExe, new[] { "connect", addr + ":5555" }, 15000);
        // Success is judged only by the word "connected" in adb's output, and that output is
        // returned as the error when it is missing.
        bool ok = conn.text.Contains("connected");
        return new System.Collections.Generic.Dictionary<string, object> { { "ok", ok }, { "addr", addr }, { "error", ok ? "" : conn.text.Trim() } };
    }

    // 把设备从无线调试切回 USB。
    async System.Threading.Tasks.Task<object> UsbMode(Dictionary<string, object> p)
    {
        Sh r = await Adb(Ps(p, "id", ""), "usb");
        return new Dictionary<string, object> { { "ok", r.ok } };
    }

    // adb devices 里已连上的无线设备(序列号带端口)。
    async System.Threading.Tasks.Task<List<string>> WirelessDevices()
    {
        Sh r = await Run(adbExe, new[] { "devices" }, 15000);
        List<string> list = new List<string>();
        foreach (string line in r.text.Split('\n'))
        {
            string[] cols = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Skips the header line, offline or unauthorized entries, and USB serials, keeping
            // only host:port serials in the device state.
            if (cols.Length >= 2 && cols[1] == "device" && cols[0].Contains(":")) list.Add(cols[0]);
        }
        return list;
    }

    // 关掉正在运行的 scrcpy,稍等后返回当前窗口列表。
    async System.Threading.Tasks.Task<object> StopMirror()
    {
        foreach (System.Diagnostics.Process prev in System.Diagnostics.Process.GetProcessesByName("scrcpy"))
            using (prev)
                try { prev.CloseMainWindow(); } catch { }
        // The pause lets closing windows disappear before the window list is read.
        await System.Threading.Tasks.Task.Delay(1200);
        return await ListWindows();
    }
}
