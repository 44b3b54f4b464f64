using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure
{
	/// <summary>
	/// Certificados do HTTPS: o padrão do iDSecure (repositório de certificados da máquina)
	/// ou o próprio do cliente (arquivo .pfx em config.xml)
	/// </summary>
	public static class Certificate
	{
		/// <summary>
		/// Certificado usado pelo servidor: o próprio configurado ou, se não houver, o padrão emitido para issuedTo
		/// </summary>
		public static X509Certificate2 LocateCert(string issuedTo)
		{
			// A configured .pfx always wins. The default certificate is searched only when
			// LocateConfigCert returns null.
			return LocateConfigCert() ?? LocateCertBySN(issuedTo);
		}

		/// <summary>
		/// Procura no repositório "Pessoal" da máquina o certificado com o nome de assunto informado (o mais recente)
		/// </summary>
		public static X509Certificate2 LocateCertBySN(string subjectName)
		{
			return Find(StoreName.My, subjectName);
		}

		/// <summary>
		/// Certificado próprio: arquivo .pfx e senha do config.xml, colocado no repositório da máquina para poder ser ligado à porta.
		/// null se não configurado ou não encontrado
		/// </summary>
		public static X509Certificate2 LocateConfigCert()
		{
			string path = Config.Values[Parameters.customCertificatePath, ""];
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				return null;

			// MachineKeySet and PersistKeySet keep the private key in the machine store after this
			// object is gone. If adding to the store fails, this is only logged, and the
			// certificate is still returned.
			var cert = new X509Certificate2(path, Config.Values[Parameters.customCertificatePassword, ""],
				X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
			try
			{
				using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
				{
					store.Open(OpenFlags.ReadWrite);
					store.Add(cert);
				}
			}
			catch (Exception ex)
			{
				Logger.AddLog("Certificado próprio não gravado no repositório: " + ex.Message);
			}
			return cert;
		}

		/// <summary>
		/// Certificado público da autoridade que emitiu o certificado padrão do iDSecure (para instalar nos navegadores)
		/// </summary>
		public static X509Certificate2 GetCAPublicCertificate()
		{
			var cert = LocateCertBySN("CN=Control iD Industria e Comercio Ltda. (iDSecure)");
			// A self-signed certificate (Issuer equals Subject) is its own authority and is
			// returned as is. Null is returned when nothing is found.
			if (cert == null || cert.Issuer == cert.Subject)
				return cert;
			// Looks in the trusted root store first, then in the intermediate authority store.
			// Returns null if the issuer is in neither.
			return Find(StoreName.Root, cert.Issuer) ?? Find(StoreName.CertificateAuthority, cert.Issuer);
		}

		static X509Certificate2 Find(StoreName name, string subjectName)
		{
			using (var store = new X509Store(name, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadOnly);
				// validOnly is false, so expired certificates also match. Ordering by NotAfter
				// descending returns the one that expires last.
				return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false)
					.Cast<X509Certificate2>().OrderByDescending(c => c.NotAfter).FirstOrDefault();
			}
		}
	}
}
