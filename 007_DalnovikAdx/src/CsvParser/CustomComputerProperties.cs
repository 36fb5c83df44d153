/*
 * Attaches extra columns from a parsed CSV to computer objects: rows are stored by their first
 * column, and a computer whose name matches a row gets one note property for each header column
 * after the first. SetHeader has to be called before AddCustomComputerProperties, because the
 * header supplies the property names.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace Dalnovik.Adx.CsvParser
{
    public class CustomComputerProperties
    {
        private readonly Dictionary<string, string[]> _lines = new Dictionary<string, string[]>();
        private string[] _header;

        public void SetHeader(string[] theHeader)
        {
            if (_header != null)
            {
                throw new InvalidOperationException("Header can only be set once.");
            }
            _header = theHeader;
        }

        public void AddLine(string[] line)
        {
            // The key is the first column in invariant upper case, so a lookup by computer name
            // ignores case; a second row with the same name makes Dictionary.Add throw
            // ArgumentException.
            _lines.Add(line[0].ToUpperInvariant(), line);
        }

        public void AddCustomComputerProperties(ADComputer computer)
        {
            string[] values;
            if (!_lines.TryGetValue(computer.Name.ToUpperInvariant(), out values))
                return;

            // Column 0 holds the computer name, so it is skipped. With header Name,Site,Owner and
            // row PC1,Oslo, the computer gets Site=Oslo and Owner=null, because a short row leaves
            // the missing values null.
            for (var i = 1; i < _header.Length; i++)
            {
                var headerName = _header[i];
                string value = null;

                if (i < values.Length)
                    value = values[i];

                // Add a property with the header as key and the entry as value
                computer.Properties.Add(new PSNoteProperty(headerName, value));
            }
        }
    }
}
