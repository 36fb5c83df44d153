/*
 * Loads and saves SMTP mail settings as values under one registry key in the 64-bit HKLM view.
 * Several settings accept a list of value names. Loading takes the first name in list order that
 * holds a value, while saving deletes every known name and writes only the first one, so alternate
 * names are cleared on the next save. The user name and password are stored Base64-encoded over
 * ASCII bytes and are read only when SmtpAuthType is exactly "Auth". If a load finds no server or
 * no sender, it returns a default-constructed configuration instead of a partial one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

using Dalnovik.Email;
using Dalnovik.IO;

namespace Dalnovik.SetupAssistant.Model
{
    public class RegistrySmtpSettingsPersister
    {
        /// <summary>
        /// Reads pass CustomHive to RegistrySettings, deletes pass RegHive, and writes name
        /// RegistryHive.LocalMachine directly, so all three refer to the same hive.
        /// </summary>
        private const Hive CustomHive = Hive.LocalMachine;
        private const RegistryHive RegHive = RegistryHive.LocalMachine;
        private const RegistryRedirectionMode RedirectionMode = RegistryRedirectionMode.Registry64;

        private const string SmtpUseTLSValueName = "UseTLS";
        private const string SmtpAuthTypeValueName = "SmtpAuthType";
        private const string SmtpUserNameValueName = "SmtpUserName";
        private const string SmtpPasswordValueName = "SmtpPassword";
        private const string FromDisplayNameValueName = "FromDisplayName";

        private readonly string _root;

        /// <summary>
        /// In each list, the first entry is the name written on save. Later entries are only read
        /// as fallbacks, and they are deleted on save.
        /// </summary>
        private readonly IList<string> _fromAddressValueNames = new[] { "FromEMailAddress", "From", "FromEmail" };
        private readonly IList<string> _smtpPortValueNames = new[] { "PortNumber", "SmtpServerPort", "SmtpPortNumber", "Port" };
        private readonly IList<string> _smtpServerValueNames = new[] { "SmtpServer", "SmtpServerName", "ServerName" };
        private readonly IList<string> _toAddressValueNames = new[] { "AdminEmail", "To" };

        public RegistrySmtpSettingsPersister(string root)
        {
            this._root = root;
        }

        public SmtpConfigurationWithSender LoadSmtpSettings()
        {
            SetupTracer.LogEntrance();

            var serverName = this.ReadString(this._smtpServerValueNames);
            // Port 25 is used when no port name holds a usable number.
            var portNumber = this.ReadPortNumber(25);
            var useTLS = this.ReadUseTLS(defaultValue: false);
            // The match is exact and case-sensitive. Any other text, or no value at all, leaves
            // both credentials null.
            var useCredentials = this.ReadString(SmtpAuthTypeValueName, string.Empty) == "Auth";
            var userName = useCredentials ? FromBase64(this.ReadString(SmtpUserNameValueName)) : null;
            var password = useCredentials ? FromBase64(this.ReadString(SmtpPasswordValueName)) : null;
            var fromAddress = this.ReadString(this._fromAddressValueNames);
            var senderDisplayName = this.ReadString(FromDisplayNameValueName, string.Empty);

            // Port, TLS and credentials have defaults but server and sender do not, so if either
            // is missing the empty configuration is returned.
            if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(fromAddress))
            {
                SetupTracer.LogExit();
                return new SmtpConfigurationWithSender();
            }

            var smtpSettings = new SmtpConfigurationWithSender(serverName, fromAddress, senderDisplayName, portNumber, useTLS, userName, password);
            return SetupTracer.LogExit(smtpSettings);
        }

        public SmtpConfigurationWithSenderAndRecipient LoadSmtpSettingsWithRecipient()
        {
            SetupTracer.LogEntrance();

            var serverName = this.ReadString(this._smtpServerValueNames);
            var portNumber = this.ReadPortNumber(25);
            var useTLS = this.ReadUseTLS(defaultValue: false);
            var useCredentials = this.ReadString(SmtpAuthTypeValueName, string.Empty) == "Auth";
            var userName = useCredentials ? FromBase64(this.ReadString(SmtpUserNameValueName)) : null;
            var password = useCredentials ? FromBase64(this.ReadString(SmtpPasswordValueName)) : null;
            var fromAddress = this.ReadString(this._fromAddressValueNames);
            var senderDisplayName = this.ReadString(FromDisplayNameValueName, string.Empty);
            var recipientAddress = this.ReadString(this._toAddressValueNames);

            // Unlike LoadSmtpSettings, a missing recipient also yields the empty configuration.
            if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(recipientAddress) || string.IsNullOrEmpty(fromAddress))
            {
                SetupTracer.LogExit();
                return new SmtpConfigurationWithSenderAndRecipient();
            }

            var smtpSettings = new SmtpConfigurationWithSenderAndRecipient(serverName, fromAddress, senderDisplayName, recipientAddress, portNumber, useTLS, userName, password);
            return SetupTracer.LogExit(smtpSettings);
        }

        public void SaveSmtpSettings(SmtpConfigurationWithSenderAndRecipient smtpSettings)
        {
            // The sender overload runs first because it deletes every known value, recipient names
            // included. A recipient written before that call would be removed again.
            this.SaveSmtpSettings((SmtpConfigurationWithSender)smtpSettings);

            // Only AdminEmail, the first recipient name, is written. To is read on load but stays
            // deleted.
            RegistrySettings.Write(RegistryHive.LocalMachine, this._root, this._toAddressValueNames.First(), smtpSettings.RecipientAddress, RedirectionMode);
        }

        public void SaveSmtpSettings(SmtpConfigurationWithSender smtpSettings)
        {
            // Deleting first means a configuration without credentials leaves no SmtpAuthType
            // behind, so the next load treats it as unauthenticated.
            this.DeleteLegacyValues();

            RegistrySettings.Write(RegistryHive.LocalMachine, this._root, this._smtpServerValueNames.First(), smtpSettings.ServerName, RedirectionMode);
            RegistrySettings.Write(RegistryHive.LocalMachine, this._root, this._smtpPortValueNames.First(), smtpSettings.PortNumber, RedirectionMode);
            // TLS is stored as the number 1 or 0, so the next ReadUseTLS succeeds on its numeric
            // path.
            RegistrySettings.Write(RegistryHive.LocalMachine, this._root, SmtpUseTLSValueName, smtpSettings.UseTLS ? 1 : 0, RedirectionMode);

            if (smtpSettings.UseCredentials)
            {
                RegistrySettings.Write(RegistryHive.LocalMachine, this._root, SmtpAuthTypeValueName, "Auth", RedirectionMode);
                RegistrySettings.Write(RegistryHive.LocalMachine, this._root, SmtpUserNameValueName, ToBase64(smtpSettings.UserName), RedirectionMode);
                RegistrySettings.Write(RegistryHive.LocalMachine, this._root, SmtpPasswordValueName, ToBase64(smtpSettings.Password), RedirectionMode);
            }

            RegistrySettings.Write(RegistryHive.LocalMachine, this._root, this._fromAddressValueNames.First(), smtpSettings.SenderAddress, RedirectionMode);

            RegistrySettings.Write(RegistryHive.LocalMachine, this._root, FromDisplayNameValueName, smtpSettings.SenderDisplayName, RedirectionMode);
        }

        /// <summary>
        /// A numeric value counts as true only when it equals 1, and a missing value returns false
        /// directly. When the value cannot be read as a number, its text is parsed with
        /// bool.TryParse, so "True" or "false" also work. defaultValue is returned only if that
        /// parse fails or no text is found.
        /// </summary>
        private bool ReadUseTLS(bool defaultValue)
        {
            try
            {
                var result = this.ReadInt(SmtpUseTLSValueName);
                return result.HasValue && result.Value == 1;
            }
            catch (RegistryValueFormatException)
            {
                var plainValue = this.ReadString(SmtpUseTLSValueName, null);
                if (plainValue != null)
                {
                    bool result;
                    if (bool.TryParse(plainValue, out result))
                    {
                        return result;
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the number from the first port name that holds one, else defaultValue. If a
        /// value is stored as text, the format exception sends control to the text path: a value of
        /// "587" gives 587, and text that does not parse falls back to defaultValue.
        /// </summary>
        private int ReadPortNumber(int defaultValue)
        {
            try
            {
                return this.ReadInt(this._smtpPortValueNames, defaultValue);
            }
            catch (RegistryValueFormatException)
            {
                // This takes the first non-empty text among all port names, which is not
                // necessarily the name whose numeric read failed.
                var plainValue = this.ReadString(this._smtpPortValueNames);
                if (plainValue != null)
                {
                    int result;
                    if (int.TryParse(plainValue, out result))
                    {
                        return result;
                    }
                }
            }

            return defaultValue;
        }

        private string ReadString(string valueName, string defaultValue)
        {
            return RegistrySettings.ReadString(CustomHive, this._root, valueName, defaultValue, RedirectionMode);
        }

        private string ReadString(string valueName)
        {
            return RegistrySettings.ReadString(CustomHive, this._root, valueName, RedirectionMode);
        }

        private string ReadString(IEnumerable<string> valueNames, string defaultValue = "")
        {
            valueNames = valueNames.ToList();
            // Each name is read with a null default, and names are tried in list order until one
            // gives a non-empty string. For example, with SmtpServer unset and SmtpServerName set,
            // the value of SmtpServerName is returned.
            var value = valueNames.Select(v => this.ReadString(v, null)).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            return value ?? defaultValue;
        }

        private int ReadInt(IEnumerable<string> valueNames, int defaultValue)
        {
            return valueNames.Select(v => this.ReadInt(v)).FirstOrDefault(v => v.HasValue) ?? defaultValue;
        }

        /// <summary>
        /// -1 is the not-found marker, so a stored value of -1 is reported as missing, the same as
        /// an absent value.
        /// </summary>
        private int? ReadInt(string valueName)
        {
            var result = RegistrySettings.ReadInt(CustomHive, this._root, valueName, -1, RedirectionMode);
            return result != -1 ? result : (int?)null;
        }

        private void DeleteLegacyValues()
        {
            this.DeleteValues(this._smtpServerValueNames);
            this.DeleteValues(this._smtpPortValueNames);
            this.DeleteValues(SmtpUseTLSValueName);
            this.DeleteValues(SmtpAuthTypeValueName);
            this.DeleteValues(SmtpUserNameValueName);
            this.DeleteValues(SmtpPasswordValueName);

            this.DeleteValues(this._fromAddressValueNames);
            this.DeleteValues(FromDisplayNameValueName);

            this.DeleteValues(this._toAddressValueNames);
        }

        private void DeleteValues(IEnumerable<string> valueNames)
        {
            foreach (var valueName in valueNames)
            {
                this.DeleteValues(valueName);
            }
        }

        private void DeleteValues(string valueName)
        {
            RegistrySettings.DeleteValue(RegHive, this._root, valueName, RedirectionMode);
        }

        private static string FromBase64(string value)
        {
            // A null value passes through as null. Otherwise the Base64 text is decoded and the
            // bytes are read as ASCII, the reverse of ToBase64.
            return value == null ? null : System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(value));
        }

        private static string ToBase64(string value)
        {
            if (value == null)
            {
                return null;
            }

            var bytes = System.Text.Encoding.ASCII.GetBytes(value);
            var result = Convert.ToBase64String(bytes);
            return result;
        }
    }
}
