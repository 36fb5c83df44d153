using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dalnovik.Adx.CsvParser {



using System;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Coco/R", "20070906")]
internal sealed class Parser {
	const int _EOF = 0;
	const int _crlf = 1;
	const int _separator = 2;
	const int _escapedString = 3;
	const int _string = 4;
	const int maxT = 5;

	const bool T = true;
	const bool x = false;
	const int minErrDist = 2;
	
	private readonly string _fileName;
	internal Scanner scanner;
	internal Errors  errors;

	internal Token t;    // last recognized token
	internal Token la;   // lookahead token
	int errDist = minErrDist;
    private readonly CustomComputerProperties _customComputerProperties = new CustomComputerProperties();

    public Parser(string fileName, Scanner scanner) : this(scanner)
    {
        _fileName = fileName;
    }

    public CustomComputerProperties CustomComputerProperties
    {
        get
        {
            return _customComputerProperties;
        }
    }

    public static CustomComputerProperties ParseCsvFile(string filename)
    {
        using (var fs = File.OpenRead(filename))
        {
            var parser = new Parser(filename, new Scanner(fs));

            parser.Parse();

            return parser.CustomComputerProperties;
        }
    }

    public static CustomComputerProperties ParseCsvStream(Stream stream)
    {
        var parser = new Parser("", new Scanner(stream));

        parser.Parse();

        return parser.CustomComputerProperties;
    }
    
    private void AddHeader(string[] header)
    {
        _customComputerProperties.SetHeader(header);
    }

    private void AddLine(string[] line)
    {
        if (line == null || line.Length == 0)
            return;

        try
        {
            _customComputerProperties.AddLine(line);
        }
        catch (ArgumentException)
        {
            var message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "The computer '{0}' is used previously in the file", line[0]);
            throw new InvalidFileFormatException(message, _fileName, scanner.LineNumber, scanner.Column);
        }
    }
    
	public List<string[]> lines = new List<string[]>();			// CSV entries
	StringBuilder entryBuilder = new StringBuilder();	// buffer for creating one entry

        internal Parser(Scanner scanner) {
		this.scanner = scanner;
		errors = new Errors();
	}

	void SynErr (int n) {
		if (errDist >= minErrDist) errors.SynErr(la.line, la.col, n);
		errDist = 0;
	}

	public void SemErr (string msg) {
		if (errDist >= minErrDist) errors.SemErr(t.line, t.col, msg);
		errDist = 0;
	}
	
	void Get () {
		for (;;) {
			t = la;
			la = scanner.Scan();
			if (la.kind <= maxT) { ++errDist; break; }

			la = t;
		}
	}

	void Expect (int n) {
		if (la.kind==n) Get(); else { SynErr(n); }
	}
	
	bool StartOf (int s) {
		return set[s, la.kind];
	}
	
	void ExpectWeak (int n, int follow) {
		if (la.kind == n) Get();
		else {
			SynErr(n);
			while (!StartOf(follow)) Get();
		}
	}

	bool WeakSeparator(int n, int syFol, int repFol) {
		int kind = la.kind;
		if (kind == n) {Get(); return true;}
		else if (StartOf(repFol)) {return false;}
		else {
			SynErr(n);
			while (!(set[syFol, kind] || set[repFol, kind] || set[0, kind])) {
				Get();
				kind = la.kind;
			}
			return StartOf(syFol);
		}
	}


	void Csv() {
		string[] list; string[] header;
		if (la.kind == 1) {
			Get();
		}
		Header(out header );
		Expect(1);
		AddHeader(header); 
		while (StartOf(1)) {
			Line(out list);
			AddLine(list); 
			while (la.kind == 1) {
				Get();
				Line(out list);
				AddLine(list); 
			}
		}
	}

	void Header(out string[] names ) {
		List<string> headers = new List<string>(); string entry; 
		Name(out entry );
		headers.Add(entry); 
		while (la.kind == 2) {
			Get();
			Name(out entry );
			headers.Add(entry); 
		}
		names = headers.ToArray(); 
	}

	void Line(out string[] entries) {
		List<string> list = new List<string>(); string entry,otherEntry; 
		Entry(out entry );
		if (entry != null) {list.Add(entry); } 
		while (la.kind == 2) {
			Get();
			Entry(out otherEntry );
			if (entry != null) {list.Add(otherEntry); } 
		}
		entries = list.Count == 0 ? null : list.ToArray(); 
	}

	void Name(out string name) {
		Field(out name );
	}

	void Field(out string data) {
		data = null;if (la.kind == 3 || la.kind == 4) {
			if (la.kind == 3) {
				Get();
				data = t.val.Substring(1, t.val.Length - 2).Replace("\"\"", "\"");  
			} else {
				Get();
				data = t.val;   
			}
		}
	}

	void Entry(out string entry) {
		Field(out entry );
	}



	public void Parse() {
		la = new Token();
		la.val = "";		
		Get();
		Csv();
		Expect(0);

	}
	
	static readonly bool[,] set = {
		{T,x,x,x, x,x,x},
		{x,T,T,T, T,x,x}
		
	};
} // end Parser


} // end namespace
