/*
 * Runs wireless adb work for the form: reconnecting to remembered addresses, pairing and
 * connecting to a typed address, disconnecting, and listing a device's non-zero display ids.
 * Handlers return dictionaries with an "ok" flag plus a "text" message or data, or an Err result.
 * Success is judged by searching adb's text output for phrases. Successful connects pass the
 * address to SaveLastDevice and RememberWifi, while ReconnectLastWifi draws its candidates from
 * LoadLastDevice and WifiBook, so earlier connects feed later reconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class MainForm : Form
{
    /// <summary>
    /// Candidates are ordered with the last device first, then book entries, without duplicates. At
    /// most the first five are tried, in order, and the first success wins.
    /// </summary>
    async Task<object> ReconnectLastWifi()
    {
        if (adbExe == null) return Err("没找到 adb");
        var candidates = new List<string>();
        string last = LoadLastDevice();
        if (last.Length > 0) candidates.Add(last);
        foreach (string known in WifiBook())
        {
            if (!candidates.Contains(known)) candidates.Add(known);
        }
        // With nothing recorded, the failure reply carries an empty addr.
        if (candidates.Count == 0)
        {
            var none = new Dictionary<string, object>();
            none.Add("ok", false);
            none.Add("text", "没有记录上次设备");
            none.Add("addr", "");
            return none;
        }
        List<string> online = await ConnectedWireless();
        foreach (string addr in candidates.Take(5))
        {
            // An address already in the wireless list is accepted without running connect, and is
            // saved again.
            if (online.Any(c => c == addr))
            {
                SaveLastDevice(addr);
                RememberWifi(addr);
                return new Dictionary<string, object> { { "ok", true }, { "text", "已经在线" }, { "addr", addr } };
            }
            Sh r = await Run(adbExe, new string[] { "connect", addr }, 7000);
            // Output such as "already connected to <addr>" passes, but any output containing
            // "failed" is rejected even if it also says connected.
            bool ok = r.text.IndexOf("connected to", StringComparison.OrdinalIgnoreCase) >= 0
                || r.text.IndexOf("already connected", StringComparison.OrdinalIgnoreCase) >= 0;
            ok = ok && r.text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) < 0;
            if (ok)
            {
                SaveLastDevice(addr);
                RememberWifi(addr);
                return new Dictionary<string, object> { { "ok", true }, { "text", r.text.Trim() }, { "addr", addr } };
            }
        }
        var failed = new Dictionary<string, object>();
        failed.Add("ok", false);
        failed.Add("text", "常用地址都连不上，重新扫描或手动填一次");
        // On failure, addr is the first candidate, which is the last device when one was saved.
        failed.Add("addr", candidates[0]);
        return failed;
    }

    async Task<object> WifiDisconnect(Dictionary<string, object> p)
    {
        // An empty addr makes adb disconnect with no target.
        string addr = Ps(p, "addr", "").Trim();
        var args = new List<string> { "disconnect" };
        if (addr.Length > 0) args.Add(addr);
        Sh r = await Run(adbExe, args, 10000);
        string text = r.text.Trim();
        // Because && binds tighter than ||, this is true when the output mentions "disconnected",
        // or when the run reported ok and printed nothing.
        bool ok = text.IndexOf("disconnected", StringComparison.OrdinalIgnoreCase) >= 0 || r.ok && text.Length == 0;
        if (ok) SaveLastDevice("");
        var result = new Dictionary<string, object>();
        result.Add("ok", ok);
        result.Add("text", text.Length > 0 ? text : addr.Length > 0 ? "已断开 " + addr : "已断开全部无线连接");
        return result;
    }

    /// <summary>
    /// The IP may hold "host:port"; a separately given port wins over the embedded one. Pairing
    /// runs only when a code is given.
    /// </summary>
    async Task<object> WifiConnect(Dictionary<string, object> p)
    {
        if (adbExe == null) return Err("没找到 adb");
        string ip = Ps(p, "ip", "").Trim();
        string port = Ps(p, "port", "").Trim();
        string code = Ps(p, "code", "").Trim();
        if (ip.Contains(":"))
        {
            // For example, ip "host:4321" with an empty port gives ip "host" and port "4321". With
            // port "5555" given, the port stays "5555".
            string[] parts = ip.Split(':');
            ip = parts[0];
            if (port.Length == 0 && parts.Length > 1) port = parts[1];
        }
        if (ip.Length == 0) return Err("先填手机无线调试页上的 IP 地址");
        if (port.Length == 0) return Err("还要填端口，就是手机页面上 IP 后面那个数字");
        string target = ip + ":" + port;
        var notes = new List<string>();
        if (code.Length > 0)
        {
            Sh pair = await Run(adbExe, new string[] { "pair", target, code }, 25000);
            if (pair.text.IndexOf("Successfully paired", StringComparison.OrdinalIgnoreCase) < 0)
            {
                var pairFailed = new Dictionary<string, object>();
                pairFailed.Add("ok", false);
                pairFailed.Add("text", "配对没成功：" + pair.text.Trim());
                return pairFailed;
            }
            notes.Add("配对成功");
        }
        string connectAddr = target;
        // After pairing, a discovered "connect" service on the same host replaces the address used
        // for pairing as the connect target.
        if (code.Length > 0)
        {
            var found = await WifiDiscover() as List<object>;
            if (found != null)
            {
                Dictionary<string, object> hit = found
                    .Select(o => o as Dictionary<string, object>)
                    .FirstOrDefault(o => o != null && Convert.ToString(o["kind"]) == "connect" && Convert.ToString(o["addr"]).Split(':')[0] == ip);
                if (hit != null)
                {
                    string hitAddr = Convert.ToString(hit["addr"]);
                    if (!string.IsNullOrEmpty(hitAddr)) connectAddr = hitAddr;
                }
            }
        }
        List<string> online = await ConnectedWireless();
        // Only the host part is compared, so a device already online on any port skips the limit
        // check.
        bool already = online.Any(c => c.Split(':')[0] == ip);
        if (!already)
        {
            Sh devices = await Run(adbExe, new string[] { "devices" }, 15000);
            // Counts only lines whose second column is "device". The header line and offline or
            // unauthorized entries are not counted.
            int count = devices.text.Split('\n').Count(l =>
            {
                string[] cols = l.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                return cols.Length >= 2 && cols[1] == "device";
            });
            if (count >= AdbMaxDevices)
            {
                var full = new Dictionary<string, object>();
                full.Add("ok", false);
                full.Add("text", "已达连接上限（" + AdbMaxDevices + " 台），先断开一台设备再连。");
                return full;
            }
        }
        Sh conn = await Run(adbExe, new string[] { "connect", connectAddr }, 20000);
        bool ok = conn.text.IndexOf("connected to", StringComparison.OrdinalIgnoreCase) >= 0
            && conn.text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) < 0;
        // Falls back to the typed address only when discovery changed it.
        if (!ok && connectAddr != target)
        {
            Sh retry = await Run(adbExe, new string[] { "connect", target }, 15000);
            if (retry.text.IndexOf("connected to", StringComparison.OrdinalIgnoreCase) >= 0
                && retry.text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) < 0)
            {
                ok = true;
                connectAddr = target;
            }
        }
        // The failure message shows the first attempt's output, not the retry's.
        notes.Add(ok ? "已连上 " + connectAddr : "连接失败：" + (conn.text.Trim().Length > 0 ? conn.text.Trim() : "没有回应"));
        Log("wifi-connect " + connectAddr + " ok=" + ok);
        if (ok)
        {
            SaveLastDevice(connectAddr);
            RememberWifi(connectAddr);
        }
        var result = new Dictionary<string, object>();
        result.Add("ok", ok);
        result.Add("text", string.Join("\n", notes));
        return result;
    }

    async Task<List<int>> ListDisplayIds(string id)
    {
        // Collects every mDisplayId=N in dumpsys output. Display 0 is dropped and repeats are
        // merged, so "mDisplayId=0 … mDisplayId=2 … mDisplayId=2" yields [2]. The HashSet does not
        // guarantee order.
        Sh r = await Adb(id, new string[] { "shell", "dumpsys", "display" });
        var ids = new HashSet<int>();
        foreach (Match m in Regex.Matches(r.text, "mDisplayId=([0-9]+)"))
        {
            int displayId;
            if (int.TryParse(m.Groups[1].Value, out displayId) && displayId != 0) ids.Add(displayId);
        }
        return ids.ToList();
    }

    async Task<object> ListDisplays(Dictionary<string, object> p)
    {
        string id = Ps(p, "id", "");
        if (id.Length == 0) return Err("先选设备");
        List<int> ids = await ListDisplayIds(id);
        // Each id becomes an {"id": n} entry. If no non-zero display is found, the list is empty
        // but ok is still true.
        List<object> displays = ids.Select(d => (object)new Dictionary<string, object> { { "id", d } }).ToList();
        var result = new Dictionary<string, object>();
        result.Add("ok", true);
        result.Add("displays", displays);
        return result;
    }
}
