// Stand-in for the WebView2 control and its CoreWebView2 (the Microsoft.Web.WebView2 package, which
// the project takes on Windows instead), as the Edge runtime does not run here. Called members only.
// The page is this process's standard input and output: Navigate writes the document it was given and
// the scripts that run on it, every line read is a message the page posts, and every message posted
// to the page is written as a line of JSON.
#nullable disable
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Deny }

    public enum CoreWebView2WebResourceContext { All }

    public sealed class WebView2RuntimeNotFoundException : Exception;

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Only creates the data folder; no browser runtime is looked for, so this never throws
        /// WebView2RuntimeNotFoundException as WebView2 does when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// A fixed value, where WebView2 reports the installed runtime's version.
        /// </summary>
        public string BrowserVersionString => "stand-in";

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);
    }

    public sealed record CoreWebView2WebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers);

    public sealed record CoreWebView2WebResourceRequest(string Uri);

    public sealed class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Every flag starts false here, whereas WebView2 starts most of them true.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2(Control host, CoreWebView2Environment environment)
    {
#pragma warning disable CS0067 // a page here never asks for a permission, a download or a window
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Settings Settings { get; } = new();

        public CoreWebView2Environment Environment { get; } = environment;

        /// <summary>
        /// The resource context is ignored here, so a pattern applies to requests of every kind.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
            => filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var id = (++lastScript).ToString();
            scripts.Add(id, javaScript);
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) => scripts.Remove(id);

        /// <summary>
        /// Runs synchronously, raises WebResourceRequested only when a filter matches, and prints
        /// the response's status and size and every registered script instead of loading a page.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            var requested = new CoreWebView2WebResourceRequestedEventArgs(uri);
            if (!starting.Cancel && filters.Any(filter => filter.IsMatch(uri)))
            {
                WebResourceRequested?.Invoke(this, requested);
            }

            if (requested.Response is not { } response)
            {
                Console.WriteLine((starting.Cancel ? "navigation cancelled: " : "not served: ") + uri);
                return;
            }

            using var document = new MemoryStream();
            response.Content.CopyTo(document);
            source = uri;
            Console.WriteLine($"{response.StatusCode} {response.ReasonPhrase} {uri} {document.Length} bytes");
            foreach (var script in scripts.Values)
            {
                Console.WriteLine(script);
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine(webMessageAsJson);

        /// <summary>The page posts a message: raised on the UI thread, from the current document.</summary>
        internal void PostFromPage(string webMessageAsJson)
            => host.BeginInvoke(() => WebMessageReceived?.Invoke(this, new(source, webMessageAsJson)));

        readonly List<Regex> filters = [];
        readonly Dictionary<string, string> scripts = [];
        int lastScript;
        string source = "about:blank";
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Creates the page once, and starts reading its messages from standard input.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 is null)
            {
                var core = CoreWebView2 = new CoreWebView2(this, environment);
                new Thread(() =>
                {
                    while (Console.ReadLine() is { } line)
                    {
                        core.PostFromPage(line);
                    }
                }) { IsBackground = true }.Start();
            }

            return Task.CompletedTask;
        }
    }
}
