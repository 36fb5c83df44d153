using System.CodeDom.Compiler;

namespace Dalnovik.Adx.UI.PowerShellParser {
	[GeneratedCode("Coco/R", "20070906")]
	internal sealed class UTF8Buffer : Buffer
	{
		public UTF8Buffer(Buffer b): base(b) {}

		public override int Read()
		{
			int ch;
			do {
				ch = base.Read();
				// until we find a utf8 start (0xxxxxxx or 11xxxxxx) evaluate "UTF16-char" (= 0xdc00 + low 8 bit)
			} while (ch >= 128 && ((ch & 0xC0) != 0xC0) && ch != Buffer.EOF);
			if (ch < 128 || ch == Buffer.EOF) {
				// nothing to do, first 127 chars are the same in ascii and utf8
				// cases 00000000 - 0111111F (0 - 127) + EOF fall here
			} else if ((ch & 0xF0) == 0xF0) {
				// 4 byte encoding (from high surrogates)
				int c = ch & 0x07; ch = base.Read();
				int c2 = ch & 0x3F; ch = base.Read();
				int c3 = ch & 0x3F; ch = base.Read();
				int c4 = ch & 0x3F;
				ch = (((((c << 6) | c2) << 6) | c3) << 6) | c4;
			} else if ((ch & 0xE0) == 0xE0) {
				// 3 byte encoding
				int c = ch & 0x0F; ch = base.Read();
				int c2 = ch & 0x3F; ch = base.Read();
				int c3 = ch & 0x3F;
				ch = (((c << 6) | c2) << 6) | c3;
			} else if ((ch & 0xC0) == 0xC0) {
				// 2 byte encoding
				int c = ch & 0x1F; ch = base.Read();
				int c2 = ch & 0x3F;
				ch = (c << 6) | c2;
			}
			return ch;
		}
	}
}
