/*
 * Brings the window of the process recorded for a stored account to the front. A POST body with
 * server and email is looked up through DatabaseManager.GetAccount, and the stored ProcessId is
 * used to find the running process and its main window, which is restored and focused with user32
 * calls. Responses are 200 on success and 404 when there is no account, no process id, the process
 * has exited or it has no main window. A body that cannot be read, or a lookup that throws, gets
 * 400; other methods get 405.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using MibeFen.Services;

namespace MibeFen.Handlers
{
    public class ApiFocusHandler : IRouteHandler
    {
        private readonly DatabaseManager _db;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Win32 ShowWindow command that restores a minimized or maximized window to its normal
        /// size and position.
        /// </summary>
        private const int SW_RESTORE = 9;

        public ApiFocusHandler(DatabaseManager db)
        {
            _db = db;
        }

        public Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody)
        {
            if (context.Request.HttpMethod == "POST")
            {
                try
                {
                    using (var doc = JsonDocument.Parse(requestBody))
                    {
                        // GetProperty throws when server or email is absent, which the outer catch
                        // turns into 400.
                        string server = doc.RootElement.GetProperty("server").GetString() ?? "";
                        string email = doc.RootElement.GetProperty("email").GetString() ?? "";

                        var account = _db.GetAccount(server, email);
                        if (account != null && account.ProcessId.HasValue)
                        {
                            try
                            {
                                // GetProcessById throws when no process has that id, e.g. a stale
                                // id after the program closed; the inner catch swallows it so the
                                // request falls through to 404.
                                using var proc = Process.GetProcessById(account.ProcessId.Value);
                                if (proc != null && !proc.HasExited)
                                {
                                    IntPtr hWnd = proc.MainWindowHandle;
                                    // MainWindowHandle is zero for a process without a main
                                    // window, so such a process is reported as not found.
                                    if (hWnd != IntPtr.Zero)
                                    {
                                        // Restoring first makes a minimized window visible before
                                        // it is given focus.
                                        ShowWindow(hWnd, SW_RESTORE);
                                        SetForegroundWindow(hWnd);
                                        return Task.FromResult(("{\"success\":true}", 200, "application/json"));
                                    }
                                }
                            }
                            catch { }
                        }

                        return Task.FromResult(("{\"error\":\"Process not found or offline.\"}", 404, "application/json"));
                    }
                }
                catch
                {
                    return Task.FromResult(("{\"error\":\"Bad Request\"}", 400, "application/json"));
                }
            }

            return Task.FromResult(("{\"error\":\"POST required\"}", 405, "application/json"));
        }
    }
}
