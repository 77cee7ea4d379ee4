/*
 * Starts the bundled spicy.exe client next to the running executable, passing host, port and
 * optional password as quoted command-line arguments.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace NoVDI {
	public class Spice {
		public static void Connect(string server, string port, string pass=null) {
			var args = string.Format("-h {0} -p {1} -k", Quote(server), Quote(port));
			if(pass != null)
				args += " -w " + Quote(pass);
			var dir = Path.GetDirectoryName(Application.ExecutablePath);
			var exec = dir + @"\spice\spicy.exe";
			Process.Start(exec, args);
		}
		
		/// <summary>
		/// Backslashes are counted and written only when the next character is known. Before a
		/// quote they are doubled plus one, and at the end they are doubled, so C:\dir\ becomes
		/// "C:\dir\\" and a\"b becomes "a\\\"b".
		/// </summary>
		static string Quote(string arg) {
			var sb = new StringBuilder("\"");
			int slashes = 0;
			foreach(var c in arg ?? string.Empty) {
				if(c == '\\') {
					slashes++;
					continue;
				}
				if(c == '"')
					sb.Append('\\', slashes * 2 + 1);
				else
					sb.Append('\\', slashes);
				sb.Append(c);
				slashes = 0;
			}
			sb.Append('\\', slashes * 2).Append('"');
			return sb.ToString();
		}
	}
}
