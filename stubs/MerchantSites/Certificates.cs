// Stand-in for the merchants' web sites (not the real sites): its own CA, and the certificates it signs for each host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MerchantSites {
	/// <summary>Makes a CA at start and a server certificate per host name, signed by that CA.</summary>
	public class Certificates {
		#region Variables
		private readonly X509Certificate2 ca;
		private readonly Dictionary<string, X509Certificate2> leaves = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
		#endregion

		#region Construction
		/// <summary>Makes the CA and writes it as PEM.</summary>
		/// <param name="caPemFile">Where the CA certificate is written.</param>
		public Certificates(string caPemFile) {
			using (RSA key = RSA.Create(2048)) {
				CertificateRequest request = new CertificateRequest("CN=MerchantSites stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
				request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
				request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
				ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
			}
			File.WriteAllText(caPemFile, ca.ExportCertificatePem() + "\n");
		}
		#endregion

		#region Leaves
		/// <summary>The certificate for a host name, made on first use.</summary>
		/// <param name="host">The host name, without port.</param>
		/// <returns>A certificate with its private key, usable by SslStream.</returns>
		public X509Certificate2 For(string host) {
			lock (leaves) {
				X509Certificate2 leaf;
				if (!leaves.TryGetValue(host, out leaf)) {
					leaf = Make(host);
					leaves[host] = leaf;
				}
				return leaf;
			}
		}

		private X509Certificate2 Make(string host) {
			using (RSA key = RSA.Create(2048)) {
				CertificateRequest request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
				names.AddDnsName(host);
				request.CertificateExtensions.Add(names.Build());
				request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
				request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
				request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
				byte[] serial = RandomNumberGenerator.GetBytes(16);
				serial[0] &= 0x7f;
				using (X509Certificate2 signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), ca.NotAfter.AddDays(-1), serial))
				using (X509Certificate2 withKey = signed.CopyWithPrivateKey(key)) {
					// Re-imported from PKCS12: on Linux SslStream needs a key that is not ephemeral.
					return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
				}
			}
		}
		#endregion
	}
}
