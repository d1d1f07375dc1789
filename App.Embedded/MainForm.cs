/*
 * Hosts a WebView2 page whose app pages are served from embedded resources, and links that page to
 * local services through JSON web messages. The constructor sets up the data folder, the learner
 * profile and LicenseService. Once the form is shown, WebView2 is started, browser features are
 * switched off, and the resource and message handlers are registered before the first navigation.
 * Each navigation first injects a bootstrap script that carries the current BuildState snapshot,
 * so the page starts with the profile and licence status. Page messages are handled one at a time
 * under messageLock, and each is answered with a result or an error that carries the request id.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ZenviTro.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace App.Embedded;

sealed class MainForm : Form
{
    private const string AppOrigin = "https://app.zenvitro.local",
        AppEntryUrl = "https://app.zenvitro.local/index.html";
    private static readonly JsonSerializerOptions
        JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string
        dataDirectory;
    private readonly WebView2 webView = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(15, 21, 31),
    };
    private readonly EmbeddedResourceLoader resources = new();
    private readonly LicenseService licenseService;

    private LearnerProfile profile;
    private readonly ReleaseSettings releaseSettings = new(ResourceStrings.C(), ResourceStrings.c(), ResourceStrings.D());
    /// <summary>
    /// Id of the bootstrap script that is currently registered, or null before the first injection.
    /// InjectBootstrapAsync uses it to remove the old script so that only one is ever registered.
    /// </summary>
    private string? bootstrapScriptId;
    /// <summary>
    /// Only one message is handled at a time. The async void handler can otherwise start a second
    /// run while the first is suspended at an await, and both would change profile and licence
    /// state at once.
    /// </summary>
    private readonly SemaphoreSlim messageLock = new(1, 1);
    public MainForm() : this(null) { }
    internal MainForm(string? dataDirectoryOverride)
    {
        Text = ResourceStrings.d();
        BackColor = Color.FromArgb(15, 21, 31);
        Width = 1320;
        Height = 900;
        MinimumSize = new(900, 650);
        StartPosition = FormStartPosition.CenterScreen;
        string? processPath = Environment.ProcessPath;
        if (processPath is not null) Icon = Icon.ExtractAssociatedIcon(processPath);
        // The data directory is created before LoadProfile and ProtectedStore use it, because both
        // build file paths inside it.
        dataDirectory = dataDirectoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ResourceStrings.E(), ResourceStrings.d());
        Directory.CreateDirectory(dataDirectory);
        profile = LoadProfile();
        ProtectedStore store = new(Path.Combine(dataDirectory, ResourceStrings.e()), new WindowsStateProtector());
        licenseService = new(releaseSettings, store, new DodoClient(new HttpClient(), releaseSettings.ApiBase), LicenseService.MachineIdentity());
        Controls.Add(webView);
        // WebView2 setup is deferred until the form is first shown. InitWebViewAsync catches its
        // own failures and closes the form, so no exception escapes this async lambda.
        Shown += async (sender, args) =>
        {
            await InitWebViewAsync();
        };
    }
    private async Task InitWebViewAsync()
    {
        try
        {
            // The WebView2 user data folder lives inside dataDirectory, so browser state stays
            // next to the profile and licence store.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDirectory, ResourceStrings.X()));
            await webView.EnsureCoreWebView2Async(environment);
            var core = webView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Every permission prompt is denied, every download is cancelled, and new-window
            // requests are marked handled so that no popup window opens.
            core.PermissionRequested += static (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += static (_, e) => e.Cancel = true;
            core.NewWindowRequested += static (_, e) => e.Handled = true;
            // Any top-level navigation that fails IsAppUri is cancelled, which keeps the view on
            // the app's own page.
            core.NavigationStarting += static (_, e) =>
            {
                if (!IsAppUri(e.Uri)) e.Cancel = true;
            };
            core.AddWebResourceRequestedFilter(ResourceStrings.x(), CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            await NavigateAsync();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowFatalError(ResourceStrings.Y());
        }
        catch (Exception ex)
        {
            ShowFatalError(ResourceStrings.y() + ex.GetType().Name);
        }
    }
    private void ShowFatalError(string message)
    {
        MessageBox.Show(this, message, ResourceStrings.d(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }
    /// <summary>
    /// Only scheme, host, port 443 and path are compared, so query and fragment are ignored. Any
    /// URI that cannot be parsed as absolute returns false.
    /// </summary>
    private static bool IsAppUri(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
           && uri.Scheme == ResourceStrings.F() && uri.Host == ResourceStrings.f() && uri.Port == 443 && uri.AbsolutePath == ResourceStrings.G();
    /// <summary>
    /// JsonOptions uses the web defaults, so these anonymous properties reach the page in
    /// camelCase. Locked is always the negation of Activated.
    /// </summary>
    private object BuildState()
    {
        AccessStatus status = licenseService.Status();
        return new
        {
            Version = ResourceStrings.g(),
            Name = ResourceStrings.d(),
            Build = 2499,
            Profile = profile,
            Access = status,
            Locked = !status.Activated,
        };
    }
    private async Task InjectBootstrapAsync()
    {
        CoreWebView2 core = webView.CoreWebView2;
        // The previous script is removed before the new one is added, so stale state is never
        // injected twice. The new script runs only on the next document creation, not on the page
        // that is already loaded.
        if (bootstrapScriptId is not null) core.RemoveScriptToExecuteOnDocumentCreated(bootstrapScriptId);
        bootstrapScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(ResourceStrings.aP() + JsonSerializer.Serialize(BuildState(), JsonOptions) + ResourceStrings.ap());
    }
    private async Task NavigateAsync()
    {
        // The bootstrap is injected before Navigate so that the new document already sees the
        // fresh state.
        await InjectBootstrapAsync();
        // A new GUID is appended on every call. IsAppUri checks the path exactly, so the GUID has
        // to fall outside the path for NavigationStarting to allow it.
        webView.CoreWebView2.Navigate(ResourceStrings.aQ() + Guid.NewGuid().ToString(ResourceStrings.aq()));
    }
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        try
        {
            if (!IsAppUri(args.Request.Uri))
            {
                // Requests that match either prefix get no response set, so WebView2 handles them
                // itself. Every other request outside the app gets an empty 403.
                if (args.Request.Uri.StartsWith(ResourceStrings.H(), StringComparison.Ordinal)
                    || args.Request.Uri.StartsWith(ResourceStrings.h(), StringComparison.Ordinal))
                    return;
                args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 403, ResourceStrings.I(), ResourceStrings.i());
                return;
            }
            // Activation is read on each request, and every app URI gets the same one of two
            // embedded resources. A change in activation therefore shows only after the next load.
            bool activated = licenseService.Status().Activated;
            string resourceName = activated ? ResourceStrings.a() : ResourceStrings.A();
            byte[] content = resources.Load(resourceName);
            MemoryStream stream = new(content, false);
            args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, ResourceStrings.J(), ResourceStrings.j());
        }
        catch
        {
            args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(ResourceStrings.K())), 500, ResourceStrings.k(), ResourceStrings.i());
        }
    }
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!IsAppUri(args.Source)) return;
        string json = args.WebMessageAsJson;
        // The limit counts UTF-16 characters: 8 × 1024 × 1024 + 32 × 1024 = 8,421,376. A larger
        // message is dropped with no reply at all.
        if (json.Length > 8 * 1024 * 1024 + 32 * 1024) return;
        // The value -1 marks an id that has not been read yet. If parsing fails before Id is read,
        // or the page sends a negative id, no error reply is posted.
        long requestId = -1;
        await messageLock.WaitAsync();
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 56 });
            JsonElement root = document.RootElement;
            requestId = root.GetProperty(ResourceStrings.Z()).GetInt64();
            string? kind = root.GetProperty(ResourceStrings.z()).GetString();
            // If payload is absent it stays a default JsonElement. A later GetProperty on it then
            // throws, and the page receives the generic error.
            root.TryGetProperty(ResourceStrings.aA(), out JsonElement payload);
            object reply;
            switch (kind)
            {
                case var name when name == ResourceStrings.aa():
                    reply = BuildState();
                    break;
                case var name when name == ResourceStrings.aB():
                    LearnerProfile cleaned = LearnerProfile.Clean(
                        payload.GetProperty(ResourceStrings.ag()).GetString(),
                        payload.GetProperty(ResourceStrings.aH()).GetString());
                    // Clean runs before this check, so a name that becomes empty after cleaning is
                    // rejected. The profile field is assigned only after the check, so a rejected
                    // name never reaches the state.
                    if (cleaned.Name.Length == 0)
                        throw new InvalidDataException(ResourceStrings.ah());
                    // The new profile is saved and re-injected, so the next load starts with it.
                    // The current page gets the profile as the reply.
                    profile = cleaned;
                    SaveProfile();
                    await InjectBootstrapAsync();
                    reply = profile;
                    break;
                case var name when name == ResourceStrings.ab():
                    reply = await licenseService.Recheck();
                    break;
                case var name when name == ResourceStrings.aC():
                    OpenExternal(ResourceStrings.aj());
                    reply = new { Opened = true };
                    break;
                case var name when name == ResourceStrings.aE():
                    // The reply is posted before navigating, because the navigation replaces the
                    // document that is waiting for it. The return skips the shared Reply below,
                    // but the finally block still releases the lock.
                    Reply(requestId, new { Reloading = true });
                    await NavigateAsync();
                    return;
                case var name when name == ResourceStrings.ae():
                    reply = ExportProgress(payload.GetProperty(ResourceStrings.aJ()).GetString() ?? ResourceStrings.M());
                    break;
                case var name when name == ResourceStrings.aF():
                    reply = ImportProgress();
                    break;
                case var name when name == ResourceStrings.af():
                    OpenExternal(ResourceStrings.aK());
                    reply = new { Opened = true };
                    break;
                case var name when name == ResourceStrings.ac():
                    // Checkout opens only when the release settings are configured. Otherwise the
                    // page gets this InvalidDataException message.
                    if (!releaseSettings.IsConfigured)
                        throw new InvalidDataException(ResourceStrings.aI());
                    OpenExternal(releaseSettings.CheckoutUrl);
                    reply = new { Opened = true };
                    break;
                case var name when name == ResourceStrings.aD():
                    reply = await licenseService.Activate(payload.GetProperty(ResourceStrings.ai()).GetString() ?? ResourceStrings.M());
                    break;
                case var name when name == ResourceStrings.ad():
                    reply = await licenseService.Deactivate();
                    break;
                case var name when name == ResourceStrings.aG():
                    AccessStatus status = licenseService.Status();
                    Clipboard.SetText(ResourceStrings.ak() + Environment.OSVersion.Version
                        + ResourceStrings.aL() + webView.CoreWebView2.Environment.BrowserVersionString
                        + ResourceStrings.al() + (status.Activated ? ResourceStrings.am() : ResourceStrings.aM())
                        + ResourceStrings.aN() + releaseSettings.IsConfigured);
                    reply = new { Message = ResourceStrings.an() };
                    break;
                default:
                    throw new InvalidDataException(ResourceStrings.aO());
            }
            Reply(requestId, reply);
        }
        catch (Exception ex)
        {
            // Only InvalidDataException messages reach the page. Any other exception, such as a
            // missing property or a JSON parse error, is reported with one generic text.
            string message = ex is InvalidDataException ? ex.Message : ResourceStrings.ao();
            if (requestId >= 0)
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { Type = ResourceStrings.L(), Id = requestId, Error = message }, JsonOptions));
        }
        finally
        {
            messageLock.Release();
        }
    }
    private void Reply(long requestId, object result)
        => webView.CoreWebView2.PostWebMessageAsJson(
            JsonSerializer.Serialize(new { Type = ResourceStrings.L(), Id = requestId, Result = result }, JsonOptions));
    private LearnerProfile LoadProfile()
    {
        try
        {
            // A missing file, bad JSON or a null result all lead to a usable profile. Null comes
            // through Clean as Clean(null, null), and exceptions fall to the default.
            LearnerProfile? stored = JsonSerializer.Deserialize<LearnerProfile>(File.ReadAllText(Path.Combine(dataDirectory, ResourceStrings.l())), JsonOptions);
            return LearnerProfile.Clean(stored?.Name, stored?.Audio);
        }
        catch
        {
            return new(ResourceStrings.M(), ResourceStrings.m());
        }
    }
    private void SaveProfile()
    {
        string path = Path.Combine(dataDirectory, ResourceStrings.l()),
               tempPath = path + ResourceStrings.N();
        // Writing to a temporary file and then moving it over the target means a failed write
        // leaves the earlier profile file intact.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(profile, JsonOptions));
        File.Move(tempPath, path, true);
    }
    private object ExportProgress(string data)
    {
        // The backup text is validated before the save dialog opens, so the dialog appears only
        // for data that passes ProgressBackup.Validate.
        string? backup = ProgressBackup.Validate(data);
        using SaveFileDialog dialog = new()
        {
            Title = ResourceStrings.n(),
            Filter = ResourceStrings.O(),
            FileName = ResourceStrings.o() + DateTime.Now.ToString(ResourceStrings.P()) + ResourceStrings.p(),
            AddExtension = true,
            DefaultExt = ResourceStrings.Q(),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return new { Cancelled = true };
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(dialog.FileName, backup!, new UTF8Encoding(false));
        return new { Saved = true };
    }
    private object ImportProgress()
    {
        using OpenFileDialog dialog = new()
        {
            Title = ResourceStrings.q(),
            Filter = ResourceStrings.O(),
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { Cancelled = true };
        FileInfo file = new(dialog.FileName);
        // The size check happens before reading, so a file over 8 × 1024 × 1024 = 8,388,608 bytes
        // is never loaded into memory.
        if (file.Length > 8L * 1024 * 1024)
            throw new InvalidDataException(ResourceStrings.R());
        string backup = ProgressBackup.Validate(File.ReadAllText(dialog.FileName))!;
        if (MessageBox.Show(this, ResourceStrings.r(), ResourceStrings.S(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return new { Cancelled = true };
        // Nothing is written here. The validated text is handed back to the page only after the
        // user confirms the prompt.
        return new { Backup = backup };
    }
    private static void OpenExternal(string url)
    {
        // Only URLs that start with one of the two prefixes are handed to the shell, which opens
        // them with the default handler.
        if (!url.StartsWith(ResourceStrings.s(), StringComparison.Ordinal)
            && !url.StartsWith(ResourceStrings.T(), StringComparison.Ordinal))
            throw new InvalidDataException(ResourceStrings.t());
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
