/*
 * Tests EmailSender against a minimal SMTP server on a loopback port. Send saves an SMTP
 * configuration to the current-user registry and loads it into a new object. It then sends one
 * message to a To and a Cc address and returns the server's transcript. ServeOneSession gives
 * fixed replies to every command, except that RCPT gets recipientReply, so a refused recipient can
 * be tested.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dalnovik.Email;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class EmailSenderTests
    {
        /// <summary>
        /// Answers one SMTP session on a loopback port of the test's own and returns what the client sent.
        /// </summary>
        private static Task<string> ServeOneSession(TcpListener listener, string recipientReply)
        {
            // The session runs on a pool thread and its Result is read after sending.
            return Task.Run(() =>
            {
                var transcript = new StringBuilder();
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // SMTP servers speak first, so the client waits for this greeting.
                    writer.WriteLine("220 localhost");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        transcript.AppendLine(line);
                        // Commands are compared in upper case.
                        var command = line.ToUpperInvariant();
                        // Every recipient gets this reply, for example "550 No such user".
                        if (command.StartsWith("RCPT"))
                            writer.WriteLine(recipientReply);
                        else if (command.StartsWith("DATA"))
                        {
                            // Message lines are recorded up to the lone "." that ends the data.
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            while ((line = reader.ReadLine()) != null && line != ".")
                                transcript.AppendLine(line);
                            writer.WriteLine("250 Queued");
                        }
                        else if (command.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 Bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 OK");
                    }
                }
                return transcript.ToString();
            });
        }

        private static string Send(string recipientReply, string body = "All computers are up to date.", bool isHtml = false, bool sendAs7Bit = false)
        {
            // Port 0 lets the system choose a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var session = ServeOneSession(listener, recipientReply);
                var root = @"Software\DalnovikTests\EmailSender";
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The configuration holds the host, sender address, display name and port.
                new RegistryDictionarySerializationPersister(RegistryHive.CurrentUser, root).Save(new SmtpConfigurationWithSender("127.0.0.1", "admin@test.local", "Admin", port));
                var configuration = new SmtpConfigurationWithSender();
                // Loading into an empty object makes the message go through the registry
                // round-trip.
                new RegistryDictionarySerializationLoader(RegistryHive.CurrentUser, root).Load(configuration);

                // The message arguments are the sender address and display name, subject, body,
                // To, Cc and whether the body is HTML.
                new EmailSender().Send(configuration, new EmailMessage(configuration.SenderAddress, configuration.SenderDisplayName, "Weekly report", body, "to@test.local", "cc@test.local", isHtml), sendAs7Bit);
                // Result blocks until the client quits. If Send throws, this line is never reached
                // and finally stops the listener.
                return session.Result;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DeliversAMessageThroughTheSmtpConfigurationStoredInTheRegistry()
        {
            var transcript = Send("250 OK");

            Assert.Contains("MAIL FROM:<admin@test.local>", transcript);
            Assert.Contains("RCPT TO:<to@test.local>", transcript);
            Assert.Contains("RCPT TO:<cc@test.local>", transcript);
            Assert.Contains("Subject: Weekly report", transcript);
            Assert.Contains("All computers are up to date.", transcript);
        }

        [Fact]
        public void AnHtmlMessageSentAs7BitKeepsItsHtmlContentType()
        {
            var transcript = Send("250 OK", "<p>All computers are up to date.</p>", true, true);

            // The HTML part keeps text/html with 7bit encoding, and the body follows it directly.
            Assert.Matches(@"(?i)content-type: text/html;[^\n]*\n\s*content-transfer-encoding: 7bit\s*<p>All computers are up to date.</p>", transcript);
            // No plain-text alternative is added.
            Assert.DoesNotContain("text/plain", transcript.ToLowerInvariant());
        }

        [Fact]
        public void ARefusedRecipientBecomesAnSmtpExceptionNamingTheMessageAndServer()
        {
            // A 550 reply to RCPT surfaces as an SmtpException.
            var exception = Assert.Throws<SmtpException>(() => Send("550 No such user"));

            // The message names the To address, with the Cc in parentheses, the sender, the
            // subject and the server host.
            Assert.StartsWith("Failed to send email to to@test.local (cc@test.local) from admin@test.local with subject 'Weekly report'. Smtp server: 127.0.0.1", exception.Message);
        }
    }
}
