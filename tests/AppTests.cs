/*
 * Runs MainForm end to end with the test playing the page. Each Window points licence calls at the
 * local refusing server, captures standard output a line at a time, and waits for the served
 * document and its state script before a test begins. Messages are posted as JSON written with '
 * for ", and replies are picked out of the output by id. Dialogs are answered by polling the open
 * forms on one shared UI thread and clicking a chosen button. Tests run one at a time because they
 * share Console.Out, the current directory and environment variables.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using App.Embedded;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenviTro.Tests;

/// <summary>The jobs of the page, driven through MainForm as the page would; JSON is written with ' for ".</summary>
public class AppTests
{
    [Fact]
    public void StartServesTheLockedPageWithItsStateAndCancelsOtherNavigation()
    {
        using var window = new Window();
        Assert.StartsWith("200 OK https://app.zenvitro.local/index.html?v=", window.Document);
        // The size printed for the first document must equal the decrypted, decompressed locked
        // page, so the locked page is the one served at start.
        Assert.EndsWith($" {new EmbeddedResourceLoader().Load("locked").Length} bytes", window.Document);
        // Before any activation the state reports not activated but configured, because the test
        // settings name a product.
        Assert.Contains("'access':{'activated':false,'configured':true,", window.State.Replace('"', '\''));
        window.OnUiThread(() => window.Core.Navigate("https://example.com/index.html"));
        // Next("") takes the very next line, so the cancellation must be the first thing printed
        // after the navigation.
        Assert.Equal("navigation cancelled: https://example.com/index.html", window.Next(""));
    }

    [Fact]
    public void BundlesRefuseATamperedBlobAndAnyOtherKey()
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("App.Embedded.locked.bundle");
        var blob = new byte[stream.Length];
        stream.Read(blob, 0, blob.Length);
        // Flips the low bit of the last byte, which lies in the ciphertext for any non-empty page
        // after the 28-byte nonce and tag, so the GCM tag check fails.
        blob[^1] ^= 1;
        Assert.Throws<CryptographicException>(() => EmbeddedResourceLoader.DecryptAndDecompress("locked", blob));
        // A name other than the two pages pack.cs writes is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new EmbeddedResourceLoader().Load("other"));
    }

    [Fact]
    public void StateIsAnsweredAndOtherRequestsAreRefused()
    {
        using var window = new Window();
        // Slicing drops the assignment prefix and the final character, so the state reply must be
        // exactly the object the start script assigns.
        Assert.Equal("'result':" + window.State["window.zenvitro = ".Length..^1].Replace('"', '\''), window.Send(1, "state"));
        Assert.Equal("'error':'Unknown request.'", window.Send(2, "bogus"));
        // A message with no id is expected to get no reply line: the next line starting with {
        // must be the reply to id 3.
        window.Core.PostFromPage("{\"kind\":\"state\"}");
        window.Post(3, "state");
        Assert.StartsWith("{\"type\":\"reply\",\"id\":3,", window.Next("{"));
    }

    [Fact]
    public void SaveProfileRefusesAnEmptyNameAndKeepsTheLastGoodOne()
    {
        using var window = new Window();
        // The name comes back trimmed, e.g. " Asha " is stored as "Asha".
        Assert.Equal("'result':{'name':'Asha','audio':'en'}", window.Send(1, "saveProfile", "{'name':' Asha ','audio':'en'}"));
        // The control character is dropped and the space trimmed, leaving an empty name, which is
        // refused while the saved profile stays untouched.
        Assert.Equal("'error':'Enter a name.'", window.Send(2, "saveProfile", "{'name':'\\u0007 ','audio':'hi'}"));
        Assert.Contains("'profile':{'name':'Asha','audio':'en'}", window.Send(3, "state"));
        // The file on disk still holds the first profile, so a refused save writes nothing.
        Assert.Equal("{\"name\":\"Asha\",\"audio\":\"en\"}", File.ReadAllText(Path.Combine(window.Data, "profile.json")));
    }

    [Fact]
    public void LicenceRequestsAreRefusedOrFindNothingActivated()
    {
        using var window = new Window();
        Assert.Equal("'error':'Enter a licence key.'", window.Send(1, "activate", "{'key':' '}"));
        // The local licence server answers 403 to every request, so a well-formed key gets the
        // refusal message.
        Assert.Equal("'error':'The licence server refused this request.'", window.Send(2, "activate", "{'key':'ZT-KEY'}"));
        const string Status = "'result':{'activated':false,'configured':true,'message':'Enter your licence key to unlock ZenviTro.'}";
        // With nothing activated, recheck and deactivate both give the unactivated status without
        // calling the server.
        Assert.Equal(Status, window.Send(3, "recheck"));
        Assert.Equal(Status, window.Send(4, "deactivate"));
    }

    [Fact]
    public void LinksOpenTheirPages()
    {
        using var window = new Window();
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = window.Data;
        try
        {
            // Mono first runs a URL as a path below the working directory, so an opener placed there tells what was opened.
            string[] kinds = ["buy", "openHelp", "openPrivacy"];
            // Each URL doubles as a path below the data folder: its folders are made and an
            // executable shell script is written at the URL itself, which appends its own path to
            // "opened".
            string[] urls = ["https://checkout.dodopayments.com/buy/sellezo_prod_zenvitro", "https://zenvitro.app/help", "https://zenvitro.app/privacy"];
            for (var id = 0; id < 3; id++)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(urls[id]));
                File.WriteAllText(urls[id], "#!/bin/sh\necho $0 >> opened\n");
                Process.Start("chmod", "+x " + urls[id]).WaitForExit();
                Assert.Equal("'result':{'opened':true}", window.Send(id, kinds[id]));
            }

            // The openers run as separate processes, so the test waits up to 10 seconds for all
            // three lines.
            Assert.True(SpinWait.SpinUntil(() => File.Exists("opened") && File.ReadAllLines("opened").Length == 3, 10000));
            // The expected list is already in ordinal order (checkout before zenvitro.app, help
            // before privacy), so only the lines read back need sorting.
            Assert.Equal(urls.Select(url => Path.Combine(window.Data, url)), File.ReadAllLines("opened").OrderBy(line => line, StringComparer.Ordinal));
        }
        finally
        {
            // The working directory is process-wide, so it is put back even when an assertion
            // fails.
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void ReloadRepliesThenNavigatesAgain()
    {
        using var window = new Window();
        Assert.Equal("'result':{'reloading':true}", window.Send(1, "reload"));
        // The new document line must differ from the first one, which the start line consumed by
        // the constructor.
        Assert.NotEqual(window.Document, window.Next("200 OK https://app.zenvitro.local/index.html?v="));
        // The state script injected after the reload must be identical to the first.
        Assert.Equal(window.State, window.Next("window.zenvitro = "));
    }

    [Fact]
    public void ExportSavesOnlyABackupWhereTheUserChooses()
    {
        using var window = new Window();
        // "[1]" is JSON but not an object, so it is refused with no file dialog shown; a dialog
        // would leave Send waiting until it times out.
        Assert.Equal("'error':'This file is not a ZenviTro progress backup.'", window.Send(1, "exportProgress", "{'data':'[1]'}"));
        var file = Path.Combine(window.Data, "backup.json");
        // After ' becomes ", the escaped \' turn into \", so the data sent is {"lesson":3}.
        window.Post(2, "exportProgress", "{'data':'{\\'lesson\\':3}'}");
        window.Answer(dialog => FileName(dialog, file));
        Assert.Equal("'result':{'saved':true}", window.Reply(2));
        Assert.Equal("{\"lesson\":3}", File.ReadAllText(file));
        window.Post(3, "exportProgress", "{'data':'{}'}");
        // Cancelling the save dialog gives a cancelled reply and writes no file.
        window.Answer(dialog => dialog.CancelButton);
        Assert.Equal("'result':{'cancelled':true}", window.Reply(3));
    }

    [Fact]
    public void ImportRefusesLargeFilesAndAsksBeforeReplacingProgress()
    {
        using var window = new Window();
        var file = Path.Combine(window.Data, "backup.json");
        // The padding alone is 8 MiB, so the file as a whole is just over the limit.
        File.WriteAllText(file, "{\"pad\":\"" + new string('x', 8 * 1024 * 1024) + "\"}");
        window.Post(1, "importProgress");
        window.Answer(dialog => FileName(dialog, file));
        Assert.Equal("'error':'This backup is larger than 8 MiB.'", window.Reply(1));
        File.WriteAllText(file, "{\"lesson\":3}");
        foreach (var (id, answer, reply) in new[] { (2, "Yes", "'result':{'backup':'{\\u0022lesson\\u0022:3}'}"), (3, "No", "'result':{'cancelled':true}") })
        {
            window.Post(id, "importProgress");
            window.Answer(dialog => FileName(dialog, file));
            // Ampersands are removed because a button text may carry a mnemonic marker, as in
            // "&Yes".
            window.Answer(dialog => dialog.Controls.OfType<Button>().FirstOrDefault(button => button.Text.Replace("&", "") == answer));
            Assert.Equal(reply, window.Reply(id));
        }

        window.Post(4, "importProgress");
        // Cancelling the file dialog itself also gives a cancelled reply.
        window.Answer(dialog => dialog.CancelButton);
        Assert.Equal("'result':{'cancelled':true}", window.Reply(4));
    }

    [Fact]
    public void CopyDiagnosticsFillsTheClipboard()
    {
        using var window = new Window();
        Assert.Equal("'result':{'message':'Diagnostics copied to the clipboard.'}", window.Send(1, "copyDiagnostics"));
        // The clipboard is read on the UI thread; the WebView2 line carries the fixed version
        // string of the stub in stubs/.
        Assert.Equal($"OS: {Environment.OSVersion.Version}\nWebView2: stand-in\nLicence: not activated\nRelease configured: True", window.OnUiThread(Clipboard.GetText));
    }

    /// <summary>Types a file name into a file dialog and returns its accept button.</summary>
    static IButtonControl? FileName(Form dialog, string file)
    {
        // Only a form with an editable combo box is taken for a file dialog; any other gives null,
        // so Answer keeps looking.
        if (dialog.Controls.OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown) is not { } box)
        {
            return null;
        }

        box.Text = file;
        return dialog.AcceptButton;
    }

    /// <summary>A MainForm with a data folder of its own; the test is its page.</summary>
    sealed class Window : IDisposable
    {
        public Window()
        {
            // Set before the form is built, so its licence calls go to the shared local refusing
            // server.
            Environment.SetEnvironmentVariable("ZENVITRO_API_BASE", CoreTests.LicenceServerUrl.Value);
            // Each new Window replaces Console.Out, so only the latest window's lines are
            // captured.
            Console.SetOut(output);
            // The form is created and shown on the shared UI thread, which owns it for every later
            // Invoke.
            form = (MainForm)Ui.Value.Invoke(() =>
            {
                var created = new MainForm(Data);
                created.Show();
                return created;
            });
            // The start always prints the document line and then the state script, and both are
            // kept for comparison.
            Document = Next("200 ");
            State = Next("window.zenvitro = ");
        }

        /// <summary>
        /// One UI thread serves every window: Mono posts every await's continuation to the thread on
        /// which Windows Forms first ran.
        /// </summary>
        static readonly Lazy<Control> Ui = new(() =>
        {
            // The control's handle is created before the message loop starts, so Invoke on it
            // works as soon as Value returns.
            var started = new TaskCompletionSource<Control>();
            var thread = new Thread(() =>
            {
                var control = new Control();
                control.CreateControl();
                started.SetResult(control);
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks the first caller until the UI thread has its control ready.
            return started.Task.Result;
        });

        public string Data { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public string Document { get; }

        public string State { get; }

        public CoreWebView2 Core => form.Controls.OfType<WebView2>().Single().CoreWebView2;

        /// <summary>The next line the program writes that starts so, skipping others.</summary>
        public string Next(string start)
        {
            while (true)
            {
                // Waits up to 20 seconds for each line; lines that don't match are discarded for
                // good.
                Assert.True(output.Lines.TryTake(out var line, 20000), "no line starting " + start);
                if (line.StartsWith(start, StringComparison.Ordinal))
                {
                    return line;
                }
            }
        }

        /// <summary>
        /// Builds the message with ' and turns every ' into " before posting, so payloads are
        /// written the same way.
        /// </summary>
        public void Post(int id, string kind, string payload = "null")
            => Core.PostFromPage($"{{'id':{id},'kind':'{kind}','payload':{payload}}}".Replace('\'', '"'));

        /// <summary>What follows the type and id of the reply to that id.</summary>
        public string Reply(int id)
        {
            var start = $"{{\"type\":\"reply\",\"id\":{id},";
            // Cuts the reply prefix and the closing brace and writes " as ', e.g.
            // {"type":"reply","id":1,"result":{"opened":true}} gives 'result':{'opened':true}.
            return Next(start)[start.Length..^1].Replace('"', '\'');
        }

        public string Send(int id, string kind, string payload = "null")
        {
            Post(id, kind, payload);
            return Reply(id);
        }

        public T OnUiThread<T>(Func<T> action) => (T)form.Invoke(action);

        public void OnUiThread(Action action) => form.Invoke(action);

        /// <summary>Waits for a dialog in which a button can be chosen, and clicks it.</summary>
        public void Answer(Func<Form, IButtonControl?> choose)
        {
            // Polls on the UI thread for up to 20 seconds until one visible form other than the
            // main window yields a button, then clicks it.
            Assert.True(SpinWait.SpinUntil(() => OnUiThread(() =>
            {
                var button = Application.OpenForms.Cast<Form>().Where(open => open != form && open.Visible).Select(choose).FirstOrDefault(found => found is not null);
                button?.PerformClick();
                return button is not null;
            }), 20000), "no dialog to answer");
        }

        public void Dispose()
        {
            // Closes the form on its own thread before the data folder is deleted.
            form.Invoke(form.Close);
            Directory.Delete(Data, true);
        }

        readonly Output output = new();
        readonly MainForm form;
    }

    /// <summary>Standard output, a line at a time.</summary>
    sealed class Output : TextWriter
    {
        public BlockingCollection<string> Lines { get; } = new();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// The other Write overloads of TextWriter end up here one character at a time, so output
        /// splits at each \n with every \r dropped; a line is only queued once its \n arrives.
        /// </summary>
        public override void Write(char value)
        {
            if (value == '\n')
            {
                Lines.Add(line.ToString());
                line.Clear();
            }
            else if (value != '\r')
            {
                line.Append(value);
            }
        }

        readonly StringBuilder line = new();
    }
}
