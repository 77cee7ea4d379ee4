/*
 * Drives TCClient against a Loopback server with scripted replies while the test class itself
 * plays the UI, recording each callback as a line in calls. LogIn uses up the auth-mode reply
 * through Start and sets fixed credentials, so the replies after the first answer ValidateUser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Xunit;

namespace NoVDI.Tests {
	public class ClientTests : TCClientUI {
		const string AuthPassword = "{\"status\": \"OK\", \"auth_mode\": \"password\"}";
		const string Choose = "{\"status\": \"SelectDesktop\", \"linux\": \"Debian\", \"win7\": \"Windows 7\"}";
		const string Ready = "{\"status\": \"OK\", \"protocol\": \"spice\", \"server\": \"spice.lab\", \"port\": 5900}";
		readonly List<string> calls = new List<string>();
		/// <summary>
		/// Stack depths at each AUTHENTICATING_USER signal, used to tell a retry loop from
		/// recursion.
		/// </summary>
		readonly List<int> depths = new List<int>();
		string choice;

		public void Debug(string msg, string subject = null) { }
		public void HandleException(Exception xn) { calls.Add("exception " + xn.Message); }
		public void Signal(Event signal, object info = null) {
			calls.Add(signal + " " + info);
			if(signal == Event.AUTHENTICATING_USER)
				depths.Add(new StackTrace().FrameCount);
		}
		public void Connect(Dictionary<string, string> pms) { calls.Add("connect " + pms["server"] + ":" + pms["port"]); }
		public string SelectDesktop(Dictionary<string, string> pms) {
			calls.Add("select " + string.Join(" ", pms));
			return choice;
		}

		TCClient LogIn(Loopback broker) {
			var client = new TCClient("id1", broker.URL, this);
			client.Start();
			client.SetCredentials(new Dictionary<string, string> {
				{ "hwaddress", "id1" }, { "username", "ann" }, { "password", "pw" }, { "desktop", "" }
			});
			return client;
		}

		[Fact]
		public void ChosenDesktopIsSentAndCancelSendsNothingMore() {
			// The first validation gets the list, picks win7 and connects. The second gets the
			// list again and cancels, so it must send nothing, which leaves four requests.
			using(var broker = new Loopback(AuthPassword, Choose, Ready, Choose)) {
				var client = LogIn(broker);
				choice = "win7";
				client.ValidateUser();
				choice = null;
				client.ValidateUser();
				Assert.Contains("select [status, SelectDesktop] [linux, Debian] [win7, Windows 7]", calls);
				Assert.Contains("connect spice.lab:5900", calls);
				Assert.EndsWith("\"desktop\": \"win7\"}", broker.Requests[2]);
				Assert.Equal(4, broker.Requests.Count);
			}
		}

		[Fact]
		public void PendingDesktopIsAskedForAgain() {
			using(var broker = new Loopback(AuthPassword, "{\"status\": \"Pending\"}", Ready)) {
				LogIn(broker).ValidateUser();
				Assert.Contains("DESKTOP_PENDING ", calls);
				Assert.Equal(broker.Requests[1], broker.Requests[2]);
				// Equal depths show that after Pending the same request is sent again from the
				// same stack depth, not by recursing.
				Assert.Equal(depths[0], depths[1]);
				Assert.Equal("connect spice.lab:5900", calls[calls.Count - 1]);
			}
		}

		[Theory]
		[InlineData("{\"status\": \"Error\", \"message\": \"No desktop\"}", "ERROR_MESSAGE No desktop")]
		[InlineData("{\"status\": \"Gone\"}", "UNEXPECTED_MESSAGE NoVDI.TCMessage")]
		public void BrokerErrorsAreSignalled(string reply, string signal) {
			using(var broker = new Loopback(AuthPassword, reply)) {
				LogIn(broker).ValidateUser();
				Assert.Equal(signal, calls[calls.Count - 1]);
			}
		}

		[Fact]
		public void MissingAuthModeGoesToHandleException() {
			// A reply without auth_mode must reach HandleException instead of throwing out of
			// Start.
			using(var broker = new Loopback("{\"status\": \"OK\"}"))
				new TCClient("id1", broker.URL, this).Start();
			Assert.StartsWith("exception ", calls[calls.Count - 1]);
		}
	}
}
