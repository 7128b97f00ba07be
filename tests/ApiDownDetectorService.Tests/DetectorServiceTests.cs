/*
 * Runs DetectorService once in-process on settings held in memory and checks the log records a
 * FakeLogger collects. Both APIs point at loopback ports with nothing listening, so each is down.
 * The expected records alternate a Warning and a Critical for A and then for B. That order shows
 * that a mail which cannot go out is logged and the second API is still checked.
 */
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using netDumbster.smtp;

namespace ApiDownDetectorService.Tests
{
    // Jobs 4 and 5: a mail that cannot go out is logged and the next API is still checked.
    public class DetectorServiceTests
    {
        /// <summary>
        /// Each case removes one SMTP key. Removing "Smtp:To:0" removes the only recipient. Every
        /// case expects the same invalid-settings Critical after each down warning, and no mail at
        /// the server.
        /// </summary>
        [Theory]
        [InlineData("Smtp:To:0")]
        [InlineData("Smtp:Host")]
        [InlineData("Smtp:From")]
        [InlineData("Smtp:Port")]
        public async Task LogsInvalidSmtpSettingsAndSendsNoMail(string missing)
        {
            // A live server on its own port shows that no mail arrives because the settings are
            // rejected, not because nothing is listening.
            using var smtp = SimpleSmtpServer.Start(ProgramTests.FreePort());
            var settings = Settings(smtp.Configuration.Port);
            settings.Remove(missing);

            var records = await PingAll(settings);

            Assert.Equal(0, smtp.ReceivedEmailCount);
            const string invalid = "Configuração SMTP não encontrada ou inválida no appsettings.json";
            Assert.Equal([(LogLevel.Warning, "\"A\" está fora do ar."), (LogLevel.Critical, invalid),
                          (LogLevel.Warning, "\"B\" está fora do ar."), (LogLevel.Critical, invalid)],
                records.Select(r => (r.Level, r.Message)));
        }

        /// <summary>
        /// The SMTP port comes from FreePort with no server bound, so sending fails with a refused
        /// connection.
        /// </summary>
        [Fact]
        public async Task LogsTheFailureAndItsCauseWhenMailCannotBeSent()
        {
            var records = await PingAll(Settings(ProgramTests.FreePort()));

            // Built from SocketException so the expected text follows the platform's own wording.
            string refused = new SocketException((int)SocketError.ConnectionRefused).Message;
            Assert.Equal([LogLevel.Warning, LogLevel.Critical, LogLevel.Warning, LogLevel.Critical], records.Select(r => r.Level));
            Assert.Equal("\"B\" está fora do ar.", records[2].Message);
            // Each Critical holds the outer failure text and also the inner socket message, so
            // causes are chained into the log.
            Assert.All(new[] { records[1], records[3] }, r =>
            {
                Assert.StartsWith("Failure sending mail.", r.Message);
                Assert.Contains(refused, r.Message);
            });
        }

        [Fact]
        public void ChainsTheMessageOfEveryCause()
        {
            // The private static method is found by name, so renaming it makes GetMethod return
            // null and this test fail.
            var method = typeof(DetectorService).GetMethod("GetExceptionChainMessages", BindingFlags.NonPublic | BindingFlags.Static)!;

            // Exception "a" wrapping "b" wrapping "c" gives "a b c": outermost first, joined by
            // single spaces.
            Assert.Equal("a b c", method.Invoke(null, [new Exception("a", new Exception("b", new Exception("c")))]));
        }

        /// <summary>
        /// Indexed keys such as "Apis:0:Name" become children of "Apis". Both URLs use freed ports,
        /// so every ping fails.
        /// </summary>
        private static Dictionary<string, string?> Settings(int smtpPort) => new()
        {
            ["Apis:0:Name"] = "A",
            ["Apis:0:Url"] = $"http://127.0.0.1:{ProgramTests.FreePort()}/",
            ["Apis:1:Name"] = "B",
            ["Apis:1:Url"] = $"http://127.0.0.1:{ProgramTests.FreePort()}/",
            ["Smtp:Host"] = "127.0.0.1",
            ["Smtp:Port"] = smtpPort.ToString(),
            ["Smtp:From"] = "monitor@example.com",
            ["Smtp:To:0"] = "a@example.com",
        };

        private static async Task<IReadOnlyList<FakeLogRecord>> PingAll(Dictionary<string, string?> settings)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var logger = new FakeLogger();

            // Reads the snapshot after PingAll is awaited, so it holds every record in the order
            // it was logged.
            await new DetectorService(configuration.GetSection("Apis").GetChildren(), configuration.GetSection("Smtp"), logger).PingAll();

            return logger.Collector.GetSnapshot();
        }
    }
}
