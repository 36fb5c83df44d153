// The scanner frame of the Coco/R CSV parser (Parser.cs), written by hand: no grammar file exists, so
// the token kinds are those the parser declares.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dalnovik.Adx.CsvParser {

internal sealed class Token {
	public int kind;    // token kind
	public int col;     // token column (starting at 1)
	public int line;    // token line (starting at 1)
	public string val;  // token value
}

/// <summary>
/// Splits a CSV file into the parser's tokens: crlf (a line break: \r\n, \n or \r), separator (','),
/// escapedString ("..." with "" for a quote, over several lines too), string (any other run of
/// characters up to a separator, quote or line break, without the blanks around it) and EOF. An
/// unterminated quoted string is noSym, which the parser reports. As Coco/R's buffer does, a file
/// without a UTF-8 byte order mark is read byte for byte as Latin-1.
/// </summary>
internal sealed class Scanner {
	const int EOL = '\n';
	const int eofSym = 0;
	const int crlfSym = 1;
	const int separatorSym = 2;
	const int escapedStringSym = 3;
	const int stringSym = 4;
	const int noSym = 5;

	readonly TextReader reader;
	int ch;        // current input character, -1 at the end
	int line = 1;  // line of the current character
	int col;       // column of the current character

	public Scanner(Stream s) {
		reader = new StreamReader(s, Encoding.GetEncoding(28591), true);
		NextCh();
	}

	public int LineNumber { get { return line; } }

	public int Column { get { return col; } }

	void NextCh() {
		if (ch == EOL) { line++; col = 0; }
		ch = reader.Read();
		if (ch == '\r' && reader.Peek() != '\n') ch = EOL;
		col++;
	}

	public Token Scan() {
		while (ch == ' ' || ch == '\t') NextCh();
		var t = new Token { line = line, col = col };
		var val = new StringBuilder();
		if (ch == -1) {
			t.kind = eofSym;
		} else if (ch == '\r' || ch == EOL) {
			if (ch == '\r') { val.Append((char)ch); NextCh(); }
			val.Append((char)ch); NextCh();
			t.kind = crlfSym;
		} else if (ch == ',') {
			val.Append((char)ch); NextCh();
			t.kind = separatorSym;
		} else if (ch == '"') {
			t.kind = ScanEscapedString(val);
		} else {
			while (ch != -1 && ch != ',' && ch != '"' && ch != '\r' && ch != EOL) { val.Append((char)ch); NextCh(); }
			t.kind = stringSym;
			t.val = val.ToString().TrimEnd(' ', '\t');
			return t;
		}
		t.val = val.ToString();
		return t;
	}

	int ScanEscapedString(StringBuilder val) {
		val.Append((char)ch); NextCh();
		for (;;) {
			if (ch == -1) return noSym;
			val.Append((char)ch);
			bool quote = ch == '"';
			NextCh();
			if (quote) {
				if (ch != '"') return escapedStringSym;
				val.Append((char)ch); NextCh();
			}
		}
	}
} // end Scanner

/// <summary>
/// The parser's error reports. The parser goes on after an error and never looks at an error count,
/// so each error is thrown at once as an InvalidFileFormatException.
/// </summary>
internal sealed class Errors {
	const string errMsgFormat = "-- line {0} col {1}: {2}";

	public void SynErr(int line, int col, int n) {
		string s;
		switch (n) {
			case 0: s = "EOF expected"; break;
			case 1: s = "crlf expected"; break;
			case 2: s = "separator expected"; break;
			case 3: s = "escapedString expected"; break;
			case 4: s = "string expected"; break;
			case 5: s = "??? expected"; break;
			default: s = "error " + n; break;
		}
		SemErr(line, col, s);
	}

	public void SemErr(int line, int col, string s) {
		throw new InvalidFileFormatException(string.Format(CultureInfo.InvariantCulture, errMsgFormat, line, col, s));
	}
} // end Errors

} // end namespace
