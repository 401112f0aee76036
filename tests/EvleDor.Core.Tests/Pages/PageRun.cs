using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using EvleDor.Core.Json;

namespace EvleDor.Core.Tests.Pages
{
    /// <summary>
    /// Opens one of the desktop's pages (Solrivel.Desktop/Web) in headless Chromium, where a few
    /// lines stand in for chrome.webview: the page's posts are recorded, the verbs given replies
    /// are answered with them, the given events are delivered, boxes are filled and buttons clicked.
    /// </summary>
    internal sealed class PageRun
    {
        public string Dom { get; private set; } = "";

        /// <summary>Each post the page made, as JSON text.</summary>
        public List<string> Posts { get; } = new List<string>();

        public Dictionary<string, string> Replies { get; } = new Dictionary<string, string>();
        public List<string> Events { get; } = new List<string>();
        public Dictionary<string, string> Fill { get; } = new Dictionary<string, string>();
        public List<string> Click { get; } = new List<string>();

        /// <summary>The panel speaks in strings; the shell and the wizard in JSON.</summary>
        public bool Strings { get; set; }

        const string Stub = """
            window.chrome = window.chrome || {};
            (function () {
                var run = window.__run, listeners = [], posts = [];
                function deliver(m) {
                    var data = run.strings ? JSON.stringify(m) : m;
                    listeners.forEach(function (fn) { fn({ data: data }); });
                }
                window.chrome.webview = {
                    addEventListener: function (type, fn) { if (type === 'message') listeners.push(fn); },
                    postMessage: function (m) {
                        posts.push(m);
                        var o = typeof m === 'string' ? JSON.parse(m) : m;
                        if (o.verb in run.replies)
                            setTimeout(function () { deliver({ id: o.id, ok: true, data: run.replies[o.verb] }); }, 0);
                    }
                };
                window.addEventListener('load', function () {
                    setTimeout(function () { run.events.forEach(deliver); }, 100);
                    setTimeout(function () {
                        Object.keys(run.fill).forEach(function (q) { document.querySelector(q).value = run.fill[q]; });
                        run.click.forEach(function (q) { document.querySelector(q).click(); });
                    }, 300);
                    setTimeout(function () {
                        var pre = document.createElement('pre');
                        pre.id = 'posts';
                        pre.textContent = JSON.stringify(posts);
                        document.body.appendChild(pre);
                    }, 600);
                });
            })();
            """;

        public PageRun Open(string page)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pages-" + Guid.NewGuid().ToString("N"));
            try
            {
                string web = Path.Combine(dir, "Web");
                Copy(Path.Combine(RepoRoot(), "Solrivel.Desktop", "Web"), web);
                string file = Path.Combine(web, page);
                string run = "{\"strings\":" + (Strings ? "true" : "false")
                    + ",\"replies\":{" + string.Join(",", Replies.Select(r => MiniJson.Serialize(r.Key) + ":" + r.Value)) + "}"
                    + ",\"events\":[" + string.Join(",", Events) + "]"
                    + ",\"fill\":" + MiniJson.Serialize(Fill)
                    + ",\"click\":" + MiniJson.Serialize(Click) + "}";
                string html = File.ReadAllText(file);
                int head = html.IndexOf("<head>", StringComparison.Ordinal) + "<head>".Length;
                File.WriteAllText(file, html.Insert(head, "<script>window.__run=" + run + ";\n" + Stub + "</script>"));
                Dom = Chromium(new Uri(file).AbsoluteUri, Path.Combine(dir, "profile"));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
            var posts = Regex.Match(Dom, "<pre id=\"posts\">(.*?)</pre>", RegexOptions.Singleline);
            if (!posts.Success) throw new InvalidOperationException("The page did not finish: " + Dom);
            foreach (object post in MiniJson.Deserialize<List<object>>(WebUtility.HtmlDecode(posts.Groups[1].Value)))
            {
                // The host reads the panel's posts as strings and the other pages' as JSON.
                if ((post is string) != Strings) throw new InvalidOperationException("Posted in the wrong form: " + MiniJson.Serialize(post));
                Posts.Add(post as string ?? MiniJson.Serialize(post));
            }
            return this;
        }

        /// <summary>The first post with this verb, as JSON text.</summary>
        public string Post(string verb)
        {
            return Posts.First(p =>
            {
                MiniJson.ParseEnvelope(p, out _, out string v, out _);
                return v == verb;
            });
        }

        /// <summary>The payload of the first post with this verb, read as a dictionary.</summary>
        public Dictionary<string, object> Payload(string verb)
        {
            MiniJson.ParseEnvelope(Post(verb), out _, out _, out string payload);
            return MiniJson.Deserialize<Dictionary<string, object>>(payload);
        }

        static string Chromium(string url, string profile)
        {
            var start = new ProcessStartInfo("chromium")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[]
            {
                "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--user-data-dir=" + profile,
                "--virtual-time-budget=5000", "--dump-dom", url,
            })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            process.ErrorDataReceived += (_, __) => { };
            process.BeginErrorReadLine();
            var dom = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
                throw new TimeoutException("Chromium did not finish " + url);
            }
            return dom.Result;
        }

        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "Solrivel.Desktop", "Web")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("Solrivel.Desktop/Web");
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
