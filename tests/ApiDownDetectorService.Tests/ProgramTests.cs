/*
 * Starts the built program with dotnet as a separate process, with every setting passed as a
 * command-line argument. It sets up a local HttpListener and a netDumbster SMTP server for the
 * program to reach. It then stops the program with SIGTERM through kill, so that test needs Linux.
 * It checks the exit code, the console output and the mails received. FreePort is also used by
 * DetectorServiceTests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;

namespace ApiDownDetectorService.Tests
{
    // Jobs 1 (Linux: SIGTERM), 2, 3 and 6: the built program started as its users start it, settings on the command line.
    public class ProgramTests
    {
        /// <summary>
        /// Of three APIs, "/ok" answers 200, "/erro" answers 503, and the third uses a closed port.
        /// Only the last two should cause mails, each to both recipients.
        /// </summary>
        [Fact]
        public async Task MailsAnAlertToEveryRecipientForEachApiThatIsDown()
        {
            using var smtp = SimpleSmtpServer.Start(FreePort());
            int httpPort = FreePort();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            http.Start();
            // Background loop that answers every request by its path until the listener stops
            // listening.
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var context = await http.GetContextAsync();
                    context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/ok" ? 200 : 503;
                    context.Response.Close();
                }
            });

            // Four mails at two down APIs means more than one round of pings. Distinct() then
            // folds the repeated subjects.
            using var program = Start(
                "--PingIntervalMinutes=0",
                "--Apis:0:Name=Up", $"--Apis:0:Url=http://127.0.0.1:{httpPort}/ok",
                "--Apis:1:Name=Erro", $"--Apis:1:Url=http://127.0.0.1:{httpPort}/erro",
                "--Apis:2:Name=Fechada", $"--Apis:2:Url=http://127.0.0.1:{FreePort()}/",
                "--Smtp:Host=127.0.0.1", $"--Smtp:Port={smtp.Configuration.Port}",
                "--Smtp:From=monitor@example.com", "--Smtp:To:0=a@example.com", "--Smtp:To:1=b@example.com");
            // Polls up to 300 times, 100 ms apart, so it gives up after about 30 seconds.
            for (int i = 0; i < 300 && smtp.ReceivedEmailCount < 4; i++)
            {
                await Task.Delay(100);
            }
            // SIGTERM rather than Kill exercises the normal shutdown path. That path is checked
            // through exit code 0 and the shutdown line.
            Process.Start("kill", ["-TERM", program.Id.ToString()]).WaitForExit();
            bool ended = program.WaitForExit(60000);
            if (!ended)
            {
                // Kills a process that is still running so it does not outlive the test.
                program.Kill();
            }
            string output = program.StandardOutput.ReadToEnd();

            // The captured output is the failure message, which helps diagnose a failed run.
            Assert.True(ended && program.ExitCode == 0, output);
            Assert.Contains("Application is shutting down", output);
            var mails = smtp.ReceivedEmail;
            Assert.Equal(["Erro parece estar fora do ar!", "Fechada parece estar fora do ar!"],
                mails.Select(m => m.Headers["Subject"]).Distinct().Order());
            Assert.All(mails, m =>
            {
                Assert.Equal("monitor@example.com", m.FromAddress.Address);
                Assert.Equal(["a@example.com", "b@example.com"], m.ToAddresses.Select(a => a.Address).Order());
                Assert.Contains("Content-Type: text/plain; charset=utf-8", m.Data);
            });
        }

        /// <summary>
        /// A non-numeric PingIntervalMinutes must end the program with code 1 and a "crit:" line
        /// naming the value and key.
        /// </summary>
        [Fact]
        public void EndsWithCodeOneWhenASettingCannotBeRead()
        {
            using var program = Start("--PingIntervalMinutes=abc");
            bool ended = program.WaitForExit(30000);
            if (!ended)
            {
                program.Kill();
            }
            string output = program.StandardOutput.ReadToEnd();

            Assert.True(ended, output);
            Assert.Equal(1, program.ExitCode);
            Assert.Contains("crit:", output);
            Assert.Contains("'abc' at 'PingIntervalMinutes'", output);
        }

        /// <summary>
        /// Runs the DLL from the test output directory. Each setting is its own argument, so
        /// nothing needs quoting. Standard output is redirected for the assertions.
        /// </summary>
        private static Process Start(params string[] settings)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ApiDownDetectorService.dll"));
            foreach (var setting in settings)
            {
                info.ArgumentList.Add(setting);
            }
            return Process.Start(info)!;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is read and then released.
        /// Callers bind to it or use it as an address where nothing listens.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
