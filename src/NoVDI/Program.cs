/*
 * Reads the broker URL from the ServiceURL app setting and uses the MAC of the first up,
 * non-loopback network interface as the client ID. The client is set before the form runs, so
 * Shown can start it.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace NoVDI {
	static class Program {
		[STAThread]
		static void Main() {
			var url = ConfigurationManager.AppSettings["ServiceURL"];
			var nic = NetworkInterface.GetAllNetworkInterfaces().First(n =>
				n.OperationalStatus == OperationalStatus.Up &&
				n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
			var form = new MainForm();
			form.Client = new TCClient(nic.GetPhysicalAddress().ToString(), url, form);
			Application.Run(form);
		}
	}
}
