/*
 * Extends the sender settings with a single recipient address, written under the To key and read
 * back from To or ToEmail.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dalnovik.Email
{
    [DataContract]
    public class SmtpConfigurationWithSenderAndRecipient : SmtpConfigurationWithSender
    {
        public SmtpConfigurationWithSenderAndRecipient(string serverName, string senderAddress, string senderDisplayName,
                                                       string recipientAddress, int portNumber = 25, bool useTLS = false, string userName = null,
                                                       string password = null) : base(serverName, senderAddress, senderDisplayName, portNumber, useTLS, userName, password)
        {
            // The base constructors check the server name and sender address before this recipient
            // check runs.
            if (String.IsNullOrEmpty(recipientAddress))
                throw new ArgumentNullException("recipientAddress");
            RecipientAddress = recipientAddress;
        }

        public SmtpConfigurationWithSenderAndRecipient()
        {
        }

        [DataMember]
        public string RecipientAddress { get; set; }

        public override void FromDictionary(IDictionary<string, string> properties)
        {
            base.FromDictionary(properties);
            // A missing recipient key gives an empty string rather than an error, unlike the
            // constructor, which rejects an empty address.
            RecipientAddress = properties.GetString(new[] {"To", "ToEmail"}, String.Empty);
        }


        public override IDictionary<string, string> ToDictionary()
        {
            // Adds To after the server and sender keys that the base versions have written.
            var result = base.ToDictionary();
            result.Add("To", RecipientAddress);
            return result;
        }
    }
}
