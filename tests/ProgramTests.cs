/*
 * End-to-end tests of the program and its form against a Loopback broker. One runs the built
 * program as a separate process under mono, writes its config file first and checks its first line
 * of standard output. The others host MainForm on its own thread through Open, poll its controls
 * with Until, and touch them only through Invoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NoVDI.Tests {
	public class ProgramTests {
		const string AuthNone = "{\"status\": \"OK\", \"auth_mode\": \"none\"}";

		static MainForm Open(string url) {
			MainForm form = null;
			var shown = new ManualResetEvent(false);
			// Windows Forms needs an STA thread with its own message loop. By the time this Shown
			// handler fires, the form's own handler has already started the client.
			var ui = new Thread(() => {
				form = new MainForm();
				form.Client = new TCClient("id1", url, form);
				form.Shown += delegate { shown.Set(); };
				Application.Run(form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			shown.WaitOne();
			return form;
		}

		static void Until(Func<bool> done) {
			// Polls up to 100 times at 100 ms, about ten seconds, then asserts once more.
			for(var i = 0; i < 100 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		[Theory]
		[InlineData("{\"status\": \"OK\", \"protocol\": \"spice\", \"server\": \"spice.lab\", \"port\": \"5900\"}",
		            "spicy -h spice.lab -p 5900 -k")]
		[InlineData("{\"status\": \"OK\", \"protocol\": \"rdp\", \"server\": \"win7.lab\", \"user\": \"ann\", \"domain\": \"LAB\", \"passwd\": \"s3cret\"}",
		            "RDP: server win7.lab, user LAB\\ann, ColorDepth 32, FullScreen True")]
		public void AnonymousDesktopOpensFromTheStart(string reply, string line) {
			using(var broker = new Loopback(AuthNone, reply)) {
				var exe = new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath;
				// The program reads ServiceURL from the config file next to its executable.
				File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"ServiceURL\" value=\""
				                  + broker.URL + "\" /></appSettings></configuration>");
				var start = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true };
				using(var program = Process.Start(start)) {
					var output = program.StandardOutput.ReadLineAsync();
					Assert.True(output.Wait(20000));
					Assert.Equal(line, output.Result);
					// an RDP desktop ends the program when its connection ends; a SPICE one leaves it open
					Assert.Equal(line.StartsWith("RDP"), program.WaitForExit(5000));
					if(!program.HasExited)
						program.Kill();
				}
				// PhysicalAddress.ToString gives 12 hex digits without separators. With auth_mode
				// none the client validates at once with an empty user and password.
				Assert.Matches("^POST /vdi/authmode {\"hwaddress\": \"[0-9A-F]{12}\"}$", broker.Requests[0]);
				Assert.EndsWith("\"username\": \"\", \"password\": \"\", \"desktop\": \"\"}", broker.Requests[1]);
			}
		}
	
		[Fact]
		public void LogInSendsTheUserShowsTheBrokersErrorAndCanLogInAgain() {
			using(var broker = new Loopback(AuthNone.Replace("none", "password"),
			                                "{\"status\": \"Error\", \"message\": \"Wrong password\"}")) {
				var form = Open(broker.URL);
				Until(() => form.credentials.Enabled);
				form.Invoke((Action) (() => {
					form.user.Text = "ann";
					form.password.Text = "s3cret";
					form.login.PerformClick();
				}));
				Until(() => form.status.Text == "ERROR_MESSAGE: Wrong password");
				Assert.True(form.credentials.Enabled);
				// The logged request shows the password masked.
				Assert.Contains("Message sent: {\"hwaddress\": \"id1\", \"username\": \"ann\", \"password\": \"********\", \"desktop\": \"\"}",
				                form.log.Text);
				Assert.DoesNotContain("s3cret", form.log.Text);
				form.Invoke((Action) form.Close);
			}
		}

		[Fact]
		public void UnreachableBrokerIsShownAndTheWindowStays() {
			string url;
			// Opening and then closing a Loopback gives a port on which nothing listens.
			using(var broker = new Loopback())
				url = broker.URL;
			var form = Open(url);
			Until(() => form.status.Text.StartsWith("Error: "));
			// The connection error leaves the window open.
			Assert.True(form.Visible);
			form.Invoke((Action) form.Close);
		}
	}
}
