/*
 * Loads the board's index.html in headless Chromium with two scripts injected and checks what the
 * page posted back. A fake WebView2 bridge goes in after <head>, and a script playing the board
 * goes in before </body>. A loopback HttpListener serves the same bytes for every request, on a
 * port found by binding a TcpListener to port 0 and releasing it. Chromium's --dump-dom output is
 * searched for the #seen element, whose JSON holds the page's posted messages and a few DOM
 * readings. The assertions check the order of the posted actions and the settings carried by the
 * desktop message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class PageTests
{
    // Stands in for WebView2's window.chrome.webview: records what the page posts and hands it
    // the host's messages.
    const string Host = @"<script>
var posted = [], listeners = [];
window.chrome = window.chrome || {};
window.chrome.webview = { postMessage: function (m) { posted.push(m); }, addEventListener: function (t, f) { listeners.push(f); } };
function send(data) { listeners.forEach(function (f) { f({ data: data }); }); }
</script>";

    // The first load takes the host's settings and the page's own two, then reloads; the second
    // load plays the board's part in every exchange and writes what it saw into #seen.
    const string Board = @"<script>
function click(id) { document.getElementById(id).click(); }
function set(id, value) { var e = document.getElementById(id); e.value = value; e.dispatchEvent(new Event('change')); }
if (!sessionStorage.getItem('reloaded')) {
  sessionStorage.setItem('reloaded', '1');
  send({ type: 'desktop-settings', color: '#ef4444', width: 5, markerWidth: 20, eraser: 30, penSizes: [1, 2, 3], markerSizes: [4, 5, 6], eraserSizes: [7, 8, 9] });
  set('orientation', 'horizontal');
  set('colors', '#000000 #111111 #222222 #333333');
  location.reload();
} else {
  var seen = {};
  click('desktop'); click('keyboard'); click('quit');
  send({ action: 'store-update-available', available: true });
  seen.updateShown = !document.getElementById('update').hidden;
  click('update');
  send({ action: 'store-update-available', available: false });
  seen.updateHidden = document.getElementById('update').hidden;
  send({ action: 'store-update-result', ready: true, error: false });
  seen.ready = document.getElementById('status').textContent;
  send({ action: 'store-update-result', ready: false, error: true });
  seen.failed = document.getElementById('status').textContent;
  send({ action: 'save-before-close' });
  Storage.prototype.setItem = function () { throw new Error('full'); };
  send({ action: 'save-before-close' });
  seen.posted = posted;
  var out = document.createElement('pre'); out.id = 'seen'; out.textContent = JSON.stringify(seen); document.body.appendChild(out);
}
</script>";

    [Fact]
    public void PageSpeaksTheBoardsMessages()
    {
        string page = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "contenu", "tableau", "index.html"));
        byte[] body = Encoding.UTF8.GetBytes(page.Replace("<head>", "<head>" + Host).Replace("</body>", Board + "</body>"));
        // Port 0 lets the system choose a free port; the listener is stopped at once so that
        // HttpListener can take the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // --virtual-time-budget lets page timers run through 5000 ms of virtual time before the
        // DOM is dumped, and a new --user-data-dir keeps any state from carrying over between
        // runs.
        var start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
            + " --disable-component-update --disable-sync --virtual-time-budget=5000 --user-data-dir="
            + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())
            + " --dump-dom http://localhost:" + port + "/index.html") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        string dom;
        // Served over http, as the board serves it from a host name: Chromium may lose a file:// page's
        // storage across a reload.
        using (var server = new HttpListener())
        {
            server.Prefixes.Add("http://localhost:" + port + "/");
            server.Start();
            // Answers every request with the same page until GetContext throws once the listener
            // is disposed at the end of the using block; the exception is swallowed and the
            // background thread ends.
            new Thread(delegate ()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = server.GetContext();
                        context.Response.ContentType = "text/html; charset=utf-8";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            using (Process chromium = Process.Start(start))
            {
                // Standard error is drained asynchronously so that a full pipe cannot stall
                // Chromium while standard output is read to the end.
                chromium.ErrorDataReceived += delegate { };
                chromium.BeginErrorReadLine();
                dom = chromium.StandardOutput.ReadToEnd();
                chromium.WaitForExit();
            }
        }
        Match found = Regex.Match(dom, "<pre id=\"seen\">(.*?)</pre>");
        Assert.True(found.Success, dom);
        // The JSON is HTML-escaped inside the dumped DOM, so it is decoded before parsing;
        // JavaScriptSerializer turns arrays into ArrayList and objects into dictionaries.
        var seen = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(WebUtility.HtmlDecode(found.Groups[1].Value));
        var posted = ((ArrayList)seen["posted"]).Cast<Dictionary<string, object>>().ToList();

        // Only the second load's posts are recorded, since the reload restarts the script. The two
        // save-before-close messages give close-ready while storage works, then save-error once
        // setItem has been made to throw.
        Assert.Equal(new[] { "ready", "desktop", "keyboard", "quit", "install-store-update", "close-ready", "save-error" },
            posted.Select(m => (string)m["action"]));
        // The desktop message carries the first load's desktop-settings values and both changed
        // settings, so all of them must survive the reload.
        Dictionary<string, object> desktop = posted[1];
        Assert.Equal("#ef4444", desktop["color"]);
        // Whole numbers deserialize as int, so the expected values are written as ints.
        Assert.Equal(5, desktop["width"]);
        Assert.Equal(20, desktop["markerWidth"]);
        Assert.Equal(30, desktop["eraser"]);
        Assert.Equal(new object[] { 7, 8, 9 }, ((ArrayList)desktop["eraserSizes"]).ToArray());
        Assert.Equal("horizontal", desktop["orientation"]);
        Assert.Equal(new object[] { "#000000", "#111111", "#222222", "#333333" }, ((ArrayList)desktop["colors"]).ToArray());
        Assert.True((bool)seen["updateShown"]);
        Assert.True((bool)seen["updateHidden"]);
        // The status text is French, and only a fragment of each message is checked.
        Assert.Contains("prête", (string)seen["ready"]);
        Assert.Contains("échoué", (string)seen["failed"]);
    }
}
