/*
 * Provides the shared machinery for the agent tests. Each test instance gets its own working
 * directory and starts with the agent's registration file deleted, and every process it launches
 * is killed on Dispose. Backend starts the backend program on a free loopback port and collects
 * its output lines, which Requests and DeviceId wait on. Start runs a program under mono with the
 * stubs folder first on PATH and preloaded, and Finish collects the exit code and both output
 * streams. Parallelization is off, so tests never overlap on the shared registration file or the
 * display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoVik.Tests
{
    // Runs the built programs as their users do: each a child process under mono.
    public abstract class Harness : IDisposable
    {
        /// <summary>
        /// The test assembly's folder; both the agent and the backend executables are expected
        /// there.
        /// </summary>
        protected static readonly string BuildDirectory = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly string AgentPath = Path.Combine(BuildDirectory, "PelnoVik.exe");
        protected static readonly string Stubs = FindStubs();
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random working
        /// directory, which Dispose removes with its contents.
        /// </summary>
        protected readonly string WorkDirectory = Path.Combine(Path.GetTempPath(), "pelnovik-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> Started = new List<Process>();

        protected Harness()
        {
            // Removing the stored registration makes each test begin unregistered, whatever the
            // previous test left.
            File.Delete("/usr/share/Tortevan/Agent/agent.dat");
            Directory.CreateDirectory(WorkDirectory);
        }

        public void Dispose()
        {
            // Processes still running are killed before the directory is deleted, including each
            // backend, which never exits on its own.
            foreach (var process in Started) if (!process.HasExited) process.Kill();
            Directory.Delete(WorkDirectory, true);
        }

        private static string FindStubs()
        {
            var directory = new DirectoryInfo(BuildDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent;
            return Path.Combine(directory.FullName, "stubs");
        }

        protected sealed class Backend
        {
            private readonly List<string> Output = new List<string>();
            public readonly string Url;

            public Backend(Harness harness, string enrollmentKey = "")
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The backend itself receives no backend URL. The trailing slash forms the
                // listener prefix, and an empty key still arrives as an empty argument.
                var process = harness.Start(Path.Combine(BuildDirectory, "Backend.exe"), BuildDirectory, null, Url + "/", enrollmentKey);
                // Lines arrive on another thread, so every access to Output is locked; a null line
                // marks the end of the stream.
                process.OutputDataReceived += (sender, line) => { if (line.Data != null) lock (Output) Output.Add(line.Data); };
                process.BeginOutputReadLine();
                // The constructor returns only once the listening line has been printed, so
                // requests sent afterwards find the listener started.
                Until(() => Lines.Any(line => line.Contains("escuchando")), "the backend did not start");
            }

            public string[] Lines { get { lock (Output) return Output.ToArray(); } }

            public string[] Requests(string action, int count = 1)
            {
                // Waits until at least count lines begin with the action and a space, then returns
                // all such lines, so callers using Single also fail if more arrived.
                Until(() => Lines.Count(line => line.StartsWith(action + " ")) >= count, "the backend did not get " + action);
                return Lines.Where(line => line.StartsWith(action + " ")).ToArray();
            }

            public string DeviceId()
            {
                // Register lines read action, id and hostname, so the second word is the issued
                // device id.
                return Requests("register").Single().Split(' ')[1];
            }
        }

        protected Process Start(string program, string directory, Backend backend, params string[] args)
        {
            // Every argument is quoted; for example, program /b/PelnoVik.exe with --install CLAVE
            // becomes "/b/PelnoVik.exe" "--install" "CLAVE".
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { program }.Concat(args).Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false, WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Only agent runs receive the backend address; the backend is started with null.
            if (backend != null) info.EnvironmentVariables["PELNOVIK_BACKEND"] = backend.Url;
            // Putting stubs first on PATH makes commands the child runs by name resolve there
            // before system ones, and the preloaded library is loaded into the mono process.
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stubs, "kernel32.so");
            info.EnvironmentVariables["MONO_THREADS_SUSPEND"] = "hybrid";
            var process = Process.Start(info);
            Started.Add(process);
            return process;
        }

        protected Process StartAgent(Backend backend, params string[] args)
        {
            return Start(AgentPath, WorkDirectory, backend, args);
        }

        protected static Tuple<int, string, string> Finish(Process process)
        {
            // Both streams are drained asynchronously before waiting, so a child that fills a pipe
            // cannot block its own exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the agent did not end");
            // After exit, a stream still unread after five seconds is returned as empty text.
            Task.WaitAll(new Task[] { output, error }, 5000);
            return Tuple.Create(process.ExitCode, output.IsCompleted ? output.Result : "", error.IsCompleted ? error.Result : "");
        }

        protected Tuple<int, string, string> RunAgent(Backend backend, params string[] args)
        {
            return Finish(StartAgent(backend, args));
        }

        protected static void Until(Func<bool> condition, string failure)
        {
            // Checks every 100 ms and fails after about 30 seconds of sleeping; time spent inside
            // the condition is not counted.
            for (var waited = 0; !condition(); waited += 100)
            {
                Assert.True(waited < 30000, failure);
                Thread.Sleep(100);
            }
        }

        protected static string Xdotool(string args)
        {
            var process = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        private static string VisibleWindows(string title)
        {
            // xdotool treats the name as a regular expression and prints one window id per line,
            // or nothing when no visible window matches.
            return Xdotool("search --onlyvisible --name \"" + title + "\"");
        }

        protected static string Window(string title)
        {
            var window = "";
            Until(() => (window = VisibleWindows(title)) != "", "no window " + title);
            // Of several matches, only the first id is used.
            return window.Split('\n')[0];
        }

        protected static void Accept(string title)
        {
            // The window id is fixed once. Return is sent to it after focusing, and the loop
            // repeats every half second until no visible window with that title remains.
            var window = Window(title);
            Until(() =>
            {
                Xdotool("windowfocus --sync " + window + " key Return");
                Thread.Sleep(500);
                return VisibleWindows(title) == "";
            }, "the window " + title + " stayed open");
        }
    }
}
