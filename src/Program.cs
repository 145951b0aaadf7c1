/*
 * Collects hardware, operating system, network, update and installed-software details from a
 * Windows machine, posts them as JSON to a backend, and offers a small form for filing support
 * tickets. Main picks a mode from the first argument. Installing registers the device, copies the
 * executable into Program Files, schedules a sync every six hours and adds a desktop shortcut to
 * the ticket form. Registration stores the returned device id and token in a machine-protected
 * file, so syncs and tickets need it to have run first. Every request goes through PostTo, which
 * turns HTTP failures into exceptions carrying the backend's error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelnoVik
{
    internal class Program
    {
        private const string Version = "1.2.1";
        /// <summary>
        /// The base URL comes from the environment variable when it is set, else the fallback. Both
        /// endpoints below are built from it once, when the type initializes, so changing the
        /// variable only affects processes started afterwards.
        /// </summary>
        private static readonly string Backend = Environment.GetEnvironmentVariable("PELNOVIK_BACKEND") ?? "https://inventory-backend.example";
        private static readonly string Endpoint = Backend + "/functions/v1/inventory-agent";
        private static readonly string TicketEndpoint = Backend + "/functions/v1/ticket-intake";
        /// <summary>
        /// DefaultEnrollmentKey decodes this base64 text. It is used when no key is passed on the
        /// command line, and again when Sync re-registers a stale device.
        /// </summary>
        private const string EmbeddedEnrollmentKey = "";
        /// <summary>
        /// Lives under the machine-wide application data folder, so the SYSTEM scheduled task and
        /// interactive users share one config file.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tortevan", "Agent");
        /// <summary>
        /// Elsewhere in the program, the existence of this file is taken to mean the device is
        /// registered.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(DataDirectory, "agent.dat");
        /// <summary>
        /// One serializer is shared by request bodies, responses and the config file.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Used by ReportTicket to hide the console window when the desktop shortcut opens the
        /// ticket form.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        /// <summary>
        /// WinForms dialogs and MessageBox require a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Sets TLS 1.2 for every HttpWebRequest made later in the process, so it must run
            // before any request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                // Created up front so SaveConfig can write the config file without checking for
                // its folder.
                Directory.CreateDirectory(DataDirectory);
                // Only args[0] selects the mode, compared case-insensitively. args[1] is an
                // optional enrollment key for the two install modes, and any unrecognized first
                // argument falls through to Interactive.
                if (args.Length == 0) return StartElevatedInstall();
                if (args[0].Equals("--install", StringComparison.OrdinalIgnoreCase)) return Install(args.Length > 1 ? args[1] : null, false);
                if (args[0].Equals("--install-ui", StringComparison.OrdinalIgnoreCase)) return Install(args.Length > 1 ? args[1] : null, true);
                if (args[0].Equals("--sync", StringComparison.OrdinalIgnoreCase)) return Sync(false);
                if (args[0].Equals("--status", StringComparison.OrdinalIgnoreCase)) return ShowStatus();
                if (args[0].Equals("--report", StringComparison.OrdinalIgnoreCase)) return ReportTicket();
                return Interactive();
            }
            catch (Exception ex)
            {
                // Only the elevated --install-ui run has no console the user can see, so only it
                // gets a message box. Every mode writes the error to stderr and exits with 1.
                if (args.Length > 0 && args[0].Equals("--install-ui", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(ex.Message, "No fue posible instalar PelnoVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Console.Error.WriteLine("PelnoVik: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The runas verb with shell execute raises the UAC prompt. This process returns 0 as soon
        /// as the elevated copy starts and does not wait for it, so its exit code says nothing
        /// about whether the install succeeded. If the prompt is declined, Process.Start throws and
        /// the catch shows the cancellation notice.
        /// </summary>
        private static int StartElevatedInstall()
        {
            try
            {
                var executablePath = Application.ExecutablePath;
                Process.Start(new ProcessStartInfo(executablePath, "--install-ui")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                });
                return 0;
            }
            catch
            {
                MessageBox.Show("La instalación fue cancelada. Para instalar PelnoVik debes aceptar el permiso de administrador de Windows.", "PelnoVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
        }

        /// <summary>
        /// An already registered machine just syncs with console output. Otherwise it registers
        /// with the embedded key only, without copying files or scheduling anything.
        /// </summary>
        private static int Interactive()
        {
            Console.Title = "PelnoVik";
            Console.WriteLine("PelnoVik " + Version);
            Console.WriteLine("Inventario seguro de equipos Windows\n");
            if (File.Exists(ConfigPath)) return Sync(true);
            Console.WriteLine("Registrando el equipo de forma segura...");
            Register(DefaultEnrollmentKey());
            Console.WriteLine("\nEquipo registrado. Quedará pendiente de asignación en Tortevan Tickets.");
            Console.WriteLine("Para instalar la sincronización automática, ejecuta como administrador:\nPelnoVik.exe --install");
            return 0;
        }

        /// <summary>
        /// Registering comes first so the closing Sync has credentials. An existing config is kept
        /// as is, so a key passed to an already registered machine is ignored.
        /// </summary>
        private static int Install(string enrollmentKey, bool notify)
        {
            if (string.IsNullOrWhiteSpace(enrollmentKey)) enrollmentKey = DefaultEnrollmentKey();
            if (!File.Exists(ConfigPath)) Register(enrollmentKey.Trim());
            var installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PelnoVik");
            Directory.CreateDirectory(installDirectory);
            var installedPath = Path.Combine(installDirectory, "PelnoVik.exe");
            var currentPath = Application.ExecutablePath;
            // The copy is skipped when already running from the installed path, since copying the
            // running file onto itself would fail.
            if (!string.Equals(currentPath, installedPath, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(currentPath, installedPath, true);
            }
            // Creates a task that runs every 6 hours (/SC HOURLY /MO 6) as SYSTEM at the highest
            // run level. /F replaces a task of the same name, so reinstalling can be repeated. The
            // escaped inner quotes keep the Program Files path, which contains spaces, as one
            // argument to --sync.
            Run("schtasks.exe", "/Create /TN \"Tortevan Inventario\" /TR \"\\\"" + installedPath + "\\\" --sync\" /SC HOURLY /MO 6 /RU SYSTEM /RL HIGHEST /F");

            var publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            var oldScript = Path.Combine(publicDesktop, "Reportar problema a Tortevan.cmd");
            // Removes an older script shortcut of the same name before the .lnk is created.
            if (File.Exists(oldScript)) File.Delete(oldScript);
            var ticketShortcut = Path.Combine(publicDesktop, "Reportar problema a Tortevan.lnk");
            // Each path sits inside PowerShell single quotes, and PsQuote doubles any apostrophe
            // so a path such as O'Brien does not end the literal early. The ",0" in IconLocation
            // takes the first icon embedded in the executable.
            var shortcutCommand = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut('" + PsQuote(ticketShortcut) + "');" +
                "$s.TargetPath='" + PsQuote(installedPath) + "';" +
                "$s.Arguments='--report';" +
                "$s.WorkingDirectory='" + PsQuote(installDirectory) + "';" +
                "$s.IconLocation='" + PsQuote(installedPath) + ",0';" +
                "$s.Save()";
            // Run throws on a nonzero exit, so a failed shortcut creation aborts the install
            // before the sync.
            Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + shortcutCommand + "\"");

            Console.WriteLine("PelnoVik quedó instalado y sincronizará el inventario cada 6 horas.");
            Console.WriteLine("Se creó el acceso directo \"Reportar problema a Tortevan\" en el escritorio.");
            // Sends inventory right away instead of waiting for the first scheduled run. If the
            // sync throws, the exception reaches Main and the success box is never shown.
            // Otherwise the sync's return code becomes the install's.
            var result = Sync(true);
            if (notify) MessageBox.Show("PelnoVik " + Version + " quedó instalado correctamente.\n\nEl inventario se sincronizará cada 6 horas y se creó el acceso directo \"Reportar problema a Tortevan\" en el escritorio.", "Instalación completada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return result;
        }

        /// <summary>
        /// A fixed-size modal dialog, laid out with absolute coordinates in a 560 by 360 client
        /// area, that posts a ticket with the stored device credentials.
        /// </summary>
        private sealed class TicketForm : Form
        {
            private readonly TextBox Problem = new TextBox();
            private readonly ComboBox Priority = new ComboBox();
            private readonly Button Submit = new Button();

            public TicketForm()
            {
                Text = "Reportar problema a Tortevan";
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(560, 360);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Font = new Font("Segoe UI", 10);
                var title = new Label { Text = "Crear ticket de soporte", Font = new Font("Segoe UI Semibold", 18), AutoSize = true, Location = new Point(28, 24) };
                var machine = new Label { Text = "Equipo detectado: " + Environment.MachineName, ForeColor = Color.FromArgb(80, 100, 120), AutoSize = true, Location = new Point(31, 66) };
                var problemLabel = new Label { Text = "Describe el problema", AutoSize = true, Location = new Point(30, 105) };
                Problem.Multiline = true;
                Problem.ScrollBars = ScrollBars.Vertical;
                Problem.Location = new Point(32, 130);
                Problem.Size = new Size(496, 115);
                var priorityLabel = new Label { Text = "Prioridad", AutoSize = true, Location = new Point(30, 263) };
                Priority.DropDownStyle = ComboBoxStyle.DropDownList;
                // DropDownList limits the choice to these three entries, and the selected text is
                // sent as the priority. Index 0 makes the first entry the default.
                Priority.Items.AddRange(new object[] { "Media", "Alta", "Baja" });
                Priority.SelectedIndex = 0;
                Priority.Location = new Point(32, 288);
                Priority.Width = 170;
                // Its DialogResult, together with CancelButton below, lets either the button or
                // Esc close the dialog without submitting.
                var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(324, 286), Size = new Size(95, 34) };
                Submit.Text = "Enviar ticket";
                Submit.Location = new Point(427, 286);
                Submit.Size = new Size(101, 34);
                Submit.BackColor = Color.FromArgb(0, 112, 225);
                Submit.ForeColor = Color.White;
                Submit.FlatStyle = FlatStyle.Flat;
                Submit.Click += SubmitTicket;
                CancelButton = cancel;
                Controls.AddRange(new Control[] { title, machine, problemLabel, Problem, priorityLabel, Priority, cancel, Submit });
            }

            /// <summary>
            /// Runs on the UI thread, so the dialog is frozen until the backend answers or the 30
            /// second timeout in PostTo expires.
            /// </summary>
            private void SubmitTicket(object sender, EventArgs args)
            {
                var problem = Problem.Text.Trim();
                // The length is checked after trimming, so "  ok  " becomes "ok", has 2
                // characters, is rejected and sends nothing.
                if (problem.Length < 5)
                {
                    MessageBox.Show("Describe el problema con al menos 5 caracteres.", "PelnoVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Problem.Focus();
                    return;
                }
                // The button is disabled and relabelled while the request is in flight. The
                // finally block restores both whether the post succeeds or fails.
                Submit.Enabled = false;
                Submit.Text = "Enviando...";
                try
                {
                    // Reading the config can throw if the file cannot be decrypted on this
                    // machine. The catch below then shows that error.
                    var config = LoadConfig();
                    var payload = new Dictionary<string, object>
                    {
                        { "source", "agent" },
                        { "device_id", config.DeviceId },
                        { "device_token", config.DeviceToken },
                        { "problem", problem },
                        { "priority", Convert.ToString(Priority.SelectedItem) },
                        { "reference", "agent-" + Guid.NewGuid().ToString("N") }
                    };
                    var response = PostTo(TicketEndpoint, payload);
                    // The folio is read from the nested "ticket" object, which
                    // JavaScriptSerializer returns as a dictionary. If the object or its folio is
                    // missing, a placeholder word is shown instead.
                    var ticket = response.ContainsKey("ticket") ? response["ticket"] as Dictionary<string, object> : null;
                    var folio = ticket != null && ticket.ContainsKey("folio") ? Convert.ToString(ticket["folio"]) : "generado";
                    MessageBox.Show("Ticket " + folio + " creado correctamente.\n\nEl equipo y usuario fueron identificados automáticamente.", "PelnoVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The form closes only on success. After an error it stays open with the text
                    // intact so the user can resend.
                    Close();
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, "No fue posible crear el ticket", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    Submit.Enabled = true;
                    Submit.Text = "Enviar ticket";
                }
            }
        }

        /// <summary>
        /// Window command 0 hides the console. A config file that exists but cannot be decrypted is
        /// only detected later, in SubmitTicket.
        /// </summary>
        private static int ReportTicket()
        {
            var console = GetConsoleWindow();
            if (console != IntPtr.Zero) ShowWindow(console, 0);
            if (!File.Exists(ConfigPath))
            {
                MessageBox.Show("Este equipo todavía no está registrado. Ejecuta PelnoVik.exe una vez antes de reportar un problema.", "PelnoVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new TicketForm()) form.ShowDialog();
            return 0;
        }

        /// <summary>
        /// The response must contain device_id and device_token. If either is missing, the indexer
        /// throws before SaveConfig, so no config file is written.
        /// </summary>
        private static void Register(string enrollmentKey)
        {
            var payload = new Dictionary<string, object>
            {
                { "action", "register" },
                { "enrollment_key", enrollmentKey },
                { "device", CollectInventory() }
            };
            var result = Post(payload);
            var config = new AgentConfig
            {
                DeviceId = Convert.ToString(result["device_id"]),
                DeviceToken = Convert.ToString(result["device_token"])
            };
            SaveConfig(config);
        }

        /// <summary>
        /// LoadConfig throws if no config exists, and Main reports that. Only the success message
        /// depends on showOutput.
        /// </summary>
        private static int Sync(bool showOutput)
        {
            var config = LoadConfig();
            var payload = new Dictionary<string, object>
            {
                { "action", "sync" },
                { "device_id", config.DeviceId },
                { "device_token", config.DeviceToken },
                { "device", CollectInventory() }
            };
            Dictionary<string, object> result;
            try { result = Post(payload); }
            catch (Exception syncError)
            {
                // A backend error message containing either phrase marks the stored registration
                // as stale. Any other failure is rethrown with "throw;", which keeps the original
                // stack.
                var staleRegistration = syncError.Message.Contains("pertenece a otro equipo") || syncError.Message.Contains("Agente no autorizado");
                if (!staleRegistration) throw;
                // The stale config is removed and the device is registered again with the embedded
                // key. This path returns success even though no inventory sync happened on this
                // run.
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                Register(DefaultEnrollmentKey());
                if (showOutput) Console.WriteLine("Registro anterior depurado. Equipo registrado nuevamente. Estado: pending");
                return 0;
            }
            // The response must include "status", or the indexer throws after the data was already
            // accepted.
            if (showOutput) Console.WriteLine("Inventario enviado correctamente. Estado: " + Convert.ToString(result["status"]));
            return 0;
        }

        /// <summary>
        /// Exits with 1 when unregistered so scripts can check registration through the exit code.
        /// </summary>
        private static int ShowStatus()
        {
            if (!File.Exists(ConfigPath)) { Console.WriteLine("El agente todavía no está registrado."); return 1; }
            var config = LoadConfig();
            Console.WriteLine("Agente registrado: " + config.DeviceId);
            return 0;
        }

        /// <summary>
        /// Each field tries WMI first and then registry or environment fallbacks through
        /// FirstNotEmpty. Every lookup returns "" on error, so data that cannot be read becomes an
        /// empty string instead of stopping the collection. The serial number has no fallback.
        /// </summary>
        private static Dictionary<string, object> CollectInventory()
        {
            var manufacturer = FirstNotEmpty(WmiFirst("Win32_ComputerSystem", "Manufacturer"), RegistryText(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"));
            var model = FirstNotEmpty(WmiFirst("Win32_ComputerSystem", "Model"), RegistryText(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"));
            var serial = WmiFirst("Win32_BIOS", "SerialNumber");
            var biosVersion = FirstNotEmpty(WmiFirst("Win32_BIOS", "SMBIOSBIOSVersion"), WmiFirst("Win32_BIOS", "Version"), RegistryText(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVersion"));
            // An empty or malformed WMI date is returned unchanged (trimmed) by FormatWmiDate. An
            // empty one makes FirstNotEmpty use the registry value.
            var biosDate = FirstNotEmpty(FormatWmiDate(WmiFirst("Win32_BIOS", "ReleaseDate")), RegistryText(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BIOSReleaseDate"));
            var processor = FirstNotEmpty(WmiFirst("Win32_Processor", "Name"), RegistryText(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
            var ram = WmiFirst("Win32_ComputerSystem", "TotalPhysicalMemory");
            // For example, 17179869184 bytes formats as "16 GB". A missing value parses as 0 and
            // is shown as not identified.
            var ramText = FormatBytes(ParseLong(ram));
            var disks = new List<string>();
            try
            {
                // Each disk becomes "model size". If the query fails partway, the disks already
                // added are kept.
                using (var searcher = new ManagementObjectSearcher("SELECT Model,Size,MediaType FROM Win32_DiskDrive"))
                foreach (ManagementObject disk in searcher.Get())
                    disks.Add(Clean(Convert.ToString(disk["Model"])) + " " + FormatBytes(ParseLong(Convert.ToString(disk["Size"]))));
            }
            catch { }
            var os = FirstNotEmpty(WmiFirst("Win32_OperatingSystem", "Caption"), RegistryText(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
            // Falls back to the .NET-reported OS version when both WMI and the registry return
            // nothing.
            var osVersion = FirstNotEmpty(WmiFirst("Win32_OperatingSystem", "Version"), RegistryText(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"), Environment.OSVersion.Version.ToString());
            var osBuild = FirstNotEmpty(WmiFirst("Win32_OperatingSystem", "BuildNumber"), RegistryText(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"));
            var osArchitecture = FirstNotEmpty(WmiFirst("Win32_OperatingSystem", "OSArchitecture"), Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits");
            var addresses = new List<string>(); var macs = new List<string>();
            // Only interfaces that are up and not loopback are included. Addresses and MACs from
            // all of them are merged and later de-duplicated.
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // PhysicalAddress gives bare hex such as 001A2B3C4D5E, which is split into pairs
                // as 00:1A:2B:3C:4D:5E. Interfaces with no address are skipped.
                var mac = network.GetPhysicalAddress().ToString(); if (!string.IsNullOrEmpty(mac)) macs.Add(string.Join(":", Enumerable.Range(0, mac.Length / 2).Select(i => mac.Substring(i * 2, 2))));
                // Only IPv4 unicast addresses are kept.
                addresses.AddRange(network.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()));
            }
            // Hashes serial, manufacturer, model and host name, joined with "|" and uppercased.
            // Empty parts still leave their separators, as in "||MODEL|PC01". Renaming the machine
            // or changing any of these values changes the fingerprint.
            var fingerprint = Sha256((Clean(serial) + "|" + Clean(manufacturer) + "|" + Clean(model) + "|" + Environment.MachineName).ToUpperInvariant());
            return new Dictionary<string, object>
            {
                { "hostname", Environment.MachineName }, { "manufacturer", Clean(manufacturer) }, { "model", Clean(model) }, { "serial_number", Clean(serial) },
                { "processor", Clean(processor) }, { "ram", ramText }, { "storage", string.Join("; ", disks) }, { "operating_system", Clean(os) }, { "os_version", Clean(osVersion) },
                { "bios_version", Clean(biosVersion) }, { "bios_date", Clean(biosDate) }, { "os_build", Clean(osBuild) }, { "os_architecture", Clean(osArchitecture) },
                { "windows_updates", CollectWindowsUpdates() },
                { "installed_software", CollectInstalledSoftware() },
                { "ip_addresses", string.Join(", ", addresses.Distinct()) }, { "mac_addresses", string.Join(", ", macs.Distinct()) }, { "agent_version", Version }, { "fingerprint", fingerprint }
            };
        }

        /// <summary>
        /// Returns the property of the first instance only. No instances, a null value or any error
        /// all give "".
        /// </summary>
        private static string WmiFirst(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                foreach (ManagementObject item in searcher.Get()) return Convert.ToString(item[property]);
            } catch {}
            return "";
        }

        /// <summary>
        /// Each update becomes a dictionary with kb, description and installed_on, all trimmed
        /// strings.
        /// </summary>
        private static List<Dictionary<string, string>> CollectWindowsUpdates()
        {
            var updates = new List<Dictionary<string, string>>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT HotFixID,Description,InstalledOn FROM Win32_QuickFixEngineering"))
                foreach (ManagementObject update in searcher.Get())
                {
                    updates.Add(new Dictionary<string, string> {
                        { "kb", Clean(Convert.ToString(update["HotFixID"])) },
                        { "description", Clean(Convert.ToString(update["Description"])) },
                        { "installed_on", Clean(Convert.ToString(update["InstalledOn"])) }
                    });
                }
            }
            catch { }
            // Dates are parsed with the invariant culture. Anything that does not parse counts as
            // DateTime.MinValue and sorts last, and only the 250 newest entries are kept.
            return updates
                .OrderByDescending(item => { DateTime installed; return DateTime.TryParse(item.ContainsKey("installed_on") ? item["installed_on"] : "", CultureInfo.InvariantCulture, DateTimeStyles.None, out installed) ? installed : DateTime.MinValue; })
                .Take(250)
                .ToList();
        }

        /// <summary>
        /// Always reads the 64-bit registry view. A missing key or value, or any error, gives "".
        /// </summary>
        private static string RegistryText(RegistryHive hive, string path, string valueName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                {
                    var value = key == null ? null : key.GetValue(valueName);
                    var multiValue = value as string[];
                    // Multi-string values are joined with "; " after dropping blank items. Any
                    // other value is converted to text and trimmed.
                    return multiValue == null ? Clean(Convert.ToString(value)) : string.Join("; ", multiValue.Where(item => !string.IsNullOrWhiteSpace(item)));
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads the Uninstall keys of the machine and current-user hives, through both the 64-bit
        /// and 32-bit views on a 64-bit OS. Entries are de-duplicated by name and version, and the
        /// first one seen wins, starting with the 64-bit machine view. The result is sorted by name
        /// and capped at 750.
        /// </summary>
        private static List<Dictionary<string, string>> CollectInstalledSoftware()
        {
            var software = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in views)
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // The continue moves on to the next view. The using blocks still dispose
                        // the keys that were opened.
                        if (uninstall == null) continue;
                        foreach (var name in uninstall.GetSubKeyNames())
                        using (var key = uninstall.OpenSubKey(name))
                        {
                            var displayName = Clean(Convert.ToString(key == null ? null : key.GetValue("DisplayName")));
                            // Entries with no display name, or flagged as system components, are
                            // skipped. An exception anywhere in this loop is caught outside it, so
                            // the remaining subkeys of that hive and view are not read.
                            if (string.IsNullOrEmpty(displayName) || Convert.ToInt32(key.GetValue("SystemComponent", 0)) == 1) continue;
                            var version = Clean(Convert.ToString(key.GetValue("DisplayVersion")));
                            var publisher = Clean(Convert.ToString(key.GetValue("Publisher")));
                            var itemKey = (displayName + "|" + version).ToUpperInvariant();
                            if (!software.ContainsKey(itemKey))
                            {
                                software[itemKey] = new Dictionary<string, string> { { "name", displayName }, { "version", version }, { "publisher", publisher } };
                            }
                        }
                    }
                }
                catch { }
            }
            return software.Values.OrderBy(item => item["name"], StringComparer.CurrentCultureIgnoreCase).Take(750).ToList();
        }

        /// <summary>
        /// Sends registration and sync requests to the inventory endpoint. Tickets call PostTo
        /// directly.
        /// </summary>
        private static Dictionary<string, object> Post(Dictionary<string, object> payload)
        {
            return PostTo(Endpoint, payload);
        }

        /// <summary>
        /// Serializes the payload to UTF-8 JSON, waits up to 30 seconds, and parses the reply as a
        /// JSON object. GetRequestStream sits outside the try, so an exception raised while writing
        /// the body propagates unchanged.
        /// </summary>
        private static Dictionary<string, object> PostTo(string endpoint, Dictionary<string, object> payload)
        {
            var data = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 30000; request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            catch (WebException error)
            {
                string message = "No fue posible conectar con Tortevan Tickets.";
                if (error.Response != null)
                {
                    using (var reader = new StreamReader(error.Response.GetResponseStream()))
                    {
                        var text = reader.ReadToEnd();
                        Dictionary<string, object> body = null;
                        try { body = Json.Deserialize<Dictionary<string, object>>(text); } catch { }
                        if (body != null && body.ContainsKey("error")) message = Convert.ToString(body["error"]);
                    }
                }
                throw new Exception(message);
            }
        }

        /// <summary>
        /// DPAPI with LocalMachine scope lets any account on this machine decrypt the file,
        /// including the SYSTEM task and interactive users, but it cannot be decrypted on another
        /// machine.
        /// </summary>
        private static void SaveConfig(AgentConfig config)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(config));
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(ConfigPath, protectedBytes);
        }

        /// <summary>
        /// Throws if the file is missing, was written on another machine, or does not decrypt.
        /// </summary>
        private static AgentConfig LoadConfig()
        {
            var protectedBytes = File.ReadAllBytes(ConfigPath);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
            return Json.Deserialize<AgentConfig>(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters.
        /// </summary>
        private static string Sha256(string value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        private static long ParseLong(string value)
        {
            // Empty or non-numeric text gives 0, which FormatBytes reports as not identified.
            long result; return long.TryParse(value, out result) ? result : 0;
        }

        private static string FormatBytes(long bytes)
        {
            // Divides by 2^30 and rounds to one decimal, and "0.#" drops a trailing .0. For
            // example, 8589934592 gives "8 GB" and 500107862016 gives "465.8 GB".
            if (bytes <= 0) return "No identificado"; return Math.Round(bytes / 1073741824.0, 1).ToString("0.#") + " GB";
        }

        private static string Clean(string value)
        {
            // Null, empty and whitespace-only values all become "".
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        private static string PsQuote(string value)
        {
            // Doubling is how a literal apostrophe is written inside a PowerShell single-quoted
            // string.
            return value.Replace("'", "''");
        }

        private static string DefaultEnrollmentKey()
        {
            // Throws FormatException if the embedded text is not valid base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(EmbeddedEnrollmentKey));
        }

        private static string FirstNotEmpty(params string[] values)
        {
            // Returns the first non-blank argument untrimmed, or "" if every argument is blank.
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        }

        private static string FormatWmiDate(string value)
        {
            try
            {
                // Converts a WMI DMTF datetime string to yyyy-MM-dd. The catch returns the trimmed
                // raw text when it does not parse.
                return ManagementDateTimeConverter.ToDateTime(value).ToString("yyyy-MM-dd");
            }
            catch { return Clean(value); }
        }

        private static void Run(string file, string arguments)
        {
            // Runs hidden and blocks until the process exits.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true });
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception("No fue posible crear la tarea automática. Ejecuta el agente como administrador.");
        }

        /// <summary>
        /// Public, with settable properties, so JavaScriptSerializer can write it to the config
        /// file and read it back.
        /// </summary>
        public class AgentConfig { public string DeviceId { get; set; } public string DeviceToken { get; set; } }
    }
}
