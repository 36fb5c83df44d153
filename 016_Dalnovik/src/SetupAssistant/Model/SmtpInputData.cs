/*
 * Holds an SMTP server name, port number and sender address.
 */
namespace Dalnovik.SetupAssistant.Model
{
    public class SmtpInputData
    {
        public string ServerName { get; set; }
        public int Port { get; set; }
        public string From { get; set; }
    }
}
