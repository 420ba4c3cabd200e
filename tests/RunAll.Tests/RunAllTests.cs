/*
 * Tests run-all end to end by launching it through dotnet as a child process and checking its exit
 * code and standard output. Most cases first start the TaskServer program on a free loopback URL
 * and write a temporary config file that points at it. They then compare run-all's output with the
 * lines the server printed for the tasks it ran. One case instead serves a single hand-written
 * response from an in-process HttpListener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RunAll.Tests
{
    // Main ends in Environment.Exit, so run-all is run as a child process, against the stand-in
    // server of stubs/TaskServer on a loopback port.
    public class RunAllTests
    {
        /// <summary>
        /// The first case passes --help together with a config path, and the second passes no
        /// --config at all; both must print usage and exit 0.
        /// </summary>
        [Theory]
        [InlineData("--help --config missing.conf")]
        [InlineData("--verbose")]
        public void Usage_is_printed_for_help_or_no_config(string args)
        {
            (int code, string output) = _runAll(args);

            Assert.Equal(0, code);
            Assert.StartsWith("Usage: run-all", output);
        }

        [Fact]
        public void Run_all_calls_until_no_task_waits()
        {
            (int code, string output, string served) = _runAgainstStub(3, "stub-token", "");

            Assert.Equal(0, code);
            Assert.Equal("", output);
            // The server prints one line per task it runs and answers 0 only on the third call, so
            // three lines show run-all kept calling while the result was 1.
            Assert.Equal(3, _count(served, "ran task "));
            Assert.Contains("ran task 3 of 3", served);
        }

        [Fact]
        public void Verbose_prints_each_request_and_response()
        {
            (int code, string output, string served) = _runAgainstStub(2, "stub-token", "--verbose");

            Assert.Equal(0, code);
            // With two pending tasks the server answers 1 and then 0, so two requests and two
            // responses are logged, and the last response carries result 0.
            Assert.Equal(2, _count(output, "Json request: {\"jsonrpc\":\"2.0\",\"method\":\"runAll\""));
            Assert.Equal(2, _count(output, "Json response: "));
            Assert.EndsWith("\"result\":0,\"error\":null,\"id\":null}", output.TrimEnd());
        }

        [Fact]
        public void Failures_exit_1_with_their_message()
        {
            // The server's error object
            (int code, string output, string served) = _runAgainstStub(1, "wrong-token", "");
            Assert.Equal(1, code);
            Assert.Contains("Failed to run tasks", output);
            Assert.Equal("", served);

            // A response without an "error" member
            string url = _freeUrl();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Answers exactly one request with a body that has a result but no error member, then
            // the task ends.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] data = Encoding.ASCII.GetBytes("{\"jsonrpc\":\"2.0\",\"result\":1,\"id\":null}");
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            });
            (code, output) = _runAll("--config " + _config(url, "stub-token"));
            listener.Stop();
            Assert.Equal(1, code);
            Assert.Contains("Invalid response", output);

            // A config file that does not exist
            (code, output) = _runAll("--config " + Path.Combine(Path.GetTempPath(), "no-such.conf"));
            Assert.Equal(1, code);
            Assert.Contains("FileNotFoundException", output);
        }

        private static (int, string, string) _runAgainstStub(int pending, string token, string options)
        {
            string url = _freeUrl();
            Process server = _start("TaskServer.dll", url + " stub-token " + pending);
            // Blocks until the server prints its listening line, so run-all never starts before
            // the listener is up.
            server.StandardOutput.ReadLine();
            (int code, string output) result;
            try
            {
                result = _runAll(options + " --config " + _config(url, token));
            }
            finally
            {
                server.Kill();
            }
            // Killing the server closes its output, so ReadToEnd returns the task lines printed
            // after the listening line.
            return (result.code, result.output, server.StandardOutput.ReadToEnd());
        }

        private static (int, string) _runAll(string args)
        {
            Process process = _start("run-all.dll", args);
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private static Process _start(string dll, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + args);
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private static string _config(string url, string token)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(path, "url = \"" + url + "\"\nauthToken = \"" + token + "\"\n");
            return path;
        }

        private static string _freeUrl()
        {
            // Port 0 lets the system choose an unused port, which is read back from LocalEndpoint;
            // stopping the listener releases it so the server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private static int _count(string text, string part)
        {
            // Splitting yields one more piece than there are occurrences: "a x b x" split on "x"
            // gives 3 pieces, so the count is 2.
            return text.Split(part).Length - 1;
        }
    }
}
