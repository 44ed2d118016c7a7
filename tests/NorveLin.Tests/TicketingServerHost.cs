/*
 * Starts the ticketing server as a child dotnet process for the tests and blocks until it answers.
 * The constructor writes the tickets to a temp JSON file and picks a free loopback port. It then
 * launches the built server DLL with the file and URL as arguments, collects its output, and polls
 * until the server answers HTTP or startup fails. BaseUrl is the address callers hand to the
 * ticketing client. Dispose kills the process tree if it is still running and deletes the temp
 * file; the constructor calls it itself when startup fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NorveLin.Tests
{
    /// <summary>
    /// Runs the built ticketing server stand-in (stubs/TicketingServer) on a free loopback port
    /// over a temp file of the given tickets; disposing stops it.
    /// </summary>
    public sealed class TicketingServerHost : IDisposable
    {
        /// <summary>A ticket as the server's file holds it.</summary>
        public record Ticket(int Id, int AgentId, DateTime DueDate);

        /// <summary>
        /// The file is created empty and then overwritten with the serialized tickets; the server
        /// reads it through the Tickets:File argument.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();
        /// <summary>
        /// Written by both output handlers, which run on other threads, so every access takes a
        /// lock on it.
        /// </summary>
        private readonly StringBuilder _output = new();
        private readonly Process _process;

        public string BaseUrl { get; }

        public TicketingServerHost(IEnumerable<Ticket> tickets)
        {
            // The Web options write camelCase property names.
            File.WriteAllText(_file, JsonSerializer.Serialize(tickets, JsonSerializerOptions.Web));

            // Port 0 lets the operating system pick a free port; the listener is stopped at once
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            // This assembly sits in tests/NorveLin.Tests/bin/<Configuration>/<tfm>; the server's
            // in stubs/TicketingServer/bin/<Configuration>/<tfm> (built through the ProjectReference).
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
            // The parent folder's name is the configuration and the folder's own name the target
            // framework, so the server DLL comes from the same configuration and framework as the
            // tests.
            var dll = Path.GetFullPath(Path.Combine(output.FullName, "..", "..", "..", "..", "..",
                "stubs", "TicketingServer", "bin", output.Parent!.Name, output.Name, "TicketingServer.dll"));

            // DOTNET_HOST_PATH, when set, names the dotnet executable to use; otherwise dotnet is
            // looked up by name.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each value as one argument, so a temp path with spaces needs no
            // quoting; the Warning log level keeps the captured output short.
            foreach (var arg in new[] { dll, $"--Tickets:File={_file}", "--urls", BaseUrl, "--Logging:LogLevel:Default=Warning" })
            {
                start.ArgumentList.Add(arg);
            }
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            // Reading both streams asynchronously keeps the child from blocking on a full pipe.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Any answer (404 on the root) means it is listening.
            using var client = new HttpClient();
            // Polls every 100 ms; a failed request is retried while the process is alive and less
            // than 30 seconds have passed.
            var waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Any response ends the wait, whatever its status code.
                    client.GetAsync(BaseUrl).GetAwaiter().GetResult();
                    return;
                }
                catch (HttpRequestException) when (!_process.HasExited && waited.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(100);
                }
                catch (HttpRequestException)
                {
                    // Once the process has exited or 30 seconds are up, the host cleans up and
                    // throws with the server's captured output.
                    Dispose();
                    lock (_output) throw new InvalidOperationException($"TicketingServer ({dll}) did not answer at {BaseUrl}: {_output}");
                }
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Kill(true) ends the whole process tree, and the wait lets it exit before the
                // temp file is deleted.
                _process.Kill(true);
                _process.WaitForExit();
            }
            _process.Dispose();
            File.Delete(_file);
        }
    }
}
