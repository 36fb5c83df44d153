/*
 * Pairs a reader and a writer security group with regular expressions that decide which tables and
 * views the permission covers. OwnsTable and OwnsView report a match anywhere in the name unless a
 * pattern includes its own anchors.
 */
namespace Dalnovik.DatabaseInstaller
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    internal class DatabasePermission
    {
        private readonly Regex _tableRegex;

        private readonly Regex _viewRegex;

        public DatabasePermission(SecurityConfigurationTypes name, SecurityGroup readerGroup, SecurityGroup writerGroup, string tablePattern, string viewPattern)
        {
            this.Name = name;
            this.ReaderGroup = readerGroup;
            this.WriterGroup = writerGroup;
            // Groups always holds the reader first, then the writer.
            Groups = new List<SecurityGroup>{ readerGroup, writerGroup };
            _tableRegex = new Regex(tablePattern);
            _viewRegex = new Regex(viewPattern);
        }

        public SecurityConfigurationTypes Name { get; private set; }

        public SecurityGroup ReaderGroup { get; private set; }

        public SecurityGroup WriterGroup { get; private set; }

        public IEnumerable<SecurityGroup> Groups { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}", this.ReaderGroup);
        }

        public bool OwnsTable(string tableName)
        {
            // Regex.Match searches the whole string, so the pattern "Inv" matches
            // "soInvComputerCategory". A pattern needs ^ and $ to require a full-name match.
            return _tableRegex.Match(tableName).Success;
        }

        public bool OwnsView(string viewName)
        {
            return _viewRegex.Match(viewName).Success;
        }
    }
}
