/*
 * Builds raw ESC/POS byte streams for receipt printers: Render turns a title and body into one
 * printed document, and CodePageSheet prints a test page for finding the printer's code page
 * number. Both get their text encoding from EncodingFor, and Render gets the ESC t number from
 * PageNumber; all of these read the setting through Parse, which splits a "name@number" value.
 * Text passes through Translit and Wrap before encoding, so it fits a one-byte code page and a
 * fixed column count.
 */
using System.Text;

namespace Restaurant.Devices;

/// <summary>
/// Минимальный ESC/POS: инициализация, выбор кодовой страницы кириллицы,
/// жирный/двойной, резка.
/// </summary>
public static class EscPos
{
	public static readonly byte[] Init = { 0x1B, 0x40 };
	public static readonly byte[] CenterOn = { 0x1B, 0x61, 0x01 };
	public static readonly byte[] LeftAlign = { 0x1B, 0x61, 0x00 };
	public static readonly byte[] BoldOn = { 0x1B, 0x45, 0x01 };
	public static readonly byte[] BoldOff = { 0x1B, 0x45, 0x00 };
	public static readonly byte[] DoubleSize = { 0x1D, 0x21, (byte)(0x10 | 0x01) };
	public static readonly byte[] NormalSize = { 0x1D, 0x21, 0x00 };
	public static readonly byte[] Feed4 = { 0x1B, 0x64, 0x04 };
	public static readonly byte[] Cut = { 0x1D, 0x56, 0x42, 0x00 };

	/// <summary>
	/// Разбирает кодовую страницу вида «имя@номер», где номер задан вручную
	/// по напечатанной таблице.
	/// </summary>
	public static (string Name, byte? ManualPage) Parse(string? codePage)
	{
		// Null or blank input yields an empty name and no page; case and outer spaces are ignored,
		// so " CP1251@46 " gives ("cp1251", 46).
		var value = (codePage ?? "").Trim().ToLowerInvariant();
		var at = value.IndexOf('@');
		if (at < 0)
			return (value, null);

		var name = value[..at];
		// A number outside 0–255, or text that is not a number, drops the manual page but keeps
		// the name, so "cp866@300" gives ("cp866", null).
		return byte.TryParse(value[(at + 1)..], out var n) ? (name, n) : (name, null);
	}

	public static string TableSource(string? codePage, string? modelCode)
	{
		var (_, manual) = Parse(codePage);
		// Uses the same order as PageNumber (manual number, then model code, then default), so the
		// label matches the page actually sent.
		return manual != null ? "вручную" :
			modelCode == "atol-rp-326-use" ? "по модели" : "стандартная";
	}

	/// <summary>Код страницы для команды ESC t.</summary>
	public static byte PageNumber(string? codePage, string? modelCode = null)
	{
		var (name, manual) = Parse(codePage);
		if (manual != null)
			return manual.Value;

		if (modelCode == "atol-rp-326-use")
			return name is "cp1251" or "windows-1251" ? (byte)6 : (byte)7;

		// Any name other than the two 1251 spellings, including an empty one, takes the second
		// value of each pair; a null setting with no model gives 17.
		return name is "cp1251" or "windows-1251" ? (byte)46 : (byte)17;
	}

	/// <summary>
	/// Лист проверки кодировки: одна и та же фраза в CP866 и CP1251 под каждым
	/// номером, КАЖДЫЙ номер печатается отдельно (ESC t n перед каждой строкой).
	/// </summary>
	public static byte[] CodePageSheet(string printerName, int from = 0, int to = 75)
	{
		var cp866 = EncodingFor("cp866");
		var win1251 = EncodingFor("cp1251");
		using var document = new MemoryStream();

		void Raw(byte[] bytes) => document.Write(bytes);
		void Ascii(string text) => document.Write(Encoding.ASCII.GetBytes(text));

		try
		{
			Raw(Init);
			Raw(new byte[] { 0x1C, 0x2E }); // выключить двухбайтовый режим (FS .)
			Ascii("DORRAVO CODE PAGE TEST\n");
			// Only characters below 128 are kept, since the line is written as ASCII and other
			// characters would print as '?'.
			Ascii("Printer: " + new string(printerName.Where(c => c < 128).ToArray()) + "\n");
			Ascii("Left = CP866, right = CP1251.\n");
			Ascii("Find the line where the word reads correctly\n");
			Ascii("and choose its number in Dorravo.\n");
			Ascii("------------------------------------------------\n");

			// The range is clamped to 0..255 because the index is cast to the single byte of ESC
			// t.
			for (var i = Math.Max(0, from); i <= Math.Min(255, to); i++)
			{
				// Each line selects its own page before printing the same phrase in both
				// encodings, so the reader can see which number shows which encoding correctly.
				Raw(new byte[] { 0x1B, 0x74, (byte)i });
				Ascii(i.ToString().PadLeft(3) + ": ");
				Raw(cp866.GetBytes("Проверка ЁЖЯ"));
				Ascii("  |  ");
				Raw(win1251.GetBytes("Проверка ЁЖЯ"));
				Ascii("\n");
			}

			Raw(new byte[] { 0x1B, 0x74, 0 }); // вернуть дефолт после теста
			Ascii("------------------------------------------------\nEND\n");
			Raw(Feed4);
			Raw(Cut);
			return document.ToArray();
		}
		finally
		{
			document.Dispose();
		}
	}

	public static Encoding EncodingFor(string? codePage)
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		try
		{
			var (name, _) = Parse(codePage);
			// Any name except cp1251 or windows-1251 maps to 866; UTF-8 is returned only when the
			// lookup throws.
			return Encoding.GetEncoding(name is "cp1251" or "windows-1251" ? 1251 : 866);
		}
		catch
		{
			return Encoding.UTF8;
		}
	}

	public static byte[] Render(string title, string body, string? codePage, int columns, string? modelCode = null)
	{
		var enc = EncodingFor(codePage);
		using var document = new MemoryStream();

		void Raw(byte[] bytes) => document.Write(bytes);
		// Translit runs before encoding so characters missing from the code page become plain
		// substitutes; lone carriage returns become line feeds.
		void Text(string text) => document.Write(enc.GetBytes(Translit(text).Replace("\r\n", "\n").Replace('\r', '\n')));

		try
		{
			Raw(Init);
			Raw(new byte[] { 0x1B, 0x74, PageNumber(codePage, modelCode) });

			Raw(CenterOn);
			Raw(DoubleSize);
			Raw(BoldOn);
			// The title is printed in double size, so it wraps at half the columns, with a floor
			// of 8: 48 columns give 24, and 10 columns give 8.
			Text(Wrap(title, Math.Max(8, columns / 2)) + "\n");
			Raw(BoldOff);
			Raw(NormalSize);
			Raw(LeftAlign);

			Text(Wrap(body, columns) + "\n");
			Raw(Feed4);
			Raw(Cut);
			return document.ToArray();
		}
		finally
		{
			document.Dispose();
		}
	}

	/// <summary>
	/// Не все типографские знаки есть в однобайтовых кодировках принтера
	/// (₽, неразрывные пробелы, кавычки, тире, многоточие). Заменяем их на
	/// близкие простые символы, а не кодируем в '?'.
	/// </summary>
	public static string Translit(string text)
	{
		var sb = new System.Text.StringBuilder(text.Length + 8);
		foreach (var ch in text)
		{
			sb.Append(ch switch
			{
				'₽' => "р.",
				'\u00A0' or '\u2009' or '\u202F' => " ",
				'–' or '—' or '−' => "-",
				'•' => "-",
				'…' => "...",
				'«' or '»' or '“' or '”' => "\"",
				'‘' or '’' => "'",
				'✓' => "+",
				_ => ch.ToString()
			});
		}
		return sb.ToString();
	}

	public static string Wrap(string text, int columns)
	{
		var lines = new List<string>();
		// Each existing line is wrapped on its own, and a line that already fits is kept
		// unchanged, spaces included.
		foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
		{
			if (raw.Length <= columns)
			{
				lines.Add(raw);
				continue;
			}

			var current = "";
			foreach (var word in raw.Split(' '))
			{
				if (current.Length == 0)
				{
					current = word;
				}
				else if (current.Length + 1 + word.Length <= columns)
				{
					current += " " + word;
				}
				else
				{
					lines.Add(current);
					current = word;
				}

				// A word longer than the column count is cut into column-sized pieces; with 5
				// columns, "abc defghijk" becomes "abc", "defgh", "ijk".
				while (current.Length > columns)
				{
					lines.Add(current[..columns]);
					current = current[columns..];
				}
			}
			if (current.Length > 0)
				lines.Add(current);
		}
		return string.Join("\n", lines);
	}
}
