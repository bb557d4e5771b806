/*
 * Holds one name/value pair, either parsed from "name=value" text or given directly, and writes it
 * back in that same form; Valid reports whether both halves are non-empty.
 */
using System;

namespace Sharp.General
{
	public class ParameterPair
	{
		public string Parameter { get; private set; }

		public bool Valid {
			get { return Parameter.Length > 0 && Value.Length > 0; }
		}

		public string Value { get; private set; }

		public ParameterPair (string pair)
		{
			// Splits on the first '=' only, so "a=b=c" gives Parameter "a" and Value "b=c"; text
			// without '=' leaves both empty and Valid false.
			int pivotPosition = pair.IndexOf ('=');
			if (pivotPosition != -1) {
				Parameter = pair.Substring (0, pivotPosition);
				Value = pair.Substring (pivotPosition + 1, pair.Length - (pivotPosition + 1));
			} else {
				Parameter = string.Empty;
				Value = string.Empty;
			}
		}

		public ParameterPair (string param, string value)
		{
			Parameter = param;
			Value = value;
		}

		public override string ToString ()
		{
			return Parameter + "=" + Value;
		}
	}
}
