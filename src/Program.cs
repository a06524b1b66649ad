using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PptWinAgent
{
    /// <summary>
    /// Reads one JSON command a line from stdin and answers with JSON events on stdout.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var utf8 = new UTF8Encoding(false);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
            var stdin = new StreamReader(Console.OpenStandardInput(), utf8);

            OleMessageFilter.Register();
            var dispatcher = new StaDispatcher();
            var controller = new PowerPointController();
            var license = new LicenseGuard();
            var clicker = new ClickerHook(controller, dispatcher);
            clicker.Install();

            var handled = new AutoResetEvent(false);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = stdin.ReadLine()) != null)
                {
                    // One line at a time: under Mono, posts made while the UI thread is busy can run out of order.
                    string captured = line;
                    dispatcher.Post(() =>
                    {
                        try { HandleLine(captured, controller, license); }
                        finally { handled.Set(); }
                    });
                    handled.WaitOne();
                }
                dispatcher.Post(Application.ExitThread);
            });
            reader.IsBackground = true;
            reader.Start();

            Application.Run();

            clicker.Dispose();
            controller.Dispose();
            OleMessageFilter.Revoke();
        }

        public static void HandleLine(string line, PowerPointController controller, LicenseGuard license)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            Dictionary<string, object> request;
            try
            {
                request = JsonCodec.DeserializeObject(line);
                if (request == null) throw new FormatException("The line is not a JSON object");
            }
            catch (Exception ex)
            {
                JsonCodec.WriteError("", "BAD_REQUEST", ex.Message, line, null);
                return;
            }

            string id = JsonCodec.GetString(request, "id", "");
            string cmd = JsonCodec.GetString(request, "cmd", "");
            try
            {
                object result = Execute(cmd, JsonCodec.GetDict(request, "payload"), id, controller, license);
                if (result != null) JsonCodec.WriteEvent(cmd + "_RESULT", result, id);
                JsonCodec.WriteAck(id, true, null, null);
            }
            catch (AgentCommandException ex)
            {
                JsonCodec.WriteAck(id, false, ex.ErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                JsonCodec.WriteError(cmd, "INTERNAL_ERROR", ex.Message, ex.ToString(), id);
                JsonCodec.WriteAck(id, false, "INTERNAL_ERROR", ex.Message);
            }
            finally
            {
                license.SetShowProtected(controller.IsShowing);
            }
        }

        /// <summary>
        /// Runs one command and returns the data for its _RESULT event, or null when it has none.
        /// </summary>
        public static object Execute(string cmd, Dictionary<string, object> p, string id, PowerPointController controller, LicenseGuard license)
        {
            string filePath = JsonCodec.GetString(p, "filePath", "");
            switch (cmd)
            {
                case "PREFLIGHT":
                    return controller.Preflight();
                case "STATUS":
                    return new Dictionary<string, object>
                    {
                        {"showing", controller.IsShowing},
                        {"pptAlive", controller.IsPowerPointAlive},
                        {"authorized", license.IsAuthorizedNow()},
                        {"graceDeadlineMs", license.GetGraceDeadlineMs()}
                    };
                case "INSPECT_PPT":
                    license.AssertAuthorizedForCommand(cmd, filePath);
                    return controller.InspectPpt(filePath, JsonCodec.GetString(p, "exportThumbsDir", ""), id);
                case "PRELOAD":
                    license.AssertAuthorizedForCommand(cmd, filePath);
                    controller.Preload(filePath);
                    return null;
                case "EXPORT_PDF_BACKUP":
                    license.AssertAuthorizedForCommand(cmd, filePath);
                    return new Dictionary<string, object> { {"outPath", controller.ExportPdfBackup(filePath, JsonCodec.GetString(p, "outPath", ""))} };
                case "CONVERT_PPT_TO_PPTX":
                    license.AssertAuthorizedForCommand(cmd, filePath);
                    return new Dictionary<string, object> { {"outPath", controller.ConvertPptToPptx(filePath, JsonCodec.GetString(p, "outPath", ""))} };
                case "OPEN_AND_SHOW":
                    license.AssertAuthorizedForCommand(cmd, filePath);
                    KeepClickerOptions(p);
                    controller.OpenAndShow(filePath, JsonCodec.GetString(p, "displayDeviceName", ""), JsonCodec.GetInt(p, "startSlide", 1),
                        GetBounds(p), GetHandle(p, "backdropHwnd"), GetHandle(p, "hudHwnd"), p.ContainsKey("launchId") ? p["launchId"] : null);
                    return null;
                case "REATTACH_SHOW":
                    license.AssertFeatureForCommand(cmd, "PPT_CORE");
                    KeepClickerOptions(p);
                    return controller.ReattachShow(JsonCodec.GetString(p, "displayDeviceName", ""), GetBounds(p), GetHandle(p, "backdropHwnd"), GetHandle(p, "hudHwnd"));
                case "NEXT":
                    controller.NextSlide();
                    return null;
                case "PREV":
                    controller.PrevSlide();
                    return null;
                case "GOTO":
                    controller.GotoSlide(JsonCodec.GetInt(p, "index", 1));
                    return null;
                case "MEDIA_TOGGLE":
                    return new Dictionary<string, object> { {"toggled", controller.MediaToggle()} };
                case "STOP_SHOW":
                    controller.StopShow(JsonCodec.GetString(p, "reason", ""));
                    return null;
                case "FORCE_KILL":
                    return new Dictionary<string, object> { {"killed", controller.ForceKill()} };
                case "ENSURE_SHOW_LAYERING":
                    return controller.EnsureShowLayering(GetHandle(p, "backdropHwnd"), GetHandle(p, "hudHwnd"), GetBounds(p));
                case "GET_STAGE_LAYER_DIAG":
                    return controller.GetStageLayerDiag(GetHandle(p, "backdropHwnd"), GetHandle(p, "hudHwnd"));
                case "GET_HARDWARE_ID":
                    return license.GetHardwareIdentity(JsonCodec.GetBool(p, "refreshNonce", false));
                case "APPLY_LICENSE":
                    return license.ApplyLicense(JsonCodec.GetString(p, "license", ""), JsonCodec.GetString(p, "nonce", ""));
                case "SET_SHOW_GRACE":
                    bool active = license.SetShowGrace(JsonCodec.GetBool(p, "active", false), JsonCodec.GetString(p, "reason", ""));
                    return new Dictionary<string, object> { {"active", active}, {"graceDeadlineMs", license.GetGraceDeadlineMs()} };
                default:
                    throw new AgentCommandException("UNKNOWN_COMMAND", "Unknown command: " + cmd);
            }
        }

        private static void KeepClickerOptions(Dictionary<string, object> p)
        {
            ClickerHook.BlockEsc = JsonCodec.GetBool(p, "blockEsc", false);
            ClickerHook.EnableBlackKey = JsonCodec.GetBool(p, "enableBlackKey", false);
        }

        private static IntPtr GetHandle(Dictionary<string, object> p, string key)
        {
            return new IntPtr((long)JsonCodec.GetDouble(p, key, 0));
        }

        private static Rectangle? GetBounds(Dictionary<string, object> p)
        {
            if (!(p.ContainsKey("previewBounds") && p["previewBounds"] is Dictionary<string, object>)) return null;
            var b = JsonCodec.GetDict(p, "previewBounds");
            return new Rectangle(JsonCodec.GetInt(b, "x", 0), JsonCodec.GetInt(b, "y", 0), JsonCodec.GetInt(b, "width", 0), JsonCodec.GetInt(b, "height", 0));
        }
    }
}
