/*
 * Runs the built agent as a child process against a new backend in each test. Each test checks the
 * exit code (Item1), standard output (Item2) and standard error (Item3), together with the lines
 * the backend printed for each request. The console cases cover status, registration, silent sync
 * and re-registration, refused keys and installation. The window cases find the agent's forms and
 * message boxes by title, drive them with xdotool clicks and keys, and close boxes with Accept.
 * Every test starts with no stored registration because the Harness constructor deletes it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PelnoVik.Tests
{
    public class AgentTests : Harness
    {
        /// <summary>
        /// Title of the report form, and also the base name of the shortcut file that installation
        /// writes into the working directory.
        /// </summary>
        private const string Form = "Reportar problema a Tortevan";

        [Fact]
        public void StatusTellsWhetherTheAgentIsRegistered()
        {
            // Created without a key, the backend accepts any register request whose key field is
            // missing or empty, because both sides compare as empty text.
            var backend = new Backend(this);
            var status = RunAgent(backend, "--status");
            // Before registration the status query must fail with exit code 1; after registrar it
            // succeeds and names the id the backend issued, read from its register log line.
            Assert.Equal(1, status.Item1);
            Assert.Contains("El agente todavía no está registrado.", status.Item2);

            Assert.Equal(0, RunAgent(backend, "registrar").Item1);
            status = RunAgent(backend, "--status");
            Assert.Equal(0, status.Item1);
            Assert.Contains("Agente registrado: " + backend.DeviceId(), status.Item2);
        }

        [Fact]
        public void ConsoleRegistersFirstThenSyncs()
        {
            var backend = new Backend(this);
            var first = RunAgent(backend, "registrar");
            Assert.Equal(0, first.Item1);
            Assert.Contains("Equipo registrado", first.Item2);
            // The backend logs register as action, id and the hostname field of the sent
            // inventory, so a line ending in this machine's name shows the agent reported its own
            // hostname.
            Assert.EndsWith(" " + Environment.MachineName, backend.Requests("register").Single());

            // A second registrar with stored credentials must sync instead: the status text comes
            // from the sync answer, and the backend still holds exactly one register line.
            var second = RunAgent(backend, "registrar");
            Assert.Equal(0, second.Item1);
            Assert.Contains("Inventario enviado correctamente. Estado: pending", second.Item2);
            Assert.Single(backend.Requests("register"));
        }

        [Fact]
        public void SyncSendsTheInventorySilentlyAndRegistersAgainWhenTheBackendForgotTheDevice()
        {
            var backend = new Backend(this);
            RunAgent(backend, "registrar");
            var sync = RunAgent(backend, "--sync");
            Assert.Equal(0, sync.Item1);
            // The sync option writes nothing to standard output on success.
            Assert.Equal("", sync.Item2);
            Assert.Equal("sync " + backend.DeviceId() + " " + Environment.MachineName, backend.Requests("sync").Single());

            // The new backend knows no devices, so the stored id and token get a 401 from its
            // authorization check; the agent must then register anew and still exit with 0.
            var freshBackend = new Backend(this);
            Assert.Equal(0, RunAgent(freshBackend, "--sync").Item1);
            Assert.Single(freshBackend.Requests("register"));
            Assert.Contains("error 401: Agente no autorizado", freshBackend.Lines);
        }

        [Fact]
        public void RegistrationWithARefusedKeyReportsTheBackendError()
        {
            // The backend demands CLAVE while the agent sends no key, which gives a 403; the agent
            // must print that message on standard error after its name and must not save a
            // registration file.
            var backend = new Backend(this, "CLAVE");
            var register = RunAgent(backend, "registrar");
            Assert.Equal(1, register.Item1);
            Assert.Contains("PelnoVik: Clave de inscripción inválida.", register.Item3);
            Assert.False(File.Exists("/usr/share/Tortevan/Agent/agent.dat"));
        }

        [Fact]
        public void InstallCopiesItselfSchedulesTheSyncAndCreatesTheShortcut()
        {
            var backend = new Backend(this, "CLAVE");
            // A stale command file under the form's name must be replaced by the new shortcut and
            // removed.
            File.WriteAllText(Path.Combine(WorkDirectory, Form + ".cmd"), "antiguo");
            var install = RunAgent(backend, "--install", "CLAVE");
            Assert.Equal(0, install.Item1);
            // Byte equality shows the installer copied its own executable into the PelnoVik folder
            // of the working directory.
            Assert.Equal(File.ReadAllBytes(AgentPath), File.ReadAllBytes(Path.Combine(WorkDirectory, "PelnoVik", "PelnoVik.exe")));
            // The install output must describe the scheduled task: the copied program run with
            // --sync every six hours under the SYSTEM account.
            Assert.Contains("\"Tortevan Inventario\": \"PelnoVik/PelnoVik.exe\" --sync, HOURLY cada 6, cuenta SYSTEM", install.Item2);
            var shortcut = File.ReadAllLines(Path.Combine(WorkDirectory, Form + ".lnk"));
            Assert.Contains("TargetPath=PelnoVik/PelnoVik.exe", shortcut);
            Assert.Contains("Arguments=--report", shortcut);
            Assert.False(File.Exists(Path.Combine(WorkDirectory, Form + ".cmd")));
            Assert.EndsWith("Inventario enviado correctamente. Estado: pending", install.Item2.Trim());

            // A second install must reuse the stored registration, leaving still one register
            // line; Requests waits until two sync lines have arrived.
            Assert.Equal(0, RunAgent(backend, "--install", "CLAVE").Item1);
            Assert.Single(backend.Requests("register"));
            Assert.Equal(2, backend.Requests("sync", 2).Length);
        }

        [Fact]
        public void InstallUiEndsInTheCompletedBox()
        {
            var backend = new Backend(this);
            // With no key given and none required, the graphical install must end in a box whose
            // title contains completada and must send one sync.
            var install = StartAgent(backend, "--install-ui");
            Accept("completada");
            Assert.Equal(0, Finish(install).Item1);
            Assert.Single(backend.Requests("sync"));
        }

        [Fact]
        public void InstallUiShowsWhyItFailed()
        {
            var backend = new Backend(this, "CLAVE");
            // The wrong key OTRA draws a 403, so the failure box must appear, and the backend's
            // message must still reach standard error with the agent's name in front.
            var install = StartAgent(backend, "--install-ui", "OTRA");
            Accept("No fue posible instalar PelnoVik");
            var result = Finish(install);
            Assert.Equal(1, result.Item1);
            Assert.Contains("PelnoVik: Clave de inscripción inválida.", result.Item3);
        }

        [Fact]
        public void FirstStartWithoutArgumentsStartsTheInstallerAgain()
        {
            var backend = new Backend(this);
            var program = Path.Combine(WorkDirectory, "PelnoVik.exe");
            File.Copy(AgentPath, program);
            // Finish comes before Accept here, so the copy started without arguments must exit by
            // itself with 0 while the installer it started again stays open on the completed box.
            // The install then lands in the PelnoVik folder under the copy's directory.
            Assert.Equal(0, Finish(Start(program, BuildDirectory, backend)).Item1);
            Accept("completada");
            Assert.True(File.Exists(Path.Combine(WorkDirectory, "PelnoVik", "PelnoVik.exe")));
            Assert.Single(backend.Requests("register"));
            Assert.Single(backend.Requests("sync"));
        }

        [Fact]
        public void ReportNeedsARegistration()
        {
            var report = StartAgent(new Backend(this), "--report");
            // The pattern is matched as a regular expression against window names, so only a box
            // titled exactly with the agent's name qualifies. Without a registration the report
            // run then ends with 1.
            Accept("^PelnoVik$");
            Assert.Equal(1, Finish(report).Item1);
        }

        [Fact]
        public void ReportSendsATicketOnlyWithADescription()
        {
            var backend = new Backend(this);
            RunAgent(backend, "registrar");
            var cancelled = StartAgent(backend, "--report");
            // A click at (370, 300) in the form ends this run with exit code 0.
            Xdotool("mousemove --window " + Window(Form) + " 370 300 click 1");
            Assert.Equal(0, Finish(cancelled).Item1);

            var report = StartAgent(backend, "--report");
            var form = Window(Form);
            // The text field near (100, 160) gets the three-letter description abc, and then the
            // button at (470, 300) is pressed; the agent answers with a message box.
            Xdotool("mousemove --window " + form + " 100 160 click 1 type abc");
            Xdotool("mousemove --window " + form + " 470 300 click 1");
            Accept("^PelnoVik$");
            // No ticket line may appear. The same window id shows the form stayed open rather than
            // being recreated, so the next steps reuse it.
            Assert.DoesNotContain(backend.Lines, line => line.StartsWith("ticket "));
            Assert.Equal(form, Window(Form));

            // Three backspaces clear abc before the real description is typed.
            Xdotool("mousemove --window " + form + " 100 160 click 1 key BackSpace BackSpace BackSpace type \"La impresora no enciende\"");
            // Tab moves to the next control and Down changes it; the backend must then log the
            // priority as Alta.
            Xdotool("key Tab Down");
            Xdotool("mousemove --window " + form + " 470 300 click 1");
            Accept("^PelnoVik$");
            Assert.Equal(0, Finish(report).Item1);
            var ticket = backend.Requests("ticket").Single();
            Assert.StartsWith("ticket " + backend.DeviceId() + " ", ticket);
            // The ticket log line is action, device id and hostname followed by folio, priority
            // and problem, so these fields are checked from both ends.
            Assert.EndsWith(" prioridad=Alta problema=La impresora no enciende", ticket);
        }
    }
}
