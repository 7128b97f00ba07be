/*
 * Checks each configured endpoint with an HTTP GET and emails an alert when it does not answer 200
 * OK. PingAll walks the configuration sections and awaits each check in turn. Ping calls
 * IsAvailable and, on failure, logs a warning and calls SendMail. Any exception from that alert is
 * caught and logged as the joined message chain. SMTP settings are read again from the shared
 * section on every alert.
 */
using System.Net;
using System.Net.Mail;

namespace ApiDownDetectorService
{
    public class DetectorService(IEnumerable<IConfigurationSection> apis, IConfigurationSection smtp, ILogger logger)
    {
        public const string ServiceDisplayName = "Velvibex - Monitor de API";
        private readonly IEnumerable<IConfigurationSection> _apis = apis;
        private readonly IConfigurationSection _smtp = smtp;
        /// <summary>
        /// One client serves every check; a request that exceeds 30 seconds throws, and IsAvailable
        /// turns that into false.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public async Task PingAll()
        {
            foreach (var apiSection in _apis)
            {
                // Checks run one after another, so each unresponsive endpoint can delay the rest
                // by up to the 30-second timeout.
                await Ping(apiSection["Name"]!, apiSection["Url"]!);
            }
        }

        private async Task Ping(string name, string url)
        {
            var available = await IsAvailable(url);
            if (!available)
            {
                // Catching here means an SMTP failure for one endpoint does not stop PingAll from
                // checking the remaining ones.
                try
                {
                    logger.LogWarning("\"{Name}\" está fora do ar.", name);
                    await SendMail(name);
                }
                catch (Exception ex)
                {
                    logger.LogCritical("{Message}", GetExceptionChainMessages(ex));
                }
            }
        }

        private static string GetExceptionChainMessages(Exception ex)
        {
            // Joins messages down the inner chain with spaces, e.g. "Outer" wrapping "Inner" gives
            // "Outer Inner".
            return ex.Message + (ex.InnerException != null ? " " + GetExceptionChainMessages(ex.InnerException) : "");
        } 

        private async Task<bool> IsAvailable(string url)
        {
            try
            {
                // Returns once headers arrive, so the body is not downloaded before the status is
                // checked.
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // Only exactly 200 counts as up; 204, 404 or 500 all count as down.
                return response.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                // Any failure, such as DNS, connection, timeout or a bad URL, is treated as down.
                return false;
            }
        }

        private async Task SendMail(string apiName)
        {
            string? host = _smtp["Host"];
            // A missing Port key yields 0, which the validation below rejects.
            int port = _smtp.GetValue<int>("Port");
            bool ssl = _smtp.GetValue<bool>("Ssl");
            bool useDefaultCredentials = _smtp.GetValue<bool>("UseDefaultCredentials");
            string? user = _smtp["Username"];
            string? pass = _smtp["Password"];
            string? from = _smtp["From"];
            string?[] recipients = _smtp.GetSection("To").Get<string[]>() ?? [];

            // Invalid settings only log and return, so every down endpoint repeats this critical
            // log.
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(from) || recipients.Length == 0 || port == 0)
            {
                logger.LogCritical("Configuração SMTP não encontrada ou inválida no appsettings.json");
                return;
            }

            using MailMessage message = new MailMessage();
            message.From = new MailAddress(from);

            foreach (var recipient in recipients)
            {
                // A malformed address throws here, and Ping catches it.
                message.To.Add(recipient!);
            }

            message.SubjectEncoding = System.Text.Encoding.UTF8;
            message.BodyEncoding = System.Text.Encoding.UTF8;
            message.Subject = $"{apiName} parece estar fora do ar!";
            message.Body = message.Subject;

            using var smtpClient = new SmtpClient(host, port)
            {
                EnableSsl = ssl,
                UseDefaultCredentials = useDefaultCredentials,
                Credentials = useDefaultCredentials ? null : new NetworkCredential(user, pass)
            };

            await smtpClient.SendMailAsync(message);
        }
    }
}
