using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace Steady.Core.Logic;

/// The one place .NET regex and JavaScript RegExp dialects are reconciled.
///
/// Create() takes a JS pattern and flags and hands back an equivalent cached
/// .NET Regex; Search reproduces `regex.exec(text)`'s match position (or -1);
/// Group reads a numbered capture back out, undefined-or-missing included.
public static class JsRegex
{
	/// <summary>
	/// The cache has no size limit, so every distinct pattern and flags pair stays for the life of
	/// the process.
	/// </summary>
	private static readonly ConcurrentDictionary<(string Pattern, string Flags), Regex> Cache = new();

	/// A .NET Regex for `pattern`+`flags` in the same dialect, cached per distinct
	/// (pattern, flags) pair — CultureInvariant unconditionally (JS is culture-blind),
	/// plus IgnoreCase when 'i' is among the flags.
	public static Regex Create(string pattern, string flags = "") => Cache.GetOrAdd((pattern, flags), key =>
	{
		var options = RegexOptions.CultureInvariant;
		// Only 'i' changes the options. Other flags such as g, m or s are part of the cache key
		// but have no effect.
		if (key.Flags.Contains('i'))
			options |= RegexOptions.IgnoreCase;
		return new Regex(Convert(key.Pattern), options);
	});

	private const string WordChar = "A-Za-z0-9_";
	/// <summary>
	/// The complements of the ASCII word characters and digits as class ranges. The Kelvin sign
	/// (U+212A) is left out because .NET's IgnoreCase folds it to "k".
	/// </summary>
	private const string NonWordRanges = "\\u0000-/:-@\\[-^`{-\\u2129\\u212B-\\uFFFF";
	private const string NonDigitRanges = "\\u0000-/:-\\uFFFF";
	/// <summary>
	/// Word characters are ASCII only, matching JS without the u flag. Letters such as é count as
	/// non-word.
	/// </summary>
	private const string Boundary = "(?:(?<=[A-Za-z0-9_])(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])(?=[A-Za-z0-9_]))";
	private const string NonBoundary = "(?:(?<=[A-Za-z0-9_])(?=[A-Za-z0-9_])|(?<![A-Za-z0-9_])(?![A-Za-z0-9_]))";

	/// Rewrite a JS-dialect pattern so .NET's own dialect reads it the same way:
	/// \b and \B become a lookaround pair over ASCII word characters instead of
	/// .NET's Unicode-aware word boundary; \d, \D, \w and \W become ASCII classes;
	/// $ outside a class becomes \z. Inside a [...] character class \b and \B are
	/// left as they are.
	public static string Convert(string pattern)
	{
		var output = new StringBuilder(pattern.Length * 2);
		var inClass = false;
		for (var i = 0; i < pattern.Length; i++)
		{
			var ch = pattern[i];
			// A trailing lone backslash falls through and is copied as an ordinary character.
			if (ch == '\\' && i + 1 < pattern.Length)
			{
				var next = pattern[i + 1];
				// The escaped character is consumed here, so an escaped ']' or '[' never opens or
				// closes a class.
				i++;
				switch (next)
				{
					case 'b':
						if (inClass) { output.Append("\\b"); break; }
						output.Append(Boundary);
						break;
					case 'B':
						if (inClass) { output.Append("\\B"); break; }
						output.Append(NonBoundary);
						break;
					case 'd':
						output.Append(inClass ? "0-9" : "[0-9]");
						break;
					case 'D':
						// Inside a class this is the ASCII complement spelled as ranges, so
						// non-ASCII digits such as Arabic-Indic ones count as non-digits, as in JS.
						output.Append(inClass ? NonDigitRanges : "[^0-9]");
						break;
					case 'w':
						output.Append(inClass ? WordChar : "[A-Za-z0-9_]");
						break;
					case 'W':
						// Inside a class a negation can't be nested, so the complement of the
						// ASCII word characters is spelled out as ranges.
						output.Append(inClass ? NonWordRanges : "[^A-Za-z0-9_]");
						break;
					default:
						output.Append('\\').Append(next);
						break;
				}
				continue;
			}
			if (inClass)
			{
				if (ch == ']')
					inClass = false;
				output.Append(ch);
				continue;
			}
			switch (ch)
			{
				case '$':
					// JS $ matches only at the very end; .NET also matches
					// before a final newline.
					output.Append("\\z");
					break;
				case '[':
					inClass = true;
					output.Append(ch);
					// A '^' right after '[' is copied here, so the ']' test cannot treat it as
					// ordinary class content.
					if (i + 1 < pattern.Length && pattern[i + 1] == '^')
					{
						output.Append('^');
						i++;
					}
					break;
				default:
					output.Append(ch);
					break;
			}
		}
		return output.ToString();
	}

	/// Invariant lowercase with "İ" first turned into "i̇" (i plus a combining dot
	/// above), as JS toLowerCase does.
	public static string Lower(string value)
	{
		// "İ" is replaced before lowercasing, because invariant lowering would otherwise turn it
		// into a plain "i".
		return value.Replace("İ", "i̇").ToLowerInvariant();
	}

	/// The match position of `regex` in `text`, or -1 when there's no match.
	public static int Search(string text, Regex regex)
	{
		var match = regex.Match(text);
		return match.Success ? match.Index : -1;
	}

	/// A numbered capture group's value, null when it's past the group count or
	/// the group matched nothing — mirrors a JS destructure's plain undefined.
	public static string? Group(Match match, int index) =>
		index >= match.Groups.Count || !match.Groups[index].Success ? null : match.Groups[index].Value;

	/// Escape the regex metacharacters . * + ? ^ $ { } ( ) | [ ] \ so a free-text
	/// string can be interpolated into a pattern as a literal, like the JS
	/// escapeRegExp. Unlike Regex.Escape it leaves # and whitespace alone.
	public static string Escape(string value)
	{
		var output = new StringBuilder(value.Length + 8);
		foreach (var ch in value)
		{
			// '-' and '/' are not escaped, so the result is only literal outside character
			// classes.
			if (".*+?^${}()|[]\\".IndexOf(ch) >= 0)
				output.Append('\\');
			output.Append(ch);
		}
		return output.ToString();
	}
}
