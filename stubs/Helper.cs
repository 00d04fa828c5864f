/*
 * Stand-in for the printer helper that the setup installs: the real helper is a separate program
 * that this repository does not hold. It does only what Setup and HelperLifecycle rely on. It owns
 * the helper mutex (a second copy exits at once), answers the health probe on 127.0.0.1:17481, and
 * when the stop event is set it stops listening, releases the mutex and exits.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Syvotix.LabelPrint {
    static class Helper {
        static void Main() {
            bool created;
            using (var mutex = new Mutex(true, @"Local\SYVOTIX.LabelPrint.Helper", out created)) {
                if (!created) return;
                using (var stop = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SYVOTIX.LabelPrint.Stop"))
                using (var listener = new HttpListener()) {
                    listener.Prefixes.Add("http://127.0.0.1:17481/");
                    listener.Start();
                    new Thread(() => Serve(listener)) { IsBackground = true }.Start();
                    stop.WaitOne();
                    listener.Close();
                }
                mutex.ReleaseMutex();
            }
        }

        static void Serve(HttpListener listener) {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                bool health = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/health";
                HttpListenerResponse response = context.Response;
                response.StatusCode = health ? 200 : 404;
                response.Headers["Access-Control-Allow-Origin"] = "https://erp.example";
                response.Headers["X-Content-Type-Options"] = "nosniff";
                if (health) response.Headers["X-SYVOTIX-Label-Print"] = "1";
                response.ContentType = "application/json; charset=utf-8";
                byte[] body = Encoding.UTF8.GetBytes(health ? "{\"status\":\"ok\"}" : "{\"error\":\"not found\"}");
                response.ContentLength64 = body.Length;
                try { response.OutputStream.Write(body, 0, body.Length); response.Close(); } catch (Exception) { }
            }
        }
    }
}
