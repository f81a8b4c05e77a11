// Stand-in for the ad screens' HTTP client plug-in: a GET, or a POST of a WWWForm, sent in the
// background over a socket. It follows redirects itself and leaves uri at the last location.
// http URLs go through the proxy that http_proxy names, when it is set.
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace HTTP {
	public class Response {
		public byte[] Bytes;
		public string Text => Encoding.UTF8.GetString(Bytes);
	}

	public class Request {
		public enum RequestState { Waiting, Reading, Done }

		public volatile bool isDone;
		public RequestState state = RequestState.Waiting;
		public Exception exception;
		public Response response;
		public Uri uri;
		private string method;
		private byte[] body;

		public Request(string method, string uri) {
			this.method = method;
			this.uri = new Uri(uri);
		}

		public Request(string uri, WWWForm form) : this("POST", uri) {
			body = form.data;
		}

		public void Send() {
			Task.Run(() => {
				state = RequestState.Reading;
				try {
					for (string location = Fetch(); location != null; location = Fetch()) {
						uri = new Uri(uri, location);
						method = "GET";
						body = null;
					}
				} catch (Exception e) {
					exception = e;
				}
				state = RequestState.Done;
				isDone = true;
			});
		}

		// Sends the request and reads the whole response; answers the location of a redirect.
		private string Fetch() {
			string proxy = Environment.GetEnvironmentVariable("http_proxy");
			bool proxied = uri.Scheme == "http" && !string.IsNullOrEmpty(proxy);
			Uri server = proxied ? new Uri(proxy) : uri;
			IPAddress[] addresses;
			try {
				addresses = Dns.GetHostAddresses(server.Host);
			} catch (SocketException e) {
				throw new HostNotFound(e);
			}
			using TcpClient client = new TcpClient();
			client.Connect(addresses, server.Port < 0 ? 80 : server.Port);
			NetworkStream stream = client.GetStream();
			string head = method + " " + (proxied ? uri.AbsoluteUri : uri.PathAndQuery) + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\n";
			if (body != null) head += "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n";
			stream.Write(Encoding.ASCII.GetBytes(head + "\r\n"));
			if (body != null) stream.Write(body);
			MemoryStream received = new MemoryStream();
			stream.CopyTo(received);
			byte[] all = received.ToArray();
			int headEnd = all.AsSpan().IndexOf("\r\n\r\n"u8);
			if (headEnd < 0) throw new IOException("No HTTP response from " + server.Authority);
			string[] lines = Encoding.ASCII.GetString(all, 0, headEnd).Split("\r\n");
			response = new Response { Bytes = all[(headEnd + 4)..] };
			if (lines[0].Split(' ')[1][0] != '3') return null;
			return lines.FirstOrDefault(l => l.StartsWith("Location:", StringComparison.OrdinalIgnoreCase))?[9..].Trim();
		}

		// Unity's runtime writes a failed look-up as "System.Net.Sockets.SocketException: No such
		// host is known", and the screens look for those words.
		private class HostNotFound : Exception {
			public HostNotFound(SocketException lookup) : base("No such host is known", lookup) { }

			public override string ToString() => "System.Net.Sockets.SocketException: " + Message;
		}
	}
}
