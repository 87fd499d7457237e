/*
 * Finds Android devices reachable for Wi-Fi debugging that are not yet connected, first from
 * repeated `adb mdns services` scans and then from saved addresses returned by WifiBook.
 * WifiDiscover merges mDNS rows per IP into WifiDev records, skips IPs that ConnectedWireless
 * already reports, and emits one dictionary per device. ProbeKnown is run concurrently on each
 * unseen saved address, pinging it and trying `adb connect`; an address that connects comes back
 * as null and is left out of the list. RestartAdb stops and restarts the adb server with a short
 * pause between.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public partial class MainForm : Form {
    private async Task<object> WifiDiscover() {
        List<object> outList = new List<object>();
        if (adbExe == null) return outList;
        List<string> connected = await ConnectedWireless();
        HashSet<string> connIps = new HashSet<string>(connected.Select(c => c.Split(':')[0]), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> names = LoadNames();

        Dictionary<string, WifiDev> byIp = new Dictionary<string, WifiDev>();
        bool mdnsEmpty = true;
        Func<Task> scan = async () => {
            Sh mr = await Run(adbExe, new string[] { "mdns", "services" }, 7000);
            foreach (string raw in mr.text.Split('\n')) {
                string l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("List of")) continue;
                string[] p = l.Split(new char[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                string addr = null;
                foreach (string x in p) {
                    string[] hp = x.Split(':');
                    if (hp.Length == 2 && hp[1].Length > 0 && hp[1].All(char.IsDigit)) { addr = x; break; }
                }
                if (addr == null) continue;
                // The remaining tokens, minus the service-type suffixes, become the fallback
                // display name and the text searched for a serial.
                string blob = string.Join(" ",
                    p.Where(t => t != addr)
                     .Select(t => t.Replace("._adb-tls-connect._tcp", "").Replace("._adb-tls-pairing._tcp", ""))
                     .Where(t => t.Length > 0));
                string ip = addr.Split(':')[0];
                if (connIps.Contains(ip)) continue;
                bool pairing = l.IndexOf("pairing", StringComparison.OrdinalIgnoreCase) >= 0;
                // Captures the alphanumeric run between "adb-" and the next dash, e.g.
                // "adb-R58M12AB-x1" yields "R58M12AB".
                Match sm = Regex.Match(blob, "adb-([0-9A-Za-z]+)-");
                WifiDev d;
                // Rows are merged by IP; the first non-empty name and serial, and the first
                // connect and pairing addresses seen, are kept.
                if (!byIp.TryGetValue(ip, out d)) {
                    d = new WifiDev { ip = ip };
                    byIp[ip] = d;
                }
                if (string.IsNullOrEmpty(d.name)) d.name = blob;
                if (string.IsNullOrEmpty(d.serial) && sm.Success) d.serial = sm.Groups[1].Value;
                if (pairing) { if (d.pairAddr == null) d.pairAddr = addr; }
                else if (d.connAddr == null) d.connAddr = addr;
                // Only set for rows whose IP is not already connected, so a scan listing only
                // connected devices still counts as empty.
                mdnsEmpty = false;
            }
        };

        // Four scans 700 ms apart, with no wait after the last; results accumulate in byIp, so
        // adverts that appear late are still caught.
        for (int attempt = 0; attempt < 4; attempt++) {
            await scan();
            if (attempt < 3) await Task.Delay(700);
        }
        // One extra scan after a longer wait when no usable row was found at all.
        if (mdnsEmpty) {
            await Task.Delay(1200);
            await scan();
        }
        // A connect address wins over a pairing address, then the bare IP; kind is "connect" only
        // when a connect address exists.
        foreach (WifiDev d in byIp.Values)
            outList.Add(new Dictionary<string, object> {
                { "addr", d.connAddr ?? d.pairAddr ?? d.ip },
                { "kind", d.connAddr != null ? "connect" : "pairing" },
                { "connected", false },
                { "name", LookupName(names, d.serial, d.connAddr ?? d.ip) }
            });

        HashSet<string> seenIps = new HashSet<string>(byIp.Keys, StringComparer.OrdinalIgnoreCase);
        // Saved addresses whose IP showed up in mDNS or is already connected are not probed.
        Func<string, bool> unseen = a => {
            string ip = a.Split(':')[0];
            return !seenIps.Contains(ip) && !connIps.Contains(ip);
        };
        List<string> known = WifiBook().Where(unseen).ToList();
        if (known.Count > 0) {
            Func<string, Task<Dictionary<string, object>>> probe = addr => ProbeKnown(addr, names);
            // Probes run in parallel; null results mean the device connected.
            Dictionary<string, object>[] results = await Task.WhenAll(known.Select(probe));
            foreach (Dictionary<string, object> e in results)
                if (e != null) outList.Add(e);
        }

        Log("wifi-discover 待连接 " + outList.Count + " 台（已连接排除 " + connIps.Count
            + " 台 IP，广播 " + byIp.Count + " 台，常用地址探了 " + known.Count + " 个）");
        return outList;
    }

    private async Task<Dictionary<string, object>> ProbeKnown(string addr, Dictionary<string, string> names) {
        string ip = addr.Split(':')[0];
        Sh pr = await Run("ping", new string[] { "-n", "1", "-w", "700", ip }, 5000);
        // A reply line containing "TTL=" is taken as the host being up.
        bool up = pr.text.IndexOf("TTL=", StringComparison.OrdinalIgnoreCase) >= 0;
        string state = "gone";
        string note = "这台机器现在不在线，WiFi 可能断了或者地址变了";
        if (up) {
            Sh ch = await Run(adbExe, new string[] { "connect", addr }, 6000);
            string ctxt = ch.text.Trim();
            if (ctxt.IndexOf("connected to", StringComparison.OrdinalIgnoreCase) >= 0
                || ctxt.IndexOf("already connected", StringComparison.OrdinalIgnoreCase) >= 0) {
                state = "on";
                note = "";
            } else {
                state = "fail";
                note = KnownFailHint(ctxt);
            }
        }
        // A successful connect drops the entry.
        if (state == "on") return null;
        return new Dictionary<string, object> {
            { "addr", addr },
            { "kind", "known" },
            { "known", true },
            { "connected", false },
            { "state", state },
            { "note", note },
            { "name", LookupName(names, "", addr) }
        };
    }
    private async Task<object> RestartAdb() {
        if (adbExe == null) return Err("没找到 adb");
        await Run(adbExe, new string[] { "kill-server" }, 5000);
        // Short pause between stopping and starting the server.
        await Task.Delay(800);
        Sh r = await Run(adbExe, new string[] { "start-server" }, 8000);
        // On failure the adb output is returned as text instead of "ok".
        return new Dictionary<string, object> { { "ok", r.ok }, { "text", r.ok ? "ok" : r.text } };
    }
}
