/*
 * Windows Forms front end that implements the client's UI callbacks and shows a status line, a log
 * and a credentials panel. Button clicks and Shown start client calls on background threads
 * through Run. The client calls back into Debug, Signal, SelectDesktop and Connect from those
 * threads, and each of them moves its work onto the UI thread with a blocking Invoke. Client must
 * be set before the form is shown. The panel stays disabled until credentials are asked for, and
 * is enabled again after an error or a cancelled selection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace NoVDI {
	public class MainForm : Form, TCClientUI {
		public TCClient Client;
		internal readonly Label status = new Label { Dock = DockStyle.Top };
		internal readonly TextBox log = new TextBox {
			Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
		};
		internal readonly TextBox user = new TextBox();
		internal readonly TextBox password = new TextBox { PasswordChar = '*' };
		internal readonly Button login = new Button { Text = "Log in" };
		internal readonly FlowLayoutPanel credentials = new FlowLayoutPanel {
			Dock = DockStyle.Top, AutoSize = true, Enabled = false
		};
		/// <summary>
		/// Set when the client signals WAITING_USER_CREDS and never cleared, so errors re-enable
		/// the panel only in a mode that asked for a login.
		/// </summary>
		bool credentialsWanted;

		public MainForm() {
			Text = "NoVDI";
			ClientSize = new System.Drawing.Size(480, 320);
			credentials.Controls.AddRange(new Control[] {
				new Label { Text = "User", AutoSize = true }, user,
				new Label { Text = "Password", AutoSize = true }, password, login
			});
			Controls.AddRange(new Control[] { log, credentials, status });
			AcceptButton = login;
			login.Click += delegate {
				credentials.Enabled = false;
				var pms = new Dictionary<string, string> {
					{ "hwaddress", Client.ID }, { "username", user.Text },
					{ "password", password.Text }, { "desktop", "" }
				};
				// SetCredentials runs before ValidateUser so validation sends what was just typed.
				Run(() => { Client.SetCredentials(pms); Client.ValidateUser(); });
			};
			Shown += delegate { Run(Client.Start); };
		}

		/// <summary>
		/// Calls into the client on a background thread; what it throws goes to HandleException.
		/// </summary>
		void Run(Action call) {
			// A background thread keeps network waits off the UI thread and does not keep the
			// process alive once the form has closed.
			new Thread(() => {
				try {
					call();
				} catch(Exception xn) {
					HandleException(xn);
				}
			}) { IsBackground = true }.Start();
		}

		void OnUI(Action action) {
			// Invoke waits until the UI thread has run the action, so client callbacks are applied
			// in the order they were made.
			Invoke(action);
		}

		public void Debug(string msg, string subject = null) {
			OnUI(() => log.AppendText((subject == null ? "" : subject + ": ") + msg + Environment.NewLine));
		}

		public void HandleException(Exception xn) {
			Debug(xn.ToString(), "Exception");
			OnUI(() => {
				status.Text = "Error: " + xn.Message;
				credentials.Enabled = credentialsWanted;
			});
		}

		public void Signal(Event signal, object info = null) {
			var message = info as TCMessage;
			OnUI(() => {
				status.Text = signal.ToString();
				if(info != null)
					status.Text += ": " + (message == null ? info : string.Join(", ", message.Attributes));
				if(signal == Event.WAITING_USER_CREDS)
					credentialsWanted = true;
				if(signal == Event.WAITING_USER_CREDS || signal == Event.ERROR_MESSAGE ||
				   signal == Event.UNEXPECTED_MESSAGE)
					credentials.Enabled = credentialsWanted;
			});
		}

		public string SelectDesktop(Dictionary<string, string> pms) {
			// Runs on the UI thread and blocks the client's thread until the modal dialog closes.
			// Every entry except status is listed by its value, and the chosen key is returned, or
			// null on cancel.
			return (string) Invoke(new Func<string>(() => {
				var list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Value" };
				foreach(var entry in pms)
					if(entry.Key != "status")
						list.Items.Add(entry);
				list.SelectedIndex = 0;
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
				using(var dialog = new Form { Text = "Select a desktop", AcceptButton = ok, CancelButton = cancel }) {
					dialog.Controls.AddRange(new Control[] { list, ok, cancel });
					if(dialog.ShowDialog(this) != DialogResult.OK) {
						credentials.Enabled = credentialsWanted;
						return null;
					}
					return ((KeyValuePair<string, string>) list.SelectedItem).Key;
				}
			}));
		}

		public void Connect(Dictionary<string, string> pms) {
			OnUI(() => {
				// Any protocol other than rdp goes to SPICE, where passwd is optional.
				if(pms["protocol"] == "rdp")
					new WinLauncher.RDP(pms).Start();
				else
					Spice.Connect(pms["server"], pms["port"], pms.ContainsKey("passwd") ? pms["passwd"] : null);
			});
		}
	}
}
