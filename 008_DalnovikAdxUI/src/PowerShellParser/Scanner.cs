// The scanner frame of the Coco/R command-line parser (PowerShellParser.Generated.cs), written by hand: no grammar
// file exists, so the token kinds are those the parser declares.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dalnovik.Adx.UI.PowerShellParser
{
	internal sealed class Token
	{
		public int kind;    // token kind
		public int col;     // token column (starting at 1)
		public int line;    // token line (starting at 1)
		public string val;  // token value
	}

	/// <summary>
	/// The input read byte by byte, each byte as the character of that code (Latin-1); UTF8Buffer
	/// decodes UTF-8 on top of it. Read gives EOF after the last byte.
	/// </summary>
	internal class Buffer
	{
		public const int EOF = char.MaxValue + 1;

		private readonly Stream stream;

		public Buffer(Stream s)
		{
			stream = s;
		}

		/// <summary>
		/// Goes on reading where <paramref name="b"/> stands.
		/// </summary>
		protected Buffer(Buffer b)
		{
			stream = b.stream;
		}

		public virtual int Read()
		{
			int ch = stream.ReadByte();
			return ch == -1 ? EOF : ch;
		}
	}

	/// <summary>
	/// Splits a command line into the parser's tokens: PreDashWs (blanks before a '-'), WS (other
	/// blanks), '-', ':', '|', stringCon ("..." with "" or `" for a quote and `` for a backtick),
	/// fixedStringCon ('...' with '' for a quote), Value and EOF. A Value is a run of characters other
	/// than blanks, quotes, ':', '|' and ',' that does not start with '-', or a comma list of such
	/// runs and strings (blanks may follow each comma), as in -Name:a,"b c" or -name:'a', 'b'; the list
	/// is the Value's text as written. An unterminated string, or a character that starts no token,
	/// is noSym. A UTF-8 byte order mark switches the input to UTF-8.
	/// </summary>
	internal sealed class Scanner
	{
		private const int EOL = '\n';
		private const int eofSym = 0;
		private const int preDashWsSym = 1;
		private const int wsSym = 2;
		private const int dashSym = 3;
		private const int colonSym = 4;
		private const int valueSym = 5;
		private const int stringConSym = 6;
		private const int fixedStringConSym = 7;
		private const int pipeSym = 8;
		private const int noSym = 9;

		private Buffer buffer;
		private int ch;        // current input character, Buffer.EOF at the end
		private int line = 1;  // line of the current character
		private int col;       // column of the current character

		public Scanner(Stream s)
		{
			buffer = new Buffer(s);
			NextCh();
			if (ch == 0xEF)
			{
				int ch1 = buffer.Read();
				int ch2 = buffer.Read();
				if (ch1 != 0xBB || ch2 != 0xBF)
				{
					throw new InvalidPowerShellCmdLineException(string.Format(CultureInfo.InvariantCulture, "illegal byte order mark: EF {0:X2} {1:X2}", ch1, ch2));
				}
				buffer = new UTF8Buffer(buffer);
				col = 0;
				NextCh();
			}
		}

		private void NextCh()
		{
			if (ch == EOL)
			{
				line++;
				col = 0;
			}
			ch = buffer.Read();
			col++;
		}

		private static bool IsBlank(int c)
		{
			return c == ' ' || c == '\t' || c == '\r' || c == '\n';
		}

		/// <summary>
		/// True for a character of a run of a Value. A '-' that starts a token is the dash token
		/// (Scan looks for it first), so a negative number is '-' and a Value.
		/// </summary>
		private static bool IsValueChar(int c)
		{
			return c != Buffer.EOF && !IsBlank(c) && c != ':' && c != '"' && c != '\'' && c != '|' && c != ',';
		}

		private void AddCh(StringBuilder val)
		{
			val.Append(ch > char.MaxValue ? char.ConvertFromUtf32(ch) : ((char)ch).ToString());
			NextCh();
		}

		public Token Scan()
		{
			var t = new Token { line = line, col = col };
			var val = new StringBuilder();
			if (ch == Buffer.EOF)
			{
				t.kind = eofSym;
			}
			else if (IsBlank(ch))
			{
				while (IsBlank(ch))
				{
					AddCh(val);
				}
				t.kind = ch == '-' ? preDashWsSym : wsSym;
			}
			else if (ch == '-')
			{
				AddCh(val);
				t.kind = dashSym;
			}
			else if (ch == ':')
			{
				AddCh(val);
				t.kind = colonSym;
			}
			else if (ch == '|')
			{
				AddCh(val);
				t.kind = pipeSym;
			}
			else if (ch == '"' || ch == '\'' || IsValueChar(ch))
			{
				t.kind = ScanElement(val);
				if (t.kind != noSym && ch == ',')
				{
					t.kind = ScanList(val);
				}
			}
			else
			{
				AddCh(val);
				t.kind = noSym;
			}
			t.val = val.ToString();
			return t;
		}

		/// <summary>
		/// The rest of a Value after its first element: each ',' with the blanks after it and the
		/// next element.
		/// </summary>
		private int ScanList(StringBuilder val)
		{
			while (ch == ',')
			{
				AddCh(val);
				while (IsBlank(ch))
				{
					AddCh(val);
				}
				if (ch == '"' || ch == '\'' || IsValueChar(ch))
				{
					if (ScanElement(val) == noSym)
					{
						return noSym;
					}
				}
			}
			return valueSym;
		}

		/// <summary>
		/// One string, or one run of value characters.
		/// </summary>
		private int ScanElement(StringBuilder val)
		{
			if (ch == '"')
			{
				return ScanString(val);
			}
			if (ch == '\'')
			{
				return ScanFixedString(val);
			}
			do
			{
				AddCh(val);
			}
			while (IsValueChar(ch));
			return valueSym;
		}

		private int ScanString(StringBuilder val)
		{
			AddCh(val);
			for (;;)
			{
				if (ch == Buffer.EOF)
				{
					return noSym;
				}
				if (ch == '`')
				{
					AddCh(val);
					if (ch == Buffer.EOF)
					{
						return noSym;
					}
					AddCh(val);
				}
				else if (ch == '"')
				{
					AddCh(val);
					if (ch != '"')
					{
						return stringConSym;
					}
					AddCh(val);
				}
				else
				{
					AddCh(val);
				}
			}
		}

		private int ScanFixedString(StringBuilder val)
		{
			AddCh(val);
			for (;;)
			{
				if (ch == Buffer.EOF)
				{
					return noSym;
				}
				bool quote = ch == '\'';
				AddCh(val);
				if (quote)
				{
					if (ch != '\'')
					{
						return fixedStringConSym;
					}
					AddCh(val);
				}
			}
		}
	} // end Scanner

	/// <summary>
	/// The parser's error reports, one line each on errorStream; count tells how many there were.
	/// </summary>
	internal sealed class Errors
	{
		private const string errMsgFormat = "-- line {0} col {1}: {2}";

		public int count;
		public TextWriter errorStream = Console.Out;

		public void SynErr(int line, int col, int n)
		{
			string s;
			switch (n)
			{
				case 0: s = "EOF expected"; break;
				case 1: s = "PreDashWs expected"; break;
				case 2: s = "WS expected"; break;
				case 3: s = "\"-\" expected"; break;
				case 4: s = "\":\" expected"; break;
				case 5: s = "Value expected"; break;
				case 6: s = "stringCon expected"; break;
				case 7: s = "fixedStringCon expected"; break;
				case 8: s = "\"|\" expected"; break;
				case 9: s = "??? expected"; break;
				default: s = "error " + n; break;
			}
			SemErr(line, col, s);
		}

		public void SemErr(int line, int col, string s)
		{
			errorStream.WriteLine(errMsgFormat, line, col, s);
			count++;
		}
	} // end Errors
}
