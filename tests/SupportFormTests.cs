using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives SupportForm through its own controls against the help-desk server stand-in and the engine stand-in.
public sealed class SupportFormTests : IDisposable {
    static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Tests rewrite, corrupt or delete this file to steer what the receiver unpacks.
    /// </summary>
    static readonly string archive = Path.Combine(Path.GetDirectoryName(typeof(SupportForm).Assembly.Location), "engine.zip");
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own server and port.
    /// </summary>
    readonly string api = "http://127.0.0.1:" + FreePort();
    readonly List<string> log = new List<string>();
    readonly Process server;
    SupportForm form;

    /// <summary>
    /// The environment variable is set for the whole process before any form exists. Waiting for
    /// the "listening" line keeps requests from racing the listener's start.
    /// </summary>
    public SupportFormTests() {
        PackEngine(false);
        Environment.SetEnvironmentVariable("HELPDESK_API", api);
        server = Process.Start(new ProcessStartInfo(Path.Combine(bin, "HelpdeskServer.exe"), api + "/") { UseShellExecute = false, RedirectStandardOutput = true });
        // Output lines arrive on another thread while Logged reads the list, hence the lock.
        server.OutputDataReceived += (source, args) => { lock (log) if (args.Data != null) log.Add(args.Data); };
        server.BeginOutputReadLine();
        WaitFor(() => Logged("listening") != null);
    }

    public void Dispose() {
        // A form holding consent withdraws before it is disposed, so disposal can lag behind
        // Close.
        if (form != null && !form.IsDisposed) { form.Close(); WaitFor(() => form.IsDisposed); }
        server.Kill();
    }

    [Fact]
    public void OpeningShowsCodeBoxAndConsentAndTheSciterCreditOnlyWhenTheEngineHasSciter() {
        Open();
        Assert.True(Code.Visible);
        Assert.True(ConsentButton.Enabled);
        Assert.False(WithdrawButton.Enabled);
        // Without sciter.dll in the archive, the credit row is empty.
        Assert.Null(Row(6));
        form.Close();
        PackEngine(true);
        Open();
        Assert.Contains("Sciter", Row(6).Text);
    }

    [Fact]
    public void ConsentWithASpacedCodeStartsTheEngineWithThePeerAndGrant() {
        Open();
        string[] session = Consent();
        Assert.False(ConsentButton.Enabled);
        Assert.True(WithdrawButton.Enabled);
        WaitFor(() => EngineProcess(session) != 0);
    }

    [Fact]
    public void ConsentErrorsAreShownAndAFailedEngineStartWithdraws() {
        // A plain text file is an unreadable archive, which matters only once a consent gets as
        // far as starting the engine.
        File.WriteAllText(archive, "broken");
        Open();
        foreach (string wrong in new[] { "1234567", "1234567a" }) {
            Code.Text = wrong; ConsentButton.PerformClick();
            Assert.Equal("Kod musi zawierać osiem cyfr.", Status);
        }
        Code.Text = "00000000"; ConsentButton.PerformClick();
        WaitFor(() => Status == "Serwer pomocy zwrócił błąd HTTP 404.");
        // Exactly one /consent line shows that the seven-digit code and the code with a letter
        // never reached the server.
        Assert.Single(log, line => line.Contains("/consent"));
        // Nothing listens on a fresh free port, so the request fails to connect.
        Environment.SetEnvironmentVariable("HELPDESK_API", "http://127.0.0.1:" + FreePort());
        ConsentButton.PerformClick();
        WaitFor(() => Status == "Nie udało się nawiązać połączenia HTTPS z serwerem pomocy.");
        Environment.SetEnvironmentVariable("HELPDESK_API", api);
        // Run 0 uses the corrupt archive and run 1 a missing one. Both must end with the
        // extraction error and the grant marked ended on the server.
        for (int run = 0; run < 2; run++) {
            if (run == 1) File.Delete(archive);
            Code.Text = NewSession(); ConsentButton.PerformClick();
            WaitFor(() => Status == "Nie udało się rozpakować silnika zdalnego pulpitu." && ConsentButton.Enabled);
            Assert.Equal("ended", Phase(Logged("/consent")[2]));
        }
    }

    [Fact]
    public void WithdrawEndsTheSessionAndTheEngine() {
        Open();
        string[] session = Consent();
        WithdrawButton.PerformClick();
        WaitFor(() => Status == "Zgoda została cofnięta." && ConsentButton.Enabled);
        Assert.Equal("ended", Phase(session[2]));
        WaitFor(() => EngineProcess(session) == 0);
    }

    [Fact]
    public void PollingFollowsThePhaseAndWithdrawsWhenTheEngineEnds() {
        Open();
        string[] session = Consent();
        Technician("/phase", "{\"code\":\"" + session[0] + "\",\"phase\":\"active\"}");
        WaitFor(() => Status == "Połączenie zestawione. Możesz zakończyć pomoc.");
        Technician("/phase", "{\"code\":\"" + session[0] + "\",\"phase\":\"ended\"}");
        WaitFor(() => Status == "Sesja wygasła albo połączenie zostało zakończone." && ConsentButton.Enabled);
        WaitFor(() => EngineProcess(session) == 0);
        session = Consent();
        // Killing the engine from outside must make the form withdraw on its own.
        Process.GetProcessById(EngineProcess(session)).Kill();
        WaitFor(() => Status == "Zgoda została cofnięta." && ConsentButton.Enabled);
        Assert.Equal("ended", Phase(session[2]));
    }

    [Fact]
    public void ClosingWithConsentWithdrawsBeforeTheWindowCloses() {
        Open();
        string[] session = Consent();
        form.Close();
        // Close is held back while the withdrawal is in progress.
        Assert.False(form.IsDisposed);
        WaitFor(() => form.IsDisposed);
        Assert.Equal("ended", Phase(session[2]));
    }

    void Open() {
        // Work the form posts to this synchronization context runs on the test thread when WaitFor
        // calls DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form = new SupportForm();
        form.Show();
        WaitFor(() => form.Visible);
    }

    // Types a new session's code with a space in the middle, consents and answers the code, peer id and grant.
    string[] Consent() {
        Code.Text = NewSession().Insert(4, " "); ConsentButton.PerformClick();
        WaitFor(() => Status == "Zgoda przyjęta. Czekam na serwisanta." && WithdrawButton.Enabled);
        return Logged("/consent");
    }

    /// <summary>
    /// Column 0 of the form's first control holds row 3 the code box, row 4 the two buttons, row 5
    /// the status and row 6 the credit. An empty cell gives null.
    /// </summary>
    Control Row(int row) { return ((TableLayoutPanel)form.Controls[0]).GetControlFromPosition(0, row); }
    TextBox Code { get { return (TextBox)Row(3); } }
    Button ConsentButton { get { return (Button)Row(4).Controls[0]; } }
    Button WithdrawButton { get { return (Button)Row(4).Controls[1]; } }
    string Status { get { return Row(5).Text; } }

    // The last line the server stand-in printed with the text, and for a consent the code, peer id and grant.
    string[] Logged(string text) {
        lock (log) {
            string line = log.LastOrDefault(entry => entry.Contains(text));
            // The server's log line holds the request body with the code, then its answer with
            // receiverGrant before peerId. Groups 1, 3 and 2 are reordered to code, peer id and
            // grant.
            Match given = Regex.Match(line ?? "", "\"code\":\"(\\d+)\".*\"receiverGrant\":\"(\\w+)\",\"peerId\":\"(\\w+)\"");
            return line == null ? null : new[] { given.Groups[1].Value, given.Groups[3].Value, given.Groups[2].Value };
        }
    }

    /// <summary>
    /// The answer reads {"code":"12345678"}, and index 9 skips the nine characters before the
    /// digits.
    /// </summary>
    string NewSession() { return Technician("/sessions", "{}").Substring(9, 8); }

    /// <summary>
    /// {"phase":"active"} split on quotes gives "{", "phase", ":", "active", "}", so index 3 is the
    /// phase.
    /// </summary>
    string Phase(string grant) { return Technician("/status", "{\"receiverGrant\":\"" + grant + "\"}").Split('"')[3]; }

    string Technician(string route, string body) { using (var client = new WebClient()) return client.UploadString(api + route, body); }

    // The process id of the engine running with the peer id and grant, 0 when none runs.
    static int EngineProcess(string[] session) {
        foreach (string folder in Directory.GetDirectories("/proc")) {
            int id;
            try {
                // cmdline separates arguments with NUL, so the match requires the path to end in
                // engine.exe followed by exactly the peer id and grant. A process that exits
                // during the scan throws IOException and is skipped.
                if (int.TryParse(Path.GetFileName(folder), out id) && File.ReadAllText(folder + "/cmdline").Contains("engine.exe\0" + session[1] + "\0" + session[2] + "\0"))
                    return id;
            }
            catch (IOException) { }
        }
        return 0;
    }

    static void PackEngine(bool sciter) {
        File.Delete(archive);
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
            zip.CreateEntryFromFile(Path.Combine(bin, "engine.exe"), "engine.exe");
            // The entry is left empty because only its name is checked.
            if (sciter) zip.CreateEntry("sciter.dll");
        }
    }

    static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port, and the listener is stopped so that the
        // server can bind to it.
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void WaitFor(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            // The condition is polled every 20 ms, up to 15 seconds.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
