using System;
using System.CodeDom.Compiler;
using System.Text;
using System.IO;

using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI.PowerShellParser
{
	[GeneratedCode("Coco/R", "20070906")]
	public sealed class Parser
	{
		private const int _EOF = 0;
		private const int _PreDashWs = 1;
		private const int _WS = 2;
		private const int _Dash = 3;
		private const int _Colon = 4;
		private const int _Value = 5;
		private const int _stringCon = 6;
		private const int _fixedStringCon = 7;
		private const int maxT = 9;

		private const bool T = true;
		private const bool x = false;
		private const int minErrDist = 2;

		internal Scanner scanner;
		internal Errors errors;

		internal Token t;    // last recognized token
		internal Token la;   // lookahead token
		private int errDist = minErrDist;

		public Pipeline pipeline;

		/// <exception cref="InvalidPowerShellCmdLineException">If the commandline is invalid.</exception>
		public static Pipeline ParsePowerShellCommandLine(string commandline)
		{
			try
			{
				Tracer.Log("ParsePowerShellCommandLine: '{0}'", commandline);

				byte[] commandlineBytes = System.Text.UTF8Encoding.UTF8.GetBytes(commandline.Trim());
				MemoryStream stream = new MemoryStream(commandlineBytes.Length + 3);

				// Add UTF8 BOM.
				byte[] unicodeBom = { 0xEF, 0xBB, 0xBF };
				stream.Write(unicodeBom, 0, unicodeBom.Length);

				stream.Write(commandlineBytes, 0, commandlineBytes.Length);
				stream.Position = 0;
				Parser parser = new Parser(new Scanner(stream));

				StringWriter errorWriter = new StringWriter();
				parser.errors.errorStream = errorWriter;
				parser.Parse();

				if (parser.errors.count != 0)
				{
					throw new InvalidPowerShellCmdLineException(commandline, errorWriter.ToString());
				}

				return parser.pipeline;
			}
			catch (ArgumentOutOfRangeException ae)
			{
				throw new InvalidPowerShellCmdLineException(commandline, ae);
			}
		}

		private static string ExpandString(string input)
		{
			// Remove quotes and replace "" and `" with ", and `$ (as ParameterDefinition escapes
			// paths) with $
			input = input.Substring(1, input.Length - 2).Replace("\"\"", "\"");
			input = input.Replace("`\"", "\"").Replace("`$", "$");

			// Replace `` with `
			return input.Replace("``", "`");
		}

		private static string ExpandFixedString(string input)
		{
			// Remove quotes and replace '' with '
			return input.Substring(1, input.Length - 2).Replace("''", "'");
		}

		internal Parser(Scanner scanner)
		{
			this.scanner = scanner;
			errors = new Errors();
		}

		private void SynErr(int n)
		{
			if (errDist >= minErrDist)
			{
				errors.SynErr(la.line, la.col, n);
			}
			errDist = 0;
		}

		public void SemErr(string msg)
		{
			if (errDist >= minErrDist)
			{
				errors.SemErr(t.line, t.col, msg);
			}
			errDist = 0;
		}

		private void Get()
		{
			for (;;)
			{
				t = la;
				la = scanner.Scan();
				if (la.kind <= maxT)
				{
					++errDist;
					break;
				}

				la = t;
			}
		}

		private void Expect(int n)
		{
			if (la.kind == n)
			{
				Get();
			}
			else
			{
				SynErr(n);
			}
		}

		private bool StartOf(int s)
		{
			return set[s, la.kind];
		}

		private void ExpectWeak(int n, int follow)
		{
			if (la.kind == n)
			{
				Get();
			}
			else
			{
				SynErr(n);
				while (!StartOf(follow))
				{
					Get();
				}
			}
		}

		private bool WeakSeparator(int n, int syFol, int repFol)
		{
			int kind = la.kind;
			if (kind == n)
			{
				Get();
				return true;
			}
			else if (StartOf(repFol))
			{
				return false;
			}
			else
			{
				SynErr(n);
				while (!(set[syFol, kind] || set[repFol, kind] || set[0, kind]))
				{
					Get();
					kind = la.kind;
				}
				return StartOf(syFol);
			}
		}

		private void CmdletNameRule(out string name)
		{
			Expect(_Value);
			name = t.val;
		}

		private void ParameterName(out string name)
		{
			name = string.Empty;
			Expect(_Value);
			name += t.val;
		}

		private void ParameterValue(out string name)
		{
			name = string.Empty;
			Expect(_Value);
			name += t.val;
		}

		private void CmdletCallRule(out CmdletCall cmdletCall)
		{
			string name;
			CmdletNameRule(out name);
			cmdletCall = new CmdletCall(name);
			while (la.kind == _PreDashWs)
			{
				Get();
				Expect(_Dash);
				ParameterName(out name);
				if (la.kind == _Colon)
				{
					Get();
				}

				string parameterValue = null;
				if (StartOf(1))
				{
					if (la.kind == _Value)
					{
						ParameterValue(out parameterValue);
					}
					else if (la.kind == _Dash)
					{
						Get();
						ParameterValue(out parameterValue);
						parameterValue = "-" + parameterValue;
					}
					else if (la.kind == _stringCon)
					{
						Get();
						parameterValue = ExpandString(t.val);
					}
					else
					{
						Get();
						parameterValue = ExpandFixedString(t.val);
					}
				}

				cmdletCall.AddParameter(name, parameterValue);
			}
		}

		private void PipelineRule()
		{
			pipeline = new Pipeline();
			CmdletCall call;
			CmdletCallRule(out call);
			pipeline.Add(call);
			while (la.kind == _WS)
			{
				Get();
				Expect(8);
				Expect(_WS);
				CmdletCallRule(out call);
				pipeline.Add(call);
			}
		}

		private void ParsePowerShellPipeline()
		{
			PipelineRule();
		}

		public void Parse()
		{
			la = new Token();
			la.val = "";
			Get();
			ParsePowerShellPipeline();
			Expect(_EOF);
		}

		private static readonly bool[,] set =
		{
			{T,x,x,x, x,x,x,x, x,x,x},
			{x,x,x,T, x,T,T,T, x,x,x}
		};
	}
}
