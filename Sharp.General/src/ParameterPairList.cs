/*
 * Splits delimited text into ParameterPair entries, keeping only valid ones, and lets callers look
 * pairs up by name or render them as CRLF-terminated lines or tuples.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Sharp.General
{
	public class ParameterPairList : List<ParameterPair>
	{
		private const string ParamNotSupported = "501:Parameter is not supported";
		private const string ParamNotSupportedVarTemplate = "#error.{0}";

		public ParameterPairList ()
		{
		}

		public ParameterPairList (string data, string pairSeparator)
		{
			int nextParamPosition = 0;
			int posStrSeparator;
			// Each pass takes the text up to the next separator, or to the end, as one pair;
			// "a=1;b=2" with ";" yields "a=1" then "b=2". A trailing separator leaves an empty
			// last piece, which fails Valid and is dropped.
			do {
				posStrSeparator = data.IndexOf (pairSeparator, nextParamPosition);
				if (posStrSeparator == -1) {
					posStrSeparator = data.Length;
				}

				string commandPair = data.Substring (nextParamPosition, posStrSeparator - nextParamPosition);
				ParameterPair objParameter = new ParameterPair (commandPair);
				if (objParameter.Valid) {
					Add (objParameter);
				}

				// Advancing by the separator's full length lets multi-character separators work.
				nextParamPosition = posStrSeparator + pairSeparator.Length;
			} while (posStrSeparator < data.Length);
		}

		public ParameterPair Find (string paramName)
		{
			// Matches the first pair whose name is exactly equal, case-sensitive; null when none
			// matches.
			Predicate<ParameterPair> finders = pair => pair.Parameter == paramName;
			int index = FindIndex (finders);

			if (index == -1) {
				return null;
			}

			return this [index];
		}

		public string GetDaldeNiaString ()
		{
			StringBuilder strBuilder = new StringBuilder ();
			foreach (ParameterPair pair in this) {
				if (!string.IsNullOrEmpty (pair.Parameter.Trim ())) {
					string strParameter = pair.Parameter;
					string strValue = pair.Value;

					// A pair with an empty value is written as "#error.<name>" with the fixed
					// not-supported message as its value, while pairs whose name is blank after
					// trimming are skipped.
					if (string.IsNullOrEmpty (pair.Value)) {
						strParameter = String.Format (ParamNotSupportedVarTemplate, pair.Parameter);
						strValue = ParamNotSupported;
					}

					string pairString = strParameter + "=" + strValue + "\r\n";
					strBuilder.Append (pairString);
				}
			}

			return strBuilder.ToString ();
		}

		public string GetParamValue (string paramName)
		{
			ParameterPair objPair = Find (paramName);

			if (objPair == null) {
				return null;
			}

			return objPair.Value;
		}

		public List<Tuple<string, string>> ToTuple ()
		{
			List<Tuple<string, string>> resultList = new List<Tuple<string, string>> ();
			foreach (ParameterPair pair in this) {
				resultList.Add (new Tuple<string, string> (pair.Parameter, pair.Value));
			}

			return resultList;
		}
	}
}
