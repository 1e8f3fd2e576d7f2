// Stand-in for the merchants' web sites (not the real sites): the routes read from the routes files, and their matching.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MerchantSites {
	/// <summary>One line of a routes file: what request it answers and with what.</summary>
	public class Route {
		#region Properties
		/// <summary>The request method, e.g. GET.</summary>
		public string Method;
		/// <summary>The start of the absolute URL the request must have.</summary>
		public string Url;
		/// <summary>The full path of the page file, or null for an empty body.</summary>
		public string File;
		/// <summary>A fragment the request body must contain, or null.</summary>
		public string Body;
		/// <summary>A fragment the request URL must contain after its start, or null.</summary>
		public string Query;
		/// <summary>The Set-Cookie values to send.</summary>
		public List<string> Cookies = new List<string>();
		/// <summary>The charset the page is sent in.</summary>
		public string Charset = "utf-8";
		/// <summary>Whether the charset was given in the route.</summary>
		public bool CharsetGiven;
		/// <summary>The content type without charset.</summary>
		public string Type = "text/html";
		#endregion

		#region Answer
		/// <summary>The Content-Type header value.</summary>
		public string ContentType {
			get {
				if (Type.Contains("charset=") || !(CharsetGiven || Type.StartsWith("text/", StringComparison.Ordinal))) {
					return Type;
				}
				return Type + "; charset=" + Charset;
			}
		}

		/// <summary>Reads the page file and encodes it in the route's charset.</summary>
		/// <returns>The response body.</returns>
		public byte[] ReadBody() {
			if (File == null) {
				return new byte[0];
			}
			if (!CharsetGiven) {
				return System.IO.File.ReadAllBytes(File);
			}
			return Encoding.GetEncoding(Charset).GetBytes(System.IO.File.ReadAllText(File, Encoding.UTF8));
		}
		#endregion
	}

	/// <summary>All routes of all sites, in file order.</summary>
	public class RouteTable {
		#region Variables
		private readonly List<Route> routes = new List<Route>();
		#endregion

		#region Loading
		/// <summary>Loads every &lt;sitesFolder&gt;/*/routes file; a wrong line stops the program with its file and line.</summary>
		/// <param name="sitesFolder">The folder holding one folder per site.</param>
		/// <returns>The table.</returns>
		public static RouteTable Load(string sitesFolder) {
			RouteTable table = new RouteTable();
			string[] folders = Directory.GetDirectories(sitesFolder);
			Array.Sort(folders, StringComparer.Ordinal);
			foreach (string folder in folders) {
				string path = Path.Combine(folder, "routes");
				if (!System.IO.File.Exists(path)) {
					continue;
				}
				string[] lines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
				for (int i = 0; i < lines.Length; i++) {
					string line = lines[i].Trim();
					if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) {
						continue;
					}
					try {
						table.routes.Add(Parse(line, folder));
					} catch (Exception ex) {
						throw new InvalidDataException(path + ":" + (i + 1) + ": " + ex.Message);
					}
				}
			}
			return table;
		}

		private static Route Parse(string line, string folder) {
			string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (fields.Length < 3) {
				throw new FormatException("expected METHOD URL FILE [option ...]");
			}
			Route route = new Route { Method = fields[0], Url = fields[1] };
			route.File = fields[2] == "-" ? null : Path.GetFullPath(Path.Combine(folder, fields[2]));
			if (route.File != null && !System.IO.File.Exists(route.File)) {
				throw new FileNotFoundException("no page file " + route.File);
			}
			for (int i = 3; i < fields.Length; i++) {
				int eq = fields[i].IndexOf('=');
				string name = eq < 0 ? fields[i] : fields[i].Substring(0, eq);
				string value = eq < 0 ? string.Empty : fields[i].Substring(eq + 1);
				switch (name) {
					case "body": route.Body = value; break;
					case "query": route.Query = value; break;
					case "cookie": route.Cookies.Add(value); break;
					case "charset": route.Charset = value; route.CharsetGiven = true; Encoding.GetEncoding(value); break;
					case "type": route.Type = value; break;
					default: throw new FormatException("unknown option " + fields[i]);
				}
			}
			return route;
		}
		#endregion

		#region Matching
		/// <summary>Finds the route for a request: longest URL, then one with a body fragment, then file order.</summary>
		/// <param name="method">The request method.</param>
		/// <param name="url">The absolute URL of the request.</param>
		/// <param name="body">The request body as text.</param>
		/// <returns>The route, or null.</returns>
		public Route Match(string method, string url, string body) {
			Route best = null;
			foreach (Route route in routes) {
				if (route.Method != method || !url.StartsWith(route.Url, StringComparison.Ordinal)) {
					continue;
				}
				if ((route.Body != null && !body.Contains(route.Body, StringComparison.Ordinal)) || (route.Query != null && !url.Contains(route.Query, StringComparison.Ordinal))) {
					continue;
				}
				if (best == null || route.Url.Length > best.Url.Length || (route.Url.Length == best.Url.Length && route.Body != null && best.Body == null)) {
					best = route;
				}
			}
			return best;
		}
		#endregion
	}
}
