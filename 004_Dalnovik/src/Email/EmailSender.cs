/*
 * Sends one email over SMTP from an EmailMessage and an SmtpConfiguration. It builds an SmtpClient
 * with optional credentials and TLS and a MailMessage with To and CC recipients, and can rewrite
 * the body as a 7-bit ASCII alternate view. With TLS on, a validation callback bound to this
 * instance rejects certificates with policy errors and stores the error, which the failure path
 * reads to prefix an explanation. Every failure after the argument checks is rethrown as an
 * SmtpException listing recipients, sender, subject, server, port, account, TLS state and the
 * whole inner-exception chain.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates; 
using Dalnovik.Diagnostics;


namespace Dalnovik.Email
{
    /// <summary>
    /// Email Sender encapsulate the email SMTP dependence.
    /// </summary>
    public sealed class EmailSender : IEmailSender
    {
        /// <summary>
        /// Holds the last certificate policy error seen by ValidateServerCertificate; Send's catch
        /// block reads it.
        /// </summary>
        private SslPolicyErrors _certificateError;

        #region Public Methods

        public void Send(SmtpConfiguration smtpConfiguration, EmailMessage message, bool sendEmailAs7Bit = false)
        {
            Tracer.LogEntrance(message, smtpConfiguration);

            if (smtpConfiguration == null)
            {
                throw new ArgumentNullException("smtpConfiguration");
            }

            // An empty server name is reported as ArgumentNullException too.
            if (string.IsNullOrEmpty(smtpConfiguration.ServerName))
            {
                throw new ArgumentNullException("smtpConfiguration.ServerName");
            }

            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            try
            {
                SmtpClient emailClient = CreateSmtpClient(smtpConfiguration);
                // The display name is used only when non-empty. An invalid address throws here and
                // is reported through the catch below with the full send context.
                var mailFrom = string.IsNullOrEmpty(message.FromDisplayName) ? new MailAddress(message.From) : new MailAddress(message.From, message.FromDisplayName);

                var mailMessage = new MailMessage()
                    {
                        From = mailFrom,
                        Subject = message.Subject,
                        Body = message.Body,
                    };

                mailMessage.IsBodyHtml = message.IsHtmlFormat;

                foreach (string email in message.To)
                {
                    mailMessage.To.Add(email);
                }

                foreach (string email in message.CC)
                {
                    mailMessage.CC.Add(email);
                }


                if (sendEmailAs7Bit)
                {
                    // Need this code structure in order to be able to work on .NET < 4.0.
                    // SendAsync does not work with this code. Only Send works.
                    ChangeMailMessageEncoding(mailMessage);
                }

                // Cleared right before sending so only a certificate error from this send can
                // appear in the failure message.
                _certificateError = SslPolicyErrors.None;
                emailClient.Send(mailMessage);
            }
            catch (Exception ex)
            {
                // in case of an exception that was thrown from a chain containing multiple exceptions.
                // This was added especially for the Smtp Error -2146233088: 5:7:0 - https://msdn.microsoft.com/en-us/library/windows/desktop/ms528372.aspx
                // Because we are using it just for the logging, the first exception should be enough.
                var errorMessage = GetFullErrorMessage(ex);
                
                // The message takes the shape "Failed to send email to <to1>; <to2> (<cc1>) from
                // <sender> with subject '<subject>'. Smtp server: <server>, port: <port>." The CC
                // part appears only when there are CC recipients, and the password is never
                // included.
                var mailAddressTo = string.Join("; ", message.To.ToArray());
                var mailAddressCC = string.Join("; ", message.CC.ToArray());
                var logMessage = string.Format(CultureInfo.CurrentCulture, "Failed to send email to {0}{1} from {2} with subject '{3}'. Smtp server: {4}, port: {5}.",
                    mailAddressTo,
                    (message.CC.Any()) ? " (" + mailAddressCC + ")" : string.Empty,
                    message.From,
                    message.Subject,
                    smtpConfiguration.ServerName,
                    smtpConfiguration.PortNumber);

                if (smtpConfiguration.UseCredentials)
                {
                    logMessage += " Using the account " + smtpConfiguration.UserName + " to connect to the SMTP.";
                }

                if (smtpConfiguration.UseTLS)
                {
                    logMessage += " TLS is enabled.";

                    //Check whether the first error has been obtained
                    if (_certificateError != SslPolicyErrors.None)
                    {
                        // The certificate text goes first, followed by a blank line, but only when
                        // TLS was on and validation recorded an error.
                        errorMessage = GetCertificateErrorMessage(_certificateError) + Environment.NewLine + Environment.NewLine + errorMessage;
                    }
                }

                var exceptionMessage = string.Format(CultureInfo.CurrentCulture, "{0}{1}{1}Error message: {2}", logMessage, Environment.NewLine, errorMessage);

                throw Tracer.LogExit(new SmtpException(exceptionMessage));
            }

            Tracer.LogExit();
        }

        #endregion Public Methods

        #region Helpers

        private static void ChangeMailMessageEncoding(MailMessage mailMessage)
        {
            Tracer.LogEntrance();

            // The output from CreateAlternateViewFromString seems to be encoded as base64. Would have been nicer, if
            // the body could just be changed from quoted-printable to 7-bit. 
            var plainView = AlternateView.CreateAlternateViewFromString(mailMessage.Body, System.Text.Encoding.ASCII, mailMessage.IsBodyHtml ? "text/html" : "text/plain");
            plainView.TransferEncoding = TransferEncoding.SevenBit;
            mailMessage.AlternateViews.Add(plainView);
            // The original body is cleared once its text has been copied into the view.
            mailMessage.Body = string.Empty;

            Tracer.LogExit();
        }

        private static string GetCertificateErrorMessage(SslPolicyErrors errorType)
        {
            switch (errorType)
            {
                case SslPolicyErrors.None:
                    return string.Empty;
                case SslPolicyErrors.RemoteCertificateNotAvailable:
                    return "Certificate not available.";
                case SslPolicyErrors.RemoteCertificateNameMismatch:
                    return "Certificate name mismatch.";
                case SslPolicyErrors.RemoteCertificateChainErrors:
                    return "Certificate chain status error";
                default:
                    // SslPolicyErrors is a flags enum, so combined errors land here; for example,
                    // name mismatch plus chain errors prints "RemoteCertificateNameMismatch,
                    // RemoteCertificateChainErrors".
                    return errorType.ToString();
            }
        }

        private static string GetFullErrorMessage(Exception exception)
        {
            var errorMessage = exception.Message;
            // Walks the inner-exception chain, one message per line. For example, an outer
            // "Failure sending mail." with an inner "Unable to connect" yields both, on two lines.
            while (exception.InnerException != null)
            {
                errorMessage += Environment.NewLine + exception.InnerException.Message;
                exception = exception.InnerException;
            }
            return errorMessage;
        }

        private SmtpClient CreateSmtpClient(SmtpConfiguration smtpConfiguration)
        {
            Tracer.LogEntrance(smtpConfiguration);
            var emailClient = new SmtpClient(
                smtpConfiguration.ServerName,
                smtpConfiguration.PortNumber)
                              {
                                  DeliveryMethod = SmtpDeliveryMethod.Network
                              };

            if (smtpConfiguration.UseCredentials)
            {
                // Explicit credentials replace the default ones. A missing user name throws before
                // any connection, and the catch in Send wraps it with the send details.
                emailClient.UseDefaultCredentials = false;

                if (string.IsNullOrEmpty(smtpConfiguration.UserName))
                {
                    throw new SmtpException("The SMTP authentication username is missing");
                }

                emailClient.Credentials = new System.Net.NetworkCredential(smtpConfiguration.UserName, smtpConfiguration.Password);
            }

            if (smtpConfiguration.UseTLS)
            {
                // These are static ServicePointManager settings shared by other connections in the
                // application domain, and the callback keeps this instance reachable through its
                // delegate.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                emailClient.EnableSsl = true;

                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            }

            return Tracer.LogExit(emailClient);
        }
        
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslpolicyerrors)
        {
            // Any policy error rejects the certificate, which makes the send fail; the error is
            // stored for the failure message.
            if (sslpolicyerrors != SslPolicyErrors.None)
            {
                _certificateError = sslpolicyerrors;
                return false;
            }

            return true;
        }

        #endregion Helpers
    }
}
