namespace Dalnovik.Email
{
    /// <summary>
    /// Passing a null configuration falls back to defaults instead of failing; sendEmailAs7Bit
    /// defaults to false.
    /// </summary>
    public interface IEmailSender
    {
        /// <summary>
        /// Sends the specified message to an SMTP server for delivery. 
        /// </summary>
        /// <param name="smtpConfiguration">The SMTP configuration. When null, default values from Outlook are used.</param>
        /// <param name="message">The email message</param>
        void Send(SmtpConfiguration smtpConfiguration, EmailMessage message, bool sendEmailAs7Bit = false);
    }
}
