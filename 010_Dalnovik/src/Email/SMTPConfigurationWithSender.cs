/*
 * Adds a sender address and display name to the SMTP settings and carries them through the
 * dictionary conversion under the From and FromDisplayName keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dalnovik.Email
{
    [DataContract]
    public class SmtpConfigurationWithSender : SmtpConfiguration
    {
        public SmtpConfigurationWithSender(string serverName, string senderAddress, string senderDisplayName, int portNumber = 25, bool useTLS = false, string userName = null, string password = null)
            : base(serverName, portNumber, useTLS, userName, password)
        {
            // The base constructor runs first, so a missing server name is reported before a
            // missing sender address.
            if (String.IsNullOrEmpty(senderAddress))
                throw new ArgumentNullException("senderAddress");

            SenderAddress = senderAddress;
            SenderDisplayName = senderDisplayName;
        }

        public SmtpConfigurationWithSender()
        {
        }

        [DataMember]
        public string SenderAddress { get; set; }

        [DataMember]
        public string SenderDisplayName { get; set; }

        public override void FromDictionary(IDictionary<string, string> properties)
        {
            base.FromDictionary(properties);
            // Reads the sender after the base settings; the address comes from the first of From,
            // FromEmail or FromEmailAddress that is present, else it is empty.
            SenderAddress = properties.GetString(new[] {"From", "FromEmail", "FromEmailAddress"}, String.Empty);
            SenderDisplayName = properties.GetString("FromDisplayName", string.Empty);
        }

        public override IDictionary<string, string> ToDictionary()
        {
            var result = base.ToDictionary();
            result.Add("From", SenderAddress);
            result.Add("FromDisplayName", SenderDisplayName);
            return result;
        }
    }
}
