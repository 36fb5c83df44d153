/*
 * Holds the SMTP server name, port, TLS flag and optional login, and converts them to and from a
 * string dictionary. ToDictionary writes fixed key names, and FromDictionary reads those same
 * names back, along with some alternates, so a written dictionary round-trips. Subclasses extend
 * both methods by calling the base version first and then adding or reading their own keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using System.Globalization;

namespace Dalnovik.Email
{
    [DataContract]
    public class SmtpConfiguration : IDictionarySerialization
    {
        public SmtpConfiguration()
        {
            PortNumber = 25;
        }

        public SmtpConfiguration(string serverName, int portNumber = 25, bool useTLS = false, string userName = null, string password = null)
        {
            if (string.IsNullOrEmpty(serverName))
                throw new ArgumentNullException("serverName");

            ServerName = serverName;
            PortNumber = portNumber;
            UseTLS = useTLS;

            // Only a non-empty user name turns credentials on; a password given without a user
            // name is not stored.
            if (!string.IsNullOrEmpty(userName))
            {
                UseCredentials = true;
                UserName = userName;
                Password = password;
            }
        }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public int PortNumber { get; set; }

        [DataMember]
        public bool UseTLS { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool UseCredentials { get; set; }

        public virtual IDictionary<string, string> ToDictionary()
        {
            var result = new Dictionary<string, string> { { "SmtpServer", ServerName }, { "SmtpServerPort", PortNumber.ToString(CultureInfo.InvariantCulture) }, { "UseTLS", UseTLS.ToString(CultureInfo.InvariantCulture) } };
            // Login keys are written only when credentials are on, with the user name and password
            // stored as Base64 of their ASCII bytes.
            if (UseCredentials)
            {
                result.Add("SmtpAuthType", "Auth");
                result.Add("SmtpUserName", ToBase64(UserName));
                result.Add("SmtpPassword", ToBase64(Password));
            }
            return result;
        }

        public virtual void FromDictionary(IDictionary<string, string> properties)
        {
            // The first key found among the candidates wins; if none is present, the server name
            // is empty and the port is 25.
            ServerName = properties.GetString(new[] {"SmtpServer", "SmtpServerName", "ServerName"}, String.Empty);
            PortNumber = properties.GetInt(new[] {"SmtpServerPort", "PortNumber"}, 25);
            // A missing UseTLS key falls back to "False"; bool.Parse ignores case, so it reads
            // back the "True" or "False" text that ToDictionary writes.
            UseTLS = bool.Parse(properties.GetString("UseTLS", false.ToString(CultureInfo.InvariantCulture)));

            // Credentials are on only when SmtpAuthType is exactly "Auth"; otherwise UserName and
            // Password keep their current values.
            UseCredentials = properties.GetString("SmtpAuthType", null) == "Auth";
            if (UseCredentials)
            {
                UserName = FromBase64(properties.GetString("SmtpUserName", null));
                Password = FromBase64(properties.GetString("SmtpPassword", null));
            }
        }

        public override string ToString()
        {
            return ServerName ?? "(none)";
        }

        private static string FromBase64(string value)
        {
            return value == null ? null : Encoding.ASCII.GetString(Convert.FromBase64String(value));
        }

        private static string ToBase64(string value)
        {
            if (value == null) return null;
            var bytes = Encoding.ASCII.GetBytes(value);
            return Convert.ToBase64String(bytes);
        }
    }
}
