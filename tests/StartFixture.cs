using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace FenriTor.Indexus.Tests {
	/// <summary>
	/// The start as the README runs it: the stand-in for the merchants' sites, and the example
	/// program as a child process with the proxy variables pointing at it.
	/// </summary>
	public sealed class StartFixture : IDisposable {
		private readonly string caFile = Path.GetTempFileName();
		private readonly StringBuilder unrouted = new StringBuilder();
		private readonly Process standIn;
		private readonly string address;

		public StartFixture() {
			ProcessStartInfo info = Program("/stubs/MerchantSites/bin/", "MerchantSites.dll");
			info.ArgumentList.Add("0");
			info.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/MerchantSites/sites")));
			info.ArgumentList.Add(caFile);
			standIn = Process.Start(info);
			standIn.ErrorDataReceived += (sender, e) => { lock (unrouted) unrouted.AppendLine(e.Data); };
			standIn.BeginErrorReadLine();
			address = standIn.StandardOutput.ReadLine().Split(' ')[1];
		}

		/// <summary>
		/// Runs the example with the arguments and returns what it printed, followed by the
		/// requests the stand-in had no page for.
		/// </summary>
		public string Run(params string[] args) {
			ProcessStartInfo info = Program("/example/bin/", "FenriTor.Indexus.Example.dll");
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			info.WorkingDirectory = Directory.CreateTempSubdirectory().FullName;
			info.Environment["http_proxy"] = "http://" + address;
			info.Environment["https_proxy"] = "http://" + address;
			info.Environment["SSL_CERT_FILE"] = caFile;
			using (Process example = Process.Start(info)) {
				string output = example.StandardOutput.ReadToEnd();
				example.WaitForExit();
				lock (unrouted) {
					output += unrouted.ToString();
					unrouted.Clear();
				}
				return output;
			}
		}

		private static ProcessStartInfo Program(string folder, string assembly) {
			ProcessStartInfo info = new ProcessStartInfo("dotnet");
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace("/tests/bin/", folder), assembly));
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			return info;
		}

		public void Dispose() {
			standIn.Kill();
			File.Delete(caFile);
		}
	}

	[CollectionDefinition("start")]
	public class StartCollection : ICollectionFixture<StartFixture> {
	}
}
