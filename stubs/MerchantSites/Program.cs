// Stand-in for the merchants' web sites (not the real sites): an HTTP proxy on 127.0.0.1 that answers from page files.
//
// Usage: MerchantSites <port> <sitesFolder> <caPemFile>
//   port 0 means any free port. Once listening it prints one line "listening 127.0.0.1:<port>" and runs until killed.
//   It makes its own CA at start and writes it as PEM to <caPemFile>; a client trusts it through SSL_CERT_FILE=<caPemFile>.
//
// It loads every <sitesFolder>/*/routes file. One route per line; blank lines and lines starting with # are ignored.
// Whitespace-separated fields: METHOD URL FILE [option ...]
//   FILE is relative to the routes file's folder; "-" means an empty body.
//   body=<fragment>      the request body must contain this fragment
//   query=<fragment>     the request URL must contain this fragment, e.g. one after a changing parameter
//   cookie=<value>       a Set-Cookie header (may repeat), e.g. cookie=JSESSIONID=abc123;Path=/
//   charset=<name>       the page (stored as UTF-8) is sent in this charset, e.g. charset=windows-1252 (default utf-8)
//   type=<content type>  e.g. type=text/plain (default text/html; "; charset=<name>" is added to text/* types)
// Example: POST http://www.example.com/search result.html body=from=FRA cookie=SID=1;Path=/ charset=windows-1252
//
// A route matches when the method is equal and the request's absolute URL (http://host/path?query, or https://... inside
// a CONNECT tunnel, default ports left out) starts with the route URL, case-sensitive. Among the matching routes whose body
// and query fragments are in the request, the longest URL wins; then one with a body fragment; then file order.
// A request that matches no route gets 404 and a line "no route: METHOD URL BODY" on standard error.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MerchantSites {
	/// <summary>Entry point of the stand-in: reads the arguments, loads the routes and accepts connections.</summary>
	public static class Program {
		#region Entry
		/// <summary>Runs the proxy until the process is killed.</summary>
		/// <param name="args">port, sites folder, CA PEM file.</param>
		/// <returns>2 on wrong arguments; otherwise it does not return.</returns>
		public static int Main(string[] args) {
			if (args.Length != 3) {
				Console.Error.WriteLine("usage: MerchantSites <port> <sitesFolder> <caPemFile>");
				return 2;
			}
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			RouteTable routes = RouteTable.Load(args[1]);
			Certificates certificates = new Certificates(args[2]);
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.Out.WriteLine("listening 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			Console.Out.Flush();
			while (true) {
				TcpClient client = listener.AcceptTcpClient();
				Connection connection = new Connection(client, routes, certificates);
				new Thread(connection.Serve) { IsBackground = true }.Start();
			}
		}
		#endregion
	}
}
