/*
 * Drives a broker conversation in two stages. In INIT the terminal is validated; in READY user and
 * desktop requests are sent until a desktop is ready or an error arrives. Requests block, and
 * OnMsgReceived runs on the caller's stack, choosing a handler by CurrentState. Progress, log text
 * and the final connection parameters go to the TCClientUI.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using NoLib.Net;

namespace NoVDI {
	public enum Event {
		AUTHENTICATING_TERMINAL,
		AUTHENTICATING_USER,
		AUTH_USER_ERROR,
		REQUEST_SENT,
		RESPONSE_RECEIVED,
		AUTH_NOT_NEEDED,
		WAITING_USER_CREDS,
		UNEXPECTED_MESSAGE,
		DESKTOP_PENDING,
		DESKTOP_READY,
		ERROR_MESSAGE
	};
	
	/// <summary>
	/// Implementations call onreq after a body is sent and onresp once the reply has arrived.
	/// </summary>
	public interface TCService {
		void reqConnectProps(string hwaddr,
		                     AsyncCallback onreq, AsyncCallback onresp);
		
		void reqMachineID(Dictionary<string, string> parms,
		                  AsyncCallback onreq, AsyncCallback onresp);
	}
	
	public interface TCClientUI {
		void Debug(string msg, string subject=null);
		void HandleException(Exception xn);
		void Signal(Event signal, object info=null);
		
		string SelectDesktop(Dictionary<string, string> pms);
		void Connect(Dictionary<string, string> pms);
	}
	
	public class TCClient {
		public readonly string ID;
		/// <summary>
		/// Set to INIT by Start and to READY by HandleInit; it decides which handler reads each
		/// reply.
		/// </summary>
		protected State CurrentState;
		/// <summary>
		/// HandleReady sets this on a Pending reply, and the loop in ValidateUser reads it after
		/// reqMachineID returns.
		/// </summary>
		protected bool Polling;
		
		protected Dictionary<string, string> Credentials;
		protected readonly TCService Service;
		protected readonly TCClientUI UI;
		
		public TCClient(string cnid, string serviceURL, TCClientUI ui) {
			ID = cnid;
			Service = new TCServiceJSON(serviceURL);
			UI = ui;
		}

		public void Start() {
			CurrentState = State.INIT;
			UI.Debug("Validando terminal");
			ValidateTerminal();
		}
		
		protected void OnMsgSent(IAsyncResult result) {
			UI.Signal(Event.REQUEST_SENT);
			var state = result.AsyncState as WebService.RequestState;
			// Post is assumed to be non-null here, since both service requests send a body.
			string message = Encoding.UTF8.GetString(state.Post.Data);
			// The pattern also skips escaped characters, so "password": "a\"b" is masked whole
			// before the text is logged.
			message = Regex.Replace(message, @"""password"": ""(?:[^""\\]|\\.)*""",
			                        "\"password\": \"********\"");
			UI.Debug(message, "Message sent");
		}
		
		protected void OnMsgReceived(IAsyncResult result) {
			UI.Signal(Event.RESPONSE_RECEIVED);
			var state = result.AsyncState as WebService.RequestState;
			var message = state.GetResponse();
			
			UI.Debug(message, "Message received");
			switch(CurrentState) {
				case State.INIT:
					HandleInit(new TCMessage(message));
					break;
				case State.READY:
					HandleReady(new TCMessage(message));
					break;
				default:
					UI.Debug("estado inesperado");
					break;
			}
		}
		
		protected void HandleInit(TCMessage msg) {
			try {
				if(msg.IsOK()) {
					// A missing auth_mode key throws KeyNotFoundException, which the catch below
					// hands to the UI.
					switch(msg.Attributes["auth_mode"]) {
						case "none":
							UI.Signal(Event.AUTH_NOT_NEEDED);
							CurrentState = State.READY;
							// With no authentication, empty credentials are filled in and the user
							// step starts at once.
							Credentials = new Dictionary<string, string>();
							Credentials["hwaddress"] = ID;
							Credentials["username"] = string.Empty;
							Credentials["password"] = string.Empty;
							Credentials["desktop"] = string.Empty;
							ValidateUser();
							break;
						default:
							// For any other mode, the UI must call SetCredentials and then
							// ValidateUser.
							UI.Signal(Event.WAITING_USER_CREDS);
							CurrentState = State.READY;
							break;
					}
				}
				else {
					UI.Debug("Message not OK in INIT state");
				}
			}
			catch(Exception xn) {
				UI.HandleException(xn);
			}
		}
		
		void HandleReady(TCMessage msg) {
			// Unlike HandleInit there is no catch here, so a reply without "status" throws through
			// OnMsgReceived back to the code that called ValidateUser.
			switch(msg.Attributes["status"]) {
				case "OK":
					UI.Signal(Event.DESKTOP_READY);
					UI.Connect(msg.Attributes);
					break;
				case "Pending":
					UI.Signal(Event.DESKTOP_PENDING);
					// Polls every 5 seconds by sleeping on the calling thread; ValidateUser then
					// asks again, so the requests do not nest.
					Thread.Sleep(5000);
					Polling = true;
					break;
				case "SelectDesktop":
					var desktop = UI.SelectDesktop(msg.Attributes);
					// A null choice ends the exchange without sending another request.
					if(desktop != null) {
						Credentials["desktop"] = desktop;
						// This call runs inside the current reply callback, so the new request
						// nests on the same stack.
						ValidateUser();
					}
					break;
				case "Error":
					UI.Signal(Event.ERROR_MESSAGE, msg.Attributes["message"]);
					break;
				default:
					UI.Signal(Event.UNEXPECTED_MESSAGE, msg);
					break;
			}
		}
	
		public void SetCredentials(Dictionary<string, string> pms) {
			Credentials = pms;
		}
		
		public void ValidateTerminal() {
			UI.Signal(Event.AUTHENTICATING_TERMINAL);
			Service.reqConnectProps(ID, OnMsgSent, OnMsgReceived);
		}
		
		public void ValidateUser() {
			// Polling is cleared before each request; a Pending reply sets it again while
			// reqMachineID is still running, so the loop resends after the handler's sleep.
			do {
				Polling = false;
				UI.Signal(Event.AUTHENTICATING_USER);
				Service.reqMachineID(Credentials, OnMsgSent, OnMsgReceived);
			} while(Polling);
		}

		protected enum State { INIT, READY };
	}
}
