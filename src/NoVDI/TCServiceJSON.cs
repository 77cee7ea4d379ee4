/*
 * Implements TCService over HTTP. Each call builds a JSON body, encodes it as UTF-8 and posts it
 * through one WebService to a fixed relative path.
 */
using System;
using System.Text;
using System.Collections.Generic;
using NoLib.Net;

namespace NoVDI {
	public class TCServiceJSON: TCService {
		WebService Service;
		
		public TCServiceJSON(string URL) {
			// The 10000 ms applies both to the request itself and to the wait for its response.
			Service = new WebService(URL, 10000);
		}
		
		protected WebService.RequestPost mkPOST(string json) {
			var data = Encoding.UTF8.GetBytes(json);
			return new WebService.RequestPost(data, "Application/JSON");
		}
		
		public void reqConnectProps(string id,
		                            AsyncCallback onReq, AsyncCallback onResp) {
			string json = JSON.connectMsg(id);
			Service.Request(Path.ConnectProps, mkPOST(json), onReq, onResp);
		}
		
		public void reqMachineID(Dictionary<string, string> parms,
		                         AsyncCallback onReq, AsyncCallback onResp) {
			var json = JSON.machineIdMsg(parms);
			Service.Request(Path.MachineID, mkPOST(json), onReq, onResp);
		}

		protected static class Path {
			/// <summary>
			/// These paths are joined onto the base URL, and BuildRequest strips any leading slash.
			/// </summary>
			public static string ConnectProps = "vdi/authmode";
			public static string MachineID    = "vdi/desktop";
		}
	}
}
