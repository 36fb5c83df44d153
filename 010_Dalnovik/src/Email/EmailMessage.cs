/*
 * Holds one outgoing email: sender address and display name, subject, body, an HTML flag, and To
 * and CC address lists. Both constructors check that a sender and at least one recipient are
 * given, then set every property once; the setters are private, so the properties cannot be
 * reassigned afterwards. The address lists are private fields marked for data contract
 * serialization, and To and CC expose them only as sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Dalnovik.Email
{
    [DataContract]
    public class EmailMessage
    {
        [DataMember]
        private readonly List<String> _cc = new List<string>();

        [DataMember]
        private readonly List<String> _to = new List<string>();

        public EmailMessage(String from, String fromDisplayName, String subject, String body, String to, String cc = null, bool isHtmlFormat = false)
        {
            if (String.IsNullOrEmpty(from))
                throw new ArgumentNullException("from");
            if (String.IsNullOrEmpty(to))
                throw new ArgumentNullException("to");

            IsHtmlFormat = isHtmlFormat;
            From = from;
            FromDisplayName = fromDisplayName;
            Subject = subject;
            Body = body;
            // Splits the To text into separate addresses, so "a@x; b@x,,c@x " gives a@x, b@x and
            // c@x.
            _to.AddRange(GetRecipients(to));
            _cc.AddRange(GetRecipients(cc));
        }

        public EmailMessage(String from, String fromDisplayName, String subject, String body, IEnumerable<String> to, IEnumerable<String> cc = null, bool isHtmlFormat = false)
        {
            if (String.IsNullOrEmpty(from))
                throw new ArgumentNullException("from");
            // The to and cc entries are added as given, without splitting or trimming, and a null
            // cc means no copies.
            if (to == null || !to.Any())
                throw new ArgumentNullException("to");

            IsHtmlFormat = isHtmlFormat;
            From = from;
            FromDisplayName = fromDisplayName;
            Subject = subject;
            Body = body;
            _to.AddRange(to);
            if (cc != null)
                _cc.AddRange(cc);
        }

        [DataMember]
        public bool IsHtmlFormat { get; private set; }

        [DataMember]
        public String From { get; private set; }

        [DataMember]
        public String FromDisplayName { get; private set; }

        [DataMember]
        public String Subject { get; private set; }

        [DataMember]
        public String Body { get; private set; }

        public IEnumerable<String> To
        {
            get { return _to; }
        }

        public IEnumerable<String> CC
        {
            get { return _cc; }
        }

        /// <summary>
        /// Lazily yields the trimmed, non-empty pieces of the text split on ';' or ','; null or
        /// empty text yields nothing.
        /// </summary>
        private static IEnumerable<String> GetRecipients(String recipientList)
        {
            if (!String.IsNullOrEmpty(recipientList))
                foreach (var text in recipientList.Split(';', ',').Select(text => text.Trim()).Where(text => text.Length > 0))
                    yield return text;
            yield break;
        }

        public override string ToString()
        {
            return Subject;
        }
    }
}
