// Stand-in for the Windows Remote Desktop ActiveX control (a Windows component): the members
// that WinLauncher.RDP sets. Connect prints what it would connect to, never the password, then
// ends the connection, as the real control does when no RDP server answers.
using System;
using System.Windows.Forms;

namespace AxMSTSCLib {
	public class AxMsRdpClient5 : Control {
		public class Settings {
			public string ClearTextPassword;
			public int AudioRedirectionMode;
			public bool RedirectClipboard;
		}

		public int ColorDepth;
		public bool FullScreen;
		public string UserName, Server, Domain;
		public readonly Settings AdvancedSettings2 = new Settings();
		public Settings AdvancedSettings6 { get { return AdvancedSettings2; } }
		public event EventHandler OnDisconnected;

		public void Connect() {
			Console.WriteLine("RDP: server {0}, user {1}\\{2}, ColorDepth {3}, FullScreen {4}",
			                  Server, Domain, UserName, ColorDepth, FullScreen);
			OnDisconnected?.Invoke(this, EventArgs.Empty);
		}
	}
}
