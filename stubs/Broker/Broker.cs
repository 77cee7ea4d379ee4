// Stand-in for the VDI broker, a server that commands other machines: it answers NoVDI's
// vdi/authmode and vdi/desktop from a file of desktops.
// Broker.exe PREFIX AUTH_MODE DESKTOPS_FILE; each line of the file: owner password id name key=value...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Broker {
	static void Main(string[] args) {
		var desktops = File.ReadAllLines(args[2]).Select(l => l.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries))
			.Where(words => words.Length > 3).ToList();
		var asked = new HashSet<string>();
		var json = new JavaScriptSerializer();
		var listener = new HttpListener();
		listener.Prefixes.Add(args[0]);
		listener.Start();
		Console.WriteLine("Broker on {0}, auth_mode {1}", args[0], args[1]);
		while(true) {
			var context = listener.GetContext();
			var body = new StreamReader(context.Request.InputStream).ReadToEnd();
			Console.WriteLine("{0} {1}", context.Request.Url.AbsolutePath,
			                  Regex.Replace(body, @"(""password"":\s*"")(?:[^""\\]|\\.)*", "$1********"));
			var request = json.Deserialize<Dictionary<string, string>>(body == "" ? "{}" : body);
			var reply = new Dictionary<string, string> { { "status", "Error" } };
			if(context.Request.Url.AbsolutePath.EndsWith("/vdi/authmode")) {
				reply["status"] = "OK";
				reply["auth_mode"] = args[1];
			} else {
				string user, password, desktop;
				request.TryGetValue("username", out user);
				request.TryGetValue("password", out password);
				request.TryGetValue("desktop", out desktop);
				if(args[1] == "none")
					user = password = "-";
				var own = desktops.Where(d => d[0] == user && d[1] == password).ToList();
				var chosen = own.FirstOrDefault(d => d[2] == desktop || (desktop == "" && own.Count == 1));
				if(own.Count == 0)
					reply["message"] = "Unknown user or wrong password";
				else if(chosen != null && asked.Add(chosen[2]))
					reply["status"] = "Pending";
				else if(chosen != null) {
					reply["status"] = "OK";
					foreach(var field in chosen.Skip(4).Select(f => f.Split(new[] { '=' }, 2)))
						reply[field[0]] = field[1];
				} else if(string.IsNullOrEmpty(desktop)) {
					reply["status"] = "SelectDesktop";
					foreach(var d in own)
						reply[d[2]] = d[3];
				} else
					reply["message"] = "No desktop " + desktop + " for this user";
			}
			var bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}
}
