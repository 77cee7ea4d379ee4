/*
 * Opens a full-screen Remote Desktop session from a parameter dictionary on its own STA thread,
 * and ends that thread's message loop when the session disconnects.
 */
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using AxMSTSCLib;

namespace WinLauncher {
	public class RDP {
		protected readonly Dictionary<string, string> Params;
		protected Form Window;
		
		public RDP(Dictionary<string, string> pms) {
			Params = pms;
		}

		public void Connect() {
			var view = new AxMsRdpClient5();

			// Showing and then hiding the form creates the control's window handle; the ActiveX
			// control's properties cannot be set until that handle exists.
			var blank = new Form();	// just for the message loop
			blank.Controls.Add(view);
			blank.Show();
			blank.Hide();

			view.ColorDepth = 32;
			view.FullScreen = true;
			// The size of the virtual screen spans every attached monitor.
			view.Size = SystemInformation.VirtualScreen.Size;

			// The keys "user", "server", "domain" and "passwd" must all be present, or
			// KeyNotFoundException is thrown.
			view.UserName = Params["user"];
			view.Server = Params["server"];
			view.Domain = Params["domain"];
			view.AdvancedSettings2.ClearTextPassword = Params["passwd"];
			view.AdvancedSettings6.AudioRedirectionMode = 0;
						
			view.AdvancedSettings6.RedirectClipboard  = false;
			
			view.OnDisconnected += delegate { Application.Exit(); };
			
			view.Connect();
		}
		
		public void Start() {
			// The ActiveX control needs an STA thread, and Application.Run pumps messages for the
			// hidden form until Application.Exit.
			var thr = new Thread(delegate() {
				Connect();
				Application.Run();
			});
			thr.SetApartmentState(ApartmentState.STA);
			// As a background thread, it does not keep the process alive.
			thr.IsBackground = true;
			thr.Start();
		}
	}
}
