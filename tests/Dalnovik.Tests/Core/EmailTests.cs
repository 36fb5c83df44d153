/*
 * Checks the email settings and message types. An SMTP configuration is written to a string
 * dictionary and read back into a fresh instance. A dictionary with older key names is read the
 * same way. Address lists are split from single strings.
 */
using System.Linq;
using Dalnovik.Email;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class EmailTests
    {
        [Fact]
        public void SmtpConfigurationSurvivesItsDictionaryRoundTrip()
        {
            // The arguments, in the order the assertions read them back, are: server, sender
            // address, sender display name, recipient, port 587, TLS on, user name and password.
            // UseCredentials is expected to be true although no flag for it is passed.
            var written = new SmtpConfigurationWithSenderAndRecipient("mail.test.local", "admin@test.local", "Admin", "help@test.local", 587, true, "smtpuser", "secret");

            var read = new SmtpConfigurationWithSenderAndRecipient();
            read.FromDictionary(written.ToDictionary());

            Assert.Equal("mail.test.local", read.ServerName);
            Assert.Equal(587, read.PortNumber);
            Assert.True(read.UseTLS);
            Assert.True(read.UseCredentials);
            Assert.Equal("smtpuser", read.UserName);
            Assert.Equal("secret", read.Password);
            Assert.Equal("admin@test.local", read.SenderAddress);
            Assert.Equal("Admin", read.SenderDisplayName);
            Assert.Equal("help@test.local", read.RecipientAddress);
        }

        [Fact]
        public void SmtpConfigurationReadsOlderKeyNamesAndKeepsLoginOffWithoutAuthType()
        {
            var read = new SmtpConfigurationWithSender();
            // The user name key is present, yet with no authentication type key the reader is
            // expected to leave login off and UserName null.
            read.FromDictionary(new System.Collections.Generic.Dictionary<string, string>
            {
                { "SmtpServerName", "old.test.local" }, { "PortNumber", "2525" }, { "FromEmail", "old@test.local" }, { "SmtpUserName", "dXNlcg==" }
            });

            Assert.Equal("old.test.local", read.ServerName);
            Assert.Equal(2525, read.PortNumber);
            Assert.Equal("old@test.local", read.SenderAddress);
            Assert.False(read.UseCredentials);
            Assert.Null(read.UserName);
        }

        [Fact]
        public void EmailMessageSplitsAddressListsOnSemicolonsAndCommas()
        {
            // Empty entries between separators are dropped and spaces trimmed: "a@x; ,b@x" gives
            // two addresses, and the trailing semicolon in "c@x,d@x;" adds none.
            var message = new EmailMessage("from@x", "From", "Subject", "Body", "a@x; ,b@x", "c@x,d@x;");

            Assert.Equal(new[] { "a@x", "b@x" }, message.To.ToArray());
            Assert.Equal(new[] { "c@x", "d@x" }, message.CC.ToArray());
        }
    }
}
