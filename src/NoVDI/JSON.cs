/*
 * Builds the JSON bodies sent to the broker and flattens broker replies into string dictionaries.
 * Outgoing values pass through Escape before they are placed between quotes, and replies are read
 * through one shared static parser.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

using System.Net.Json;

namespace NoVDI {
	public class JSON {
		private static JsonTextParser Parser = new JsonTextParser();
		
		/// <summary>
		/// Returns the top-level fields of a broker reply, name to value as a string.
		/// </summary>
		public static Dictionary<string, string> AsDict(string json) {
			var dict = new Dictionary<string, string>();
			// Each top-level field becomes one entry, and a repeated key keeps its last value; the
			// invariant culture keeps numbers such as 1.5 from being written as "1,5".
			foreach(var field in Parser.Parse(json))
				dict[field.Key] = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
			return dict;
		}
		
		public static string connectMsg(string cnid) {
			return string.Format("{{\"hwaddress\": \"{0}\"}}", Escape(cnid));
		}
		
		/// <summary>
		/// All four keys must be present, or the indexer throws KeyNotFoundException.
		/// </summary>
		public static string machineIdMsg(Dictionary<string, string> parms) {
			var fmt = "{{\"hwaddress\": \"{0}\", \"username\": \"{1}\"," +
						" \"password\": \"{2}\", \"desktop\": \"{3}\"}}";
			return string.Format(fmt, Escape(parms["hwaddress"]), Escape(parms["username"]),
			                     Escape(parms["password"]), Escape(parms["desktop"]));
		}
		
		/// <summary>
		/// A null value returns null, which string.Format writes as an empty string, so the field
		/// becomes "".
		/// </summary>
		static string Escape(string value) {
			if(value == null)
				return null;
			var sb = new StringBuilder();
			foreach(var c in value) {
				if(c == '"' || c == '\\')
					sb.Append('\\').Append(c);
				else if(c < ' ')
					sb.AppendFormat("\\u{0:x4}", (int)c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
