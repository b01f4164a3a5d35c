// Stand-in du runtime Edge WebView2 (Microsoft.Web.WebView2.Core), que ces machines n'ont pas.
// Ce n'est pas un navigateur : la page est lue en HTTP et montrée en clair (titre, texte, liens),
// sans JavaScript ni mise en page, avec les seuls membres qu'appellent MainForm et BrowserTab.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    // L'environnement garde les cookies dans un fichier du dossier de données :
    // le démarrage suivant retrouve ceux que le précédent a laissés.
    public class CoreWebView2Environment
    {
        internal CookieContainer Cookies = new CookieContainer();
        private readonly string _cookieFile;

        private CoreWebView2Environment(string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            _cookieFile = Path.Combine(userDataFolder, "cookies.bin");
            if (File.Exists(_cookieFile))
                using (var f = File.OpenRead(_cookieFile))
                    Cookies = (CookieContainer)new BinaryFormatter().Deserialize(f);
        }

        /// <summary>
        /// browserExecutableFolder is ignored and no runtime is looked for, so this never throws
        /// WebView2RuntimeNotFoundException, which the real CreateAsync throws when no runtime is
        /// installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        internal void SaveCookies()
        {
            using (var f = File.Create(_cookieFile)) new BinaryFormatter().Serialize(f, Cookies);
        }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CoreWebView2Environment _env;

        internal CoreWebView2CookieManager(CoreWebView2Environment env) { _env = env; }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var list = new List<CoreWebView2Cookie>();
            foreach (Cookie c in _env.Cookies.GetCookies(new Uri(uri)))
                list.Add(new CoreWebView2Cookie { Name = c.Name, Value = c.Value });
            return Task.FromResult(list);
        }

        public void DeleteAllCookies()
        {
            _env.Cookies = new CookieContainer();
            _env.SaveCookies();
        }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// The stub only stores this flag and never draws a status bar, unlike the real setting,
        /// which shows one over hovered links.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, ServerUnreachable, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WindowFeatures
    {
        /// <summary>
        /// Always false here, while the real features report the size and position a script passed
        /// to window.open.
        /// </summary>
        public bool HasSize { get { return false; } }
        public bool HasPosition { get { return false; } }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Completed = new TaskCompletionSource<bool>();

        public void Complete() { Completed.TrySetResult(true); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;

        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; } = new CoreWebView2WindowFeatures();

        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2
    {
        private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly CoreWebView2Environment _env;
        private readonly LinkLabel _page;
        private string _html = "";

        internal CoreWebView2(CoreWebView2Environment env, LinkLabel page)
        {
            _env = env;
            _page = page;
            CookieManager = new CoreWebView2CookieManager(env);
            page.LinkClicked += (s, e) => OnLinkClicked((string)e.Link.LinkData);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public async void Navigate(string uri)
        {
            Source = uri;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
            var result = new CoreWebView2NavigationCompletedEventArgs();
            string html = "";
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.CookieContainer = _env.Cookies;
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)await req.GetResponseAsync(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
                using (resp)
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    html = await reader.ReadToEndAsync();
                    result.HttpStatusCode = (int)resp.StatusCode;
                    result.IsSuccess = result.HttpStatusCode < 400;
                }
                _env.SaveCookies();
            }
            catch (Exception ex) { result.WebErrorStatus = ErrorStatus((ex as WebException)?.Status); }
            Show(html);
            NavigationCompleted?.Invoke(this, result);
        }

        public void Reload() { Navigate(Source); }

        public void NavigateToString(string html)
        {
            Source = "about:blank";
            Show(html);
        }

        public void OpenDevToolsWindow()
        {
            // Shows the last HTML received as read-only text, not the real developer tools.
            var tools = new Form { Text = "DevTools - " + Source, Size = new Size(700, 500) };
            tools.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = _html
            });
            tools.Show();
        }

        private static CoreWebView2WebErrorStatus ErrorStatus(WebExceptionStatus? status)
        {
            switch (status)
            {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.Disconnected;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        // La page en clair : le titre, puis le texte, où chaque <a> devient un lien cliquable.
        private void Show(string html)
        {
            _html = html;
            string title = Text(Regex.Match(html, "<title>(.*?)</title>", Html).Groups[1].Value).Trim();
            string body = Regex.Replace(html, "<head.*?</head>|<script.*?</script>", "", Html);
            var text = new StringBuilder(title + "\n\n");
            var links = new List<LinkLabel.Link>();
            int last = 0;
            foreach (Match m in Regex.Matches(body, @"<a\b([^>]*)>(.*?)</a>|<[^>]*>", Html))
            {
                text.Append(Text(body.Substring(last, m.Index - last)));
                last = m.Index + m.Length;
                if (m.Groups[1].Success)
                {
                    int start = text.Length;
                    text.Append(Text(Regex.Replace(m.Groups[2].Value, "<[^>]*>", "")));
                    links.Add(new LinkLabel.Link(start, text.Length - start, m.Groups[1].Value));
                }
                else if (Regex.IsMatch(m.Value, @"^</?(p|div|h\d|br|li)\b", RegexOptions.IgnoreCase))
                    text.Append('\n');
            }
            text.Append(Text(body.Substring(last)));
            _page.Text = text.ToString();
            _page.Links.Clear();
            foreach (var link in links) _page.Links.Add(link);
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }

        private static string Text(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, @"\s+", " "));
        }

        private static string Attribute(string attributes, string name)
        {
            return WebUtility.HtmlDecode(Regex.Match(attributes, name + "\\s*=\\s*[\"']([^\"']*)", RegexOptions.IgnoreCase).Groups[1].Value);
        }

        private async void OnLinkClicked(string attributes)
        {
            string href = Attribute(attributes, "href");
            if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                // Two javascript: hrefs are recognized by their text alone: window.close() raises
                // WindowCloseRequested and the fullscreen calls set ContainsFullScreenElement; any
                // other is dropped, where the real control would run it as script.
                if (href.Contains("window.close()"))
                    WindowCloseRequested?.Invoke(this, null);
                else if (href.Contains("requestFullscreen()") || href.Contains("exitFullscreen()"))
                {
                    ContainsFullScreenElement = href.Contains("requestFullscreen()");
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                }
                return;
            }
            string uri = new Uri(new Uri(Source), href).AbsoluteUri;
            if (Attribute(attributes, "target") != "_blank") { Navigate(uri); return; }

            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            if (e.Deferral != null) await e.Deferral.Completed.Task;
            // When the handler neither handles the request nor supplies a window, nothing opens,
            // whereas the real control then opens its own popup window.
            if (!e.Handled && e.NewWindow != null) e.NewWindow.Navigate(uri);
        }
    }
}
