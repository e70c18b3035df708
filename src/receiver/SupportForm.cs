/*
 * Runs a fixed-size consent dialog: the user enters an eight-digit code, the form posts it to the
 * help server, and on success it passes the returned peer id and grant to the desktop session so
 * remote control can start. The receiverGrant field is the shared state. A successful consent sets
 * it, and withdrawal, an "ended" status or a failed status request clears it. Whether it is set
 * decides which button is enabled. Clicks go through RunAction, which the busy flag serializes,
 * while a two-second timer polls the session phase. Closing waits until any live grant is
 * withdrawn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class SupportForm : Form {
    const string WebsiteHost = "helpdesk.example";
    internal const string AppTitle = WebsiteHost + " — Zdalna pomoc";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply is not a success status and Post reports it as an
    /// HTTP error. The six-second timeout reaches the handlers as TaskCanceledException.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = true }) { Timeout = TimeSpan.FromSeconds(6) };
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly SessionLogo logo = new SessionLogo();
    readonly Label status = new Label();
    readonly TextBox code = new TextBox();
    readonly Button main = new Button(), cancel = new Button();
    /// <summary>
    /// Set from a successful consent response and cleared by every path that ends the session.
    /// Withdraw and the status poll send it back to the server.
    /// </summary>
    string receiverGrant;
    readonly Timer poll = new Timer { Interval = 2000 };
    /// <summary>
    /// Stops overlapping actions: a second click, a poll-triggered withdrawal or a close request
    /// returns early while an action is still awaiting the server.
    /// </summary>
    bool busy;
    readonly DesktopSession desktop = new DesktopSession();
    /// <summary>
    /// polling keeps timer ticks from overlapping, because the async Tick handler returns at its
    /// first await while the timer keeps firing. closing lets the re-posted Close pass through
    /// EndBeforeClose.
    /// </summary>
    bool closing, polling;
    internal SupportForm() {
        Text = AppTitle; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font; Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(19, 24, 32); ForeColor = Color.White;
        ClientSize = new Size(518, 386); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30, 22, 30, 20), ColumnCount = 1, RowCount = 7 };
        foreach (int height in new[] { 82, 42, 49, 44, 49, 44, 32 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(logo, 0, 0);
        var title = new LinkLabel {
            Dock = DockStyle.Fill, Text = AppTitle, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = ForeColor,
            LinkColor = Color.FromArgb(152, 206, 255),
            ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.AlwaysUnderline,
            TabStop = true, AccessibleDescription = "Otwiera stronę helpdesk.example w przeglądarce."
        };
        // The default link spans the whole text. It is replaced with one over the first
        // WebsiteHost.Length characters, which is the host-name prefix of AppTitle, so only that
        // part is clickable.
        title.Links.Clear();
        title.Links.Add(0, WebsiteHost.Length);
        title.LinkClicked += (source, args) => OpenWebsite();
        layout.Controls.Add(title, 0, 1);
        var guidance = MakeLabel(
            "Wpisz kod od serwisanta. Wyrażając zgodę, zezwalasz na zdalne sterowanie pulpitem.",
            10, ForeColor);
        // Nine characters leave room for one separator inside the eight digits. Consent strips
        // spaces, so "1234 5678" becomes "12345678" and passes.
        code.MaxLength = 9;
        main.Text = "Wyrażam zgodę na pomoc";
        main.Click += async (source, args) => await RunAction(Consent);
        cancel.Click += async (source, args) => await RunAction(Withdraw);
        cancel.Text = "Cofnij zgodę";
        layout.Controls.Add(guidance, 0, 2);
        code.Font = new Font("Consolas", 18);
        code.TextAlign = HorizontalAlignment.Center;
        code.BackColor = Color.FromArgb(31, 39, 51); code.ForeColor = Color.White; code.Width = 230;
        code.Anchor = AnchorStyles.Top;
        layout.Controls.Add(code, 0, 3);
        var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Top, WrapContents = false };
        StyleButton(main, Color.FromArgb(30, 102, 178));
        // No grant exists yet, so only consenting is possible at start.
        StyleButton(cancel, Color.FromArgb(50, 60, 75)); cancel.Enabled = false;
        buttons.Controls.Add(main); buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons, 0, 4);
        AcceptButton = main;
        status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleCenter;
        status.ForeColor = Color.FromArgb(174, 204, 236);
        layout.Controls.Add(status, 0, 5);
        if (desktop.UsesSciter) {
            var credit = new LinkLabel {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8), LinkColor = Color.FromArgb(181, 204, 230),
                Text = "This Application uses Sciter Engine (http://sciter.com/), copyright Terra Informatica Software, Inc."
            };
            credit.LinkClicked += delegate { Process.Start("https://sciter.com/"); };
            layout.Controls.Add(credit, 0, 6);
        }
        Controls.Add(layout);
        // The timer runs from construction, but ReadStatus returns at once until a grant exists.
        poll.Tick += async delegate { await ReadStatus(); };
        poll.Start();
        FormClosed += delegate { poll.Dispose(); };
        // Close goes through EndBeforeClose first. The FormClosed handlers dispose the timer,
        // desktop session and client only after that handler lets the close finish.
        FormClosing += EndBeforeClose;
        FormClosed += delegate { desktop.Dispose(); };
        FormClosed += delegate { http.Dispose(); };
    }
    void OpenWebsite() {
        try { Process.Start(new ProcessStartInfo("https://helpdesk.example") { UseShellExecute = true }); }
        catch (Win32Exception) {
            MessageBox.Show(this, "Nie udało się otworzyć strony. Wpisz https://helpdesk.example w przeglądarce.", AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    Label MakeLabel(string text, float fontSize, Color color, FontStyle style = FontStyle.Regular) { return new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", fontSize, style), ForeColor = color }; }
    static void StyleButton(Button button, Color fill) {
        button.AutoSize = true; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
        button.ForeColor = Color.White; button.BackColor = fill; button.Padding = new Padding(10, 5, 10, 5);
    }
    /// <summary>
    /// While one action runs, further calls return immediately. Handled failures mark the logo
    /// ended and show text. InvalidOperationException already carries user-facing text from
    /// Consent, Post or StartEngine. The finally block derives button state from receiverGrant:
    /// after a failed launch, Withdraw has cleared it and consent is enabled again.
    /// </summary>
    async Task RunAction(Func<Task> action) {
        if (busy) return;
        busy = true; main.Enabled = false; cancel.Enabled = false; status.Text = "Kontakt z serwerem…";
        try { await action(); }
        catch (HttpRequestException) { logo.SetPhase("ended"); status.Text = "Nie udało się nawiązać połączenia HTTPS z serwerem pomocy."; }
        catch (TaskCanceledException) { logo.SetPhase("ended"); status.Text = "Serwer nie odpowiedział w wyznaczonym czasie."; }
        catch (InvalidOperationException e) { logo.SetPhase("ended"); status.Text = e.Message; }
        finally { busy = false; bool granted = receiverGrant != null; main.Enabled = !granted; cancel.Enabled = granted; }
    }
    /// <summary>
    /// Returns the JSON body as a dictionary. A 403 on /withdraw counts as already withdrawn and
    /// yields an empty result. A 403 on /status becomes phase "ended", so ReadStatus tears the
    /// session down. Any other non-2xx status becomes an InvalidOperationException with the numeric
    /// code.
    /// </summary>
    async Task<Dictionary<string, object>> Post(string route, object payload) {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, desktop.Api(route))) {
            request.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await http.SendAsync(request)) {
                if (route == "/withdraw" && response.StatusCode == HttpStatusCode.Forbidden)
                    return new Dictionary<string, object>();
                if (route == "/status" && response.StatusCode == HttpStatusCode.Forbidden)
                    return new Dictionary<string, object> { { "phase", "ended" } };
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Serwer pomocy zwrócił błąd HTTP " + (int)response.StatusCode + ".");
                string body = await response.Content.ReadAsStringAsync();
                return json.Deserialize<Dictionary<string, object>>(body);
            }
        }
    }
    async Task Consent() {
        string value = code.Text.Replace(" ", "");
        if (!Regex.IsMatch(value, "^[0-9]{8}$")) throw new InvalidOperationException("Kod musi zawierać osiem cyfr.");
        Dictionary<string, object> result = await Post("/consent", new {
            code = value,
            remote = true
        });
        // The grant is stored before launching, so if the launch fails, Withdraw (passed as
        // revoke) has a grant to send back to the server.
        receiverGrant = (string)result["receiverGrant"]; logo.SetPhase("consented"); code.Clear();
        await LaunchEngine(result, "receiverGrant", Withdraw);
        status.Text = "Zgoda przyjęta. Czekam na serwisanta.";
    }
    async Task Withdraw() {
        // The desktop is stopped and the grant cleared before the request. If the request then
        // throws, the local session is already over and RunAction re-enables consent.
        desktop.Stop();
        string grant = receiverGrant; receiverGrant = null; logo.SetPhase(null);
        await Post("/withdraw", new { receiverGrant = grant });
        logo.SetPhase("ended"); status.Text = "Zgoda została cofnięta.";
    }
    async Task ReadStatus() {
        // Skips while an action runs, while a previous poll is still in flight, or when there is
        // no consent.
        if (busy || polling || receiverGrant == null) return;
        polling = true;
        // This snapshot is compared after each await, so a reply for a grant that was withdrawn or
        // replaced in the meantime is dropped.
        string grant = receiverGrant;
        try {
            // An exited engine ends the consent through RunAction, which takes the busy flag like
            // a click does.
            if (desktop.Exited) await RunAction(Withdraw);
            else {
                Dictionary<string, object> result = await Post("/status", new { receiverGrant = grant });
                if (grant != receiverGrant || busy) return;
                string phase = (string)result["phase"];
                logo.SetPhase(phase);
                // Only "ended" drops the grant. Any phase other than "active" or "starting" shows
                // the waiting text.
                if (phase == "ended") {
                    desktop.Stop(); receiverGrant = null;
                    status.Text = "Sesja wygasła albo połączenie zostało zakończone.";
                } else status.Text = phase == "active" ? "Połączenie zestawione. Możesz zakończyć pomoc."
                    : phase == "starting" ? "Nawiązywanie połączenia…" : "Zgoda przyjęta. Czekam na serwisanta.";
            }
        }
        catch (HttpRequestException) {
            // A failed connection counts as the session's end. A timeout, by contrast, keeps the
            // grant so the user can still withdraw.
            if (grant != receiverGrant) return;
            desktop.Stop(); receiverGrant = null; logo.SetPhase("ended");
            status.Text = "Sesja wygasła albo połączenie zostało zakończone.";
        }
        catch (InvalidOperationException e) { if (grant == receiverGrant && !busy) { logo.SetPhase("ended"); status.Text = e.Message; } }
        catch (TaskCanceledException) { if (grant == receiverGrant) { logo.SetPhase("ended"); status.Text = "Serwer nie odpowiedział. Możesz zakończyć pomoc."; } }
        finally { polling = false; if (!busy) { main.Enabled = receiverGrant == null; cancel.Enabled = receiverGrant != null; } }
    }
    /// <summary>
    /// If the engine fails to start, the grant is revoked on the server, ignoring network failures
    /// of that call. The original launch error is then rethrown for RunAction to show.
    /// </summary>
    async Task LaunchEngine(Dictionary<string, object> result, string grantKey, Func<Task> revoke) {
        try { StartEngine(result, grantKey); }
        catch (InvalidOperationException) {
            try { await revoke(); } catch (HttpRequestException) { } catch (TaskCanceledException) { }
            throw;
        }
    }
    /// <summary>
    /// Maps OS and file errors from starting the engine to InvalidOperationException, the type that
    /// LaunchEngine and RunAction turn into status text.
    /// </summary>
    void StartEngine(Dictionary<string, object> result, string grantKey) {
        try { desktop.Start((string)result["peerId"], (string)result[grantKey]); }
        catch (Win32Exception) { throw new InvalidOperationException("Windows nie uruchomił silnika zdalnego pulpitu."); }
        catch (IOException) { throw new InvalidOperationException("Nie udało się rozpakować silnika zdalnego pulpitu."); }
        catch (UnauthorizedAccessException) { throw new InvalidOperationException("Windows odmówił dostępu do plików silnika."); }
    }
    /// <summary>
    /// The first close attempt is always cancelled. If an action is running, the close is dropped
    /// and the user must close again. Otherwise any grant is withdrawn first. Close is then
    /// re-posted with BeginInvoke so it runs after this handler returns, and the closing flag lets
    /// that second pass go through.
    /// </summary>
    async void EndBeforeClose(object sender, FormClosingEventArgs args) {
        if (closing) return;
        args.Cancel = true;
        if (busy) return;
        if (receiverGrant != null) await RunAction(Withdraw);
        closing = true;
        BeginInvoke((Action)Close);
    }
}
