// Stand-in for the System.Net.Json library, which NuGet does not serve: only what NoVDI's
// JSON.AsDict calls. The parsing is handed on to .NET Framework's JavaScriptSerializer.
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace System.Net.Json {
	public class JsonTextParser {
		/// <summary>
		/// Parses a JSON object and returns its top-level fields, name to value.
		/// </summary>
		public Dictionary<string, object> Parse(string json) {
			return (Dictionary<string, object>) new JavaScriptSerializer().DeserializeObject(json);
		}
	}
}
