// Stand-in for the merchants' web sites (not the real sites): one client connection, plain or tunnelled through CONNECT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace MerchantSites {
	/// <summary>Serves the requests of one client connection, keep-alive, answering each from the routes.</summary>
	public class Connection {
		#region Variables
		private readonly TcpClient client;
		private readonly RouteTable routes;
		private readonly Certificates certificates;
		#endregion

		#region Construction
		/// <summary>Keeps what serving the connection needs.</summary>
		/// <param name="client">The accepted connection.</param>
		/// <param name="routes">The routes of all sites.</param>
		/// <param name="certificates">The CA and its certificates for https.</param>
		public Connection(TcpClient client, RouteTable routes, Certificates certificates) {
			this.client = client;
			this.routes = routes;
			this.certificates = certificates;
		}
		#endregion

		#region Serving
		/// <summary>Serves requests until the client closes the connection; runs on its own thread.</summary>
		public void Serve() {
			try {
				using (client) {
					client.NoDelay = true;
					Serve(client.GetStream(), null);
				}
			} catch (IOException) {
				// the client went away
			} catch (Exception ex) {
				Console.Error.WriteLine("connection failed: " + ex.Message);
			}
		}

		// Serves requests on a stream; tunnelHost is the host of a CONNECT tunnel (then the stream is TLS), or null.
		private void Serve(Stream raw, string tunnelHost) {
			BufferedStream input = new BufferedStream(raw);
			while (true) {
				string requestLine = ReadLine(input);
				if (requestLine == null) {
					return;
				}
				if (requestLine.Length == 0) {
					continue;
				}
				string[] parts = requestLine.Split(' ');
				Dictionary<string, string> headers = ReadHeaders(input);
				if (parts[0] == "CONNECT" && tunnelHost == null) {
					Write(raw, "HTTP/1.1 200 Connection established\r\n\r\n");
					string host = parts[1].Substring(0, parts[1].LastIndexOf(':') < 0 ? parts[1].Length : parts[1].LastIndexOf(':'));
					using (SslStream tls = new SslStream(raw, false)) {
						tls.AuthenticateAsServer(certificates.For(host), false, false);
						Serve(tls, StripPort(parts[1], ":443"));
					}
					return;
				}
				if (headers.ContainsKey("expect") && headers["expect"].Equals("100-continue", StringComparison.OrdinalIgnoreCase)) {
					Write(raw, "HTTP/1.1 100 Continue\r\n\r\n");
				}
				byte[] body = ReadBody(input, headers);
				string url = AbsoluteUrl(parts[1], headers, tunnelHost);
				Answer(raw, parts[0], url, body);
				string connection = headers.ContainsKey("connection") ? headers["connection"].ToLowerInvariant() : string.Empty;
				if (connection.Contains("close") || (parts.Length > 2 && parts[2] == "HTTP/1.0" && !connection.Contains("keep-alive"))) {
					return;
				}
			}
		}

		private void Answer(Stream output, string method, string url, byte[] requestBody) {
			string text = Encoding.UTF8.GetString(requestBody);
			Route route = routes.Match(method, url, text);
			StringBuilder head = new StringBuilder();
			byte[] body;
			if (route == null) {
				Console.Error.WriteLine("no route: " + method + " " + url + (text.Length > 0 ? " " + text : string.Empty));
				head.Append("HTTP/1.1 404 Not Found\r\n");
				body = new byte[0];
			} else {
				body = route.ReadBody();
				head.Append("HTTP/1.1 200 OK\r\n");
				head.Append("Content-Type: " + route.ContentType + "\r\n");
				foreach (string cookie in route.Cookies) {
					head.Append("Set-Cookie: " + cookie + "\r\n");
				}
			}
			head.Append("Content-Length: " + body.Length + "\r\n\r\n");
			Write(output, head.ToString());
			if (method != "HEAD") {
				output.Write(body, 0, body.Length);
			}
			output.Flush();
		}
		#endregion

		#region Inner workers
		// The absolute URL as received: absolute form as is, origin form with the Host header; default ports left out.
		private static string AbsoluteUrl(string target, Dictionary<string, string> headers, string tunnelHost) {
			if (target.StartsWith("http://", StringComparison.Ordinal)) {
				int end = target.IndexOfAny(new char[] { '/', '?' }, 7);
				string authority = end < 0 ? target.Substring(7) : target.Substring(7, end - 7);
				return "http://" + StripPort(authority, ":80") + (end < 0 ? "/" : target.Substring(end));
			}
			if (tunnelHost != null) {
				return "https://" + (headers.ContainsKey("host") ? StripPort(headers["host"], ":443") : tunnelHost) + target;
			}
			return "http://" + (headers.ContainsKey("host") ? StripPort(headers["host"], ":80") : string.Empty) + target;
		}

		private static string StripPort(string authority, string defaultPort) {
			return authority.EndsWith(defaultPort, StringComparison.Ordinal) ? authority.Substring(0, authority.Length - defaultPort.Length) : authority;
		}

		private static Dictionary<string, string> ReadHeaders(Stream input) {
			Dictionary<string, string> headers = new Dictionary<string, string>();
			string line;
			while (!string.IsNullOrEmpty(line = ReadLine(input))) {
				int colon = line.IndexOf(':');
				if (colon > 0) {
					headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
				}
			}
			return headers;
		}

		private static byte[] ReadBody(Stream input, Dictionary<string, string> headers) {
			if (headers.ContainsKey("transfer-encoding") && headers["transfer-encoding"].ToLowerInvariant().Contains("chunked")) {
				MemoryStream body = new MemoryStream();
				int size;
				while ((size = Convert.ToInt32(ReadLine(input).Split(';')[0].Trim(), 16)) > 0) {
					body.Write(ReadExactly(input, size));
					ReadLine(input);
				}
				ReadHeaders(input);
				return body.ToArray();
			}
			return headers.ContainsKey("content-length") ? ReadExactly(input, int.Parse(headers["content-length"])) : new byte[0];
		}

		private static byte[] ReadExactly(Stream input, int count) {
			byte[] buffer = new byte[count];
			input.ReadExactly(buffer, 0, count);
			return buffer;
		}

		// One line in Latin-1 without its CR LF, or null at the end of the stream.
		private static string ReadLine(Stream input) {
			StringBuilder line = new StringBuilder();
			int b;
			while ((b = input.ReadByte()) != '\n') {
				if (b < 0) {
					return line.Length == 0 ? null : line.ToString();
				}
				line.Append((char)b);
			}
			return line.ToString().TrimEnd('\r');
		}

		private static void Write(Stream output, string text) {
			byte[] bytes = Encoding.Latin1.GetBytes(text);
			output.Write(bytes, 0, bytes.Length);
			output.Flush();
		}
		#endregion
	}
}
