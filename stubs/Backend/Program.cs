// Stand-in for the inventory backend that PelnoVik talks to: it answers the agent's calls to
// /functions/v1/inventory-agent (register, sync) and /functions/v1/ticket-intake, keeps its state
// in memory and prints one line for each request it handled.
// Start: mono Backend.exe http://127.0.0.1:PORT/ [enrollment-key]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Backend
{
    /// <summary>
    /// Serves one request at a time in an endless HttpListener loop: the body is read as a JSON
    /// object, POSTs are dispatched by path, and any thrown exception becomes a 400, so every reply
    /// is a JSON object holding either an error field or the action's fields. Register compares the
    /// enrollment key and issues a fresh random id and token with status pending. Sync and ticket
    /// require that id and token, and sync also needs the fingerprint stored at registration.
    /// Folios count up from TK-00001 in arrival order.
    /// </summary>
    internal class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        private static readonly List<Dictionary<string, object>> Tickets = new List<Dictionary<string, object>>();
        private static string EnrollmentKey = "";

        private static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("Uso: Backend.exe http://127.0.0.1:PUERTO/ [clave-de-inscripción]"); return 2; }
            if (args.Length > 1) EnrollmentKey = args[1];
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Backend de inventario escuchando en " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                int status; Dictionary<string, object> answer;
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var request = Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                    var path = context.Request.Url.AbsolutePath;
                    if (context.Request.HttpMethod != "POST") status = Error(out answer, 405, "Método no permitido.");
                    else if (path == "/functions/v1/inventory-agent") status = Inventory(request, out answer);
                    else if (path == "/functions/v1/ticket-intake") status = Ticket(request, out answer);
                    else status = Error(out answer, 404, "Ruta desconocida: " + path);
                }
                catch (Exception ex) { status = Error(out answer, 400, ex.Message); }
                var data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private static int Inventory(Dictionary<string, object> request, out Dictionary<string, object> answer)
        {
            var action = Text(request, "action");
            var inventory = request.ContainsKey("device") ? request["device"] as Dictionary<string, object> : null;
            if (inventory == null) inventory = new Dictionary<string, object>();
            if (action == "register")
            {
                if (Text(request, "enrollment_key") != EnrollmentKey) return Error(out answer, 403, "Clave de inscripción inválida.");
                var device = new Device { Id = Guid.NewGuid().ToString(), Token = Guid.NewGuid().ToString("N"), Status = "pending", Fingerprint = Text(inventory, "fingerprint"), Inventory = inventory };
                Devices[device.Id] = device;
                Log("register", device);
                answer = new Dictionary<string, object> { { "device_id", device.Id }, { "device_token", device.Token }, { "status", device.Status } };
                return 200;
            }
            if (action == "sync")
            {
                Device device;
                if (!Authorized(request, out device)) return Error(out answer, 401, "Agente no autorizado");
                if (Text(inventory, "fingerprint") != device.Fingerprint) return Error(out answer, 409, "Este registro pertenece a otro equipo.");
                device.Inventory = inventory;
                Log("sync", device);
                answer = new Dictionary<string, object> { { "status", device.Status } };
                return 200;
            }
            return Error(out answer, 400, "Acción desconocida: " + action);
        }

        private static int Ticket(Dictionary<string, object> request, out Dictionary<string, object> answer)
        {
            Device device;
            if (!Authorized(request, out device)) return Error(out answer, 401, "Agente no autorizado");
            var folio = "TK-" + (Tickets.Count + 1).ToString("D5");
            Tickets.Add(new Dictionary<string, object> { { "folio", folio }, { "device_id", device.Id }, { "problem", Text(request, "problem") }, { "priority", Text(request, "priority") }, { "reference", Text(request, "reference") } });
            Log("ticket", device, " folio=" + folio + " prioridad=" + Text(request, "priority") + " problema=" + Text(request, "problem"));
            answer = new Dictionary<string, object> { { "ticket", new Dictionary<string, object> { { "folio", folio } } } };
            return 200;
        }

        private static bool Authorized(Dictionary<string, object> request, out Device device)
        {
            return Devices.TryGetValue(Text(request, "device_id"), out device) && device.Token == Text(request, "device_token");
        }

        private static int Error(out Dictionary<string, object> answer, int status, string message)
        {
            answer = new Dictionary<string, object> { { "error", message } };
            Console.WriteLine("error " + status + ": " + message);
            return status;
        }

        private static void Log(string action, Device device, string detail = "")
        {
            Console.WriteLine(action + " " + device.Id + " " + Text(device.Inventory, "hostname") + detail);
        }

        private static string Text(Dictionary<string, object> values, string name)
        {
            return values.ContainsKey(name) ? Convert.ToString(values[name]) : "";
        }

        private class Device
        {
            public string Id; public string Token; public string Status; public string Fingerprint;
            public Dictionary<string, object> Inventory;
        }
    }
}
