// Stand-in for the help-desk server at helpdesk.example, for runs and tests on this machine: sessions live in memory.
// Technician's side: POST /sessions answers {code}; POST /phase {code, phase} sets starting, active or ended.
// Receiver's side: POST /consent, /status and /withdraw, as the receiver calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class HelpdeskServer {
    sealed class Session { internal string Code, PeerId, Grant, Phase; }
    static readonly List<Session> sessions = new List<Session>();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly Random random = new Random();
    static void Main(string[] args) {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8090/");
        listener.Start();
        Console.WriteLine("listening on " + string.Join(" ", listener.Prefixes));
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            int status = 200;
            object answer;
            try { answer = Answer(context.Request.Url.AbsolutePath, json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>(), ref status); }
            catch (ArgumentException) { status = 400; answer = new { error = "expected a JSON object" }; }
            string text = json.Serialize(answer);
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body + " -> " + status + " " + text);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status; context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
    static object Answer(string route, Dictionary<string, object> request, ref int status) {
        object code, grant, phase;
        request.TryGetValue("code", out code); request.TryGetValue("receiverGrant", out grant); request.TryGetValue("phase", out phase);
        Session byCode = sessions.Find(s => s.Code == code as string), byGrant = sessions.Find(s => s.Grant != null && s.Grant == grant as string);
        switch (route) {
            case "/sessions":
                byCode = new Session { Code = random.Next(100000000).ToString("D8"), PeerId = random.Next(100000000, 1000000000).ToString() };
                sessions.Add(byCode);
                return new { code = byCode.Code };
            case "/phase":
                if (byCode == null) break;
                if (phase as string != "starting" && phase as string != "active" && phase as string != "ended") { status = 400; return new { error = "phase must be starting, active or ended" }; }
                byCode.Phase = (string)phase;
                return new { };
            case "/consent":
                if (byCode == null || byCode.Grant != null) break;
                byCode.Grant = Guid.NewGuid().ToString("N"); byCode.Phase = "consented";
                return new { receiverGrant = byCode.Grant, peerId = byCode.PeerId };
            case "/status":
            case "/withdraw":
                if (byGrant == null) { status = 403; return new { error = "unknown grant" }; }
                if (route == "/withdraw") { byGrant.Phase = "ended"; return new { }; }
                return new { phase = byGrant.Phase };
        }
        status = 404;
        return new { error = "unknown code or route" };
    }
}
