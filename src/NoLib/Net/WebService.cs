using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace NoLib.Net {
	public class WebService {
		public class RequestPost {
			public readonly byte[] Data;
			public readonly string ContentType;
			public RequestPost(byte[] bytes, string contentType) {
				Data = bytes;
				ContentType = contentType;
			}
		}
	
		public class RequestState {
			public readonly WebRequest Request;
			public readonly RequestPost Post;
			public readonly AsyncCallback OnRequest;
			public readonly AsyncCallback OnResponse;
			public readonly ManualResetEvent AsyncDone;
			
			public RequestState(WebRequest wr, RequestPost reqPost=null,
								AsyncCallback onReq=null, AsyncCallback onResp=null) {
				Request = wr;
				Post = reqPost;
				OnRequest = onReq;
				OnResponse = onResp;
				AsyncDone = new ManualResetEvent(false);
			}
		
			public string GetResponse() {
				using(var response = Request.GetResponse()) {
					var stream = response.GetResponseStream();
					var sr = new StreamReader(stream);
					return sr.ReadToEnd();
				}
			}
		}

	
		protected readonly string baseURL;
		protected int Timeout;
		protected IAsyncResult RequestResult;
		protected IAsyncResult ResponseResult;
		
		// Init
		static WebService() {
			// Turning off Expect: 100-continue makes each POST send its headers and body together
			// instead of waiting for an interim reply from the broker.
			ServicePointManager.Expect100Continue = false;
			// This handler is process-wide, so it affects every HTTPS request in the application;
			// it accepts a certificate only when there are no policy errors at all.
			ServicePointManager.ServerCertificateValidationCallback = 
  				(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => {
				return sslPolicyErrors == SslPolicyErrors.None;
  				};
		}
		
		// Constructor
		public WebService(string url, int timeout = 10000) {
			baseURL = url;
			Timeout = timeout;
			if(!baseURL.EndsWith("/"))
				baseURL += "/";
		}
		
		// Builder
		protected HttpWebRequest BuildRequest(string path, int timeout) {
			var reqPath = baseURL + path.TrimStart('/');
			var request = WebRequest.Create(reqPath) as HttpWebRequest;
			request.Timeout = timeout;
			return request;
		}
		
		/// <summary>
		/// Creates a syncronous HTTP request and returns a response
		/// </summary>
		public string Read(string resource, RequestPost post=null) {
			var request = BuildRequest(resource, Timeout);
			if(post != null) {
				request.Method = "POST";
				request.ContentLength = post.Data.Length;
				request.ContentType = post.ContentType;
				var stream = request.GetRequestStream();
				stream.Write(post.Data, 0, post.Data.Length);
				stream.Close();
			}
			using(var response = request.GetResponse()) {
				var output = response.GetResponseStream();
				var sr = new StreamReader(output);
				return sr.ReadToEnd();
			}
		}
		
		/// <summary>
		/// Blocks the calling thread until the body is written and the response has arrived, then
		/// runs onReq and onResp on that thread; throws a WebException when no response arrives
		/// within the timeout. Because onResp may call Request again, nested
		/// calls build up on the same stack. When post is non-null, onReq must also be non-null.
		/// </summary>
		public void Request(string resource, RequestPost post, 
							AsyncCallback onReq, AsyncCallback onResp) {
			var req = BuildRequest(resource, Timeout);
			var state = new RequestState(req, post, onReq, onResp);
			
			if(post != null) {
				req.Method = "POST";
				req.ContentLength = post.Data.Length;
				req.ContentType = post.ContentType;
				var stream = req.GetRequestStream();
				stream.BeginWrite(post.Data, 0, post.Data.Length,
				                new AsyncCallback(RequestCallback), state);
				// The single event is shared by both phases. It must be reset after the write
				// phase, or the WaitOne for the response would return at once.
				state.AsyncDone.WaitOne();
				stream.EndWrite(RequestResult);
				// RequestResult and ResponseResult are instance fields, so two Request calls
				// running at the same time on one WebService would overwrite each other's results.
				onReq(RequestResult);
				state.AsyncDone.Reset();
				stream.Close();
			}
			req.BeginGetResponse(new AsyncCallback(ResponseCallback), state);
			// The request's own Timeout does not apply to BeginGetResponse.
			if(!state.AsyncDone.WaitOne(Timeout)) {
				req.Abort();
				throw new WebException("The operation has timed out", WebExceptionStatus.Timeout);
			}
			onResp(ResponseResult);
		}

		/// <summary>
		/// The completion callback only records the result and wakes the waiting caller. The write
		/// is ended by Request, and the response is read by onResp.
		/// </summary>
		protected void RequestCallback(IAsyncResult result) {
			if(result.IsCompleted) {
				RequestResult = result;
				var state = result.AsyncState as RequestState;
				state.AsyncDone.Set();
			}
			else {
				throw new WebException("Incomplete request");
			}
		}
		
		protected void ResponseCallback(IAsyncResult result) {
			if(result.IsCompleted) {
				ResponseResult = result;
				var state = result.AsyncState as RequestState;
				state.AsyncDone.Set();
			}
			else {
				throw new WebException("Incomplete response");
			}
		}
		
	}
}
