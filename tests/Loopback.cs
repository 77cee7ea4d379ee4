using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NoVDI.Tests {
	/// <summary>
	/// A loopback HTTP server that answers each request with the next of its replies and keeps
	/// what it was sent, as "path body".
	/// </summary>
	class Loopback : IDisposable {
		readonly HttpListener listener = new HttpListener();
		public readonly string URL;
		public readonly List<string> Requests = new List<string>();

		public Loopback(params string[] replies) {
			var port = new TcpListener(IPAddress.Loopback, 0);
			port.Start();
			URL = "http://127.0.0.1:" + ((IPEndPoint) port.LocalEndpoint).Port + "/";
			port.Stop();
			listener.Prefixes.Add(URL);
			listener.Start();
			new Thread(() => {
				try {
					foreach(var reply in replies) {
						var context = listener.GetContext();
						var body = new StreamReader(context.Request.InputStream).ReadToEnd();
						lock(Requests)
							Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
						var bytes = Encoding.UTF8.GetBytes(reply);
						context.Response.ContentLength64 = bytes.Length;
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						context.Response.Close();
					}
				} catch(Exception) {
					// the listener was closed
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose() {
			listener.Close();
		}
	}
}
