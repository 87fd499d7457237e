// Stand-in for the WebView2 runtime (Edge), used where it can't run. It holds the page last
// navigated to and serves it on http://127.0.0.1:PORT/ (PORT from WEBVIEW2_STUB_PORT, else 8765)
// to any browser, with a window.chrome.webview shim: postMessage becomes WebMessageReceived on the
// UI thread; PostWebMessageAsString reaches the page's "message" listeners; ExecuteScriptAsync runs
// in the page. A plain HTTP client can do the same: POST /post with the message as JSON, GET
// /poll?since=N for what the program sent back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            // The environment argument is ignored and the call completes at once in this stub;
            // WebView2 itself starts the browser runtime with that environment.
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) {
            // Both folders and the options are ignored here, while WebView2 uses them to locate
            // the runtime and the user data folder.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
        /// <summary>As in WebView2: the string the page posted, or an ArgumentException for anything else.</summary>
        public string TryGetWebMessageAsString() {
            var s = new JavaScriptSerializer().DeserializeObject(WebMessageAsJson) as string;
            if (s == null) throw new ArgumentException("The message posted is not a string");
            return s;
        }
    }

    public class CoreWebView2 {
        const string Shim = @"<script>(function(){var seq=SEQ,ls=[];window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(m){fetch('/post',{method:'POST',body:JSON.stringify(m)});},
addEventListener:function(t,f){if(t=='message')ls.push(f);},removeEventListener:function(t,f){ls=ls.filter(function(x){return x!==f;});}};
function poll(){fetch('/poll?since='+seq).then(function(r){return r.json();}).then(function(a){a.forEach(function(x){seq=x.seq;
if(x.type=='navigate')location.reload();else if(x.type=='script')eval(x.data);else ls.forEach(function(f){f({data:x.data});});});poll();})
.catch(function(){setTimeout(poll,1000);});}poll();})();</script>";
        readonly Control owner;
        readonly List<Dictionary<string, object>> sent = new List<Dictionary<string, object>>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        string page = "";

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control owner) {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
            var listener = new HttpListener();
            var url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEBVIEW2_STUB_PORT") ?? "8765") + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("WebView2 stand-in: the page is at " + url);
            new Thread(() => { while (true) { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
        }

        void Serve(HttpListenerContext c) {
            string body = "", type = "text/html; charset=utf-8";
            try {
                if (c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/post") {
                    string msg;
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) msg = r.ReadToEnd();
                    owner.BeginInvoke((Action)(() => { var h = WebMessageReceived; if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(msg)); }));
                } else if (c.Request.Url.AbsolutePath == "/poll") {
                    int since; int.TryParse(c.Request.QueryString["since"], out since);
                    lock (sent) {
                        if (sent.Count <= since) Monitor.Wait(sent, 25000);
                        body = json.Serialize(sent.GetRange(Math.Min(since, sent.Count), sent.Count - Math.Min(since, sent.Count)));
                    }
                    type = "application/json";
                } else lock (sent) body = Shim.Replace("SEQ", sent.Count.ToString()) + page;
                var bytes = Encoding.UTF8.GetBytes(body);
                c.Response.ContentType = type;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            } catch (Exception) { try { c.Response.StatusCode = 500; } catch (Exception) { } }
            try { c.Response.Close(); } catch (Exception) { }
        }

        void Send(string type, string data) {
            lock (sent) {
                sent.Add(new Dictionary<string, object> { { "seq", sent.Count + 1 }, { "type", type }, { "data", data } });
                Monitor.PulseAll(sent);
            }
        }

        public void NavigateToString(string html) { page = html; Send("navigate", ""); }
        /// <summary>
        /// Only a file URI gives a page in this stub, since it reads the local path as HTML;
        /// WebView2 navigates to any URI.
        /// </summary>
        public void Navigate(string uri) { NavigateToString(File.ReadAllText(new Uri(uri).LocalPath)); }
        public void PostWebMessageAsString(string message) { Send("message", message); }
        /// <summary>
        /// The script is queued for the page, but the task answers "null" at once, unlike WebView2,
        /// which gives the script's result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) { Send("script", script); return Task.FromResult("null"); }
        /// <summary>No DevTools protocol here: every call answers an empty result.</summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string method, string parametersAsJson) { return Task.FromResult("{}"); }
    }
}
