using System;
using System.Runtime.InteropServices;

using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure
{
	/// <summary>
	/// Ligação do certificado à porta HTTPS do Windows (netsh http sslcert)
	/// </summary>
	public static class UtilSSL
	{
		/// <summary>
		/// Liga o certificado (thumbprint, já no repositório da máquina) à porta. false se o netsh falhar
		/// </summary>
		public static bool AddSSLCertToPort(int port, string thumbprint)
		{
			try
			{
				// The assembly's type library GUID, in braces ("B" format), serves as the netsh
				// appid.
				string appid = Marshal.GetTypeLibGuidForAssembly(typeof(UtilSSL).Assembly).ToString("B");
				string ret = Program.Commands_to_iDSecure("netsh", "http add sslcert ipport=0.0.0.0:" + port + " certhash=" + thumbprint + " appid=" + appid);
				Logger.AddLog("SSL: ligar certificado " + thumbprint + " à porta " + port + ": " + ret.Trim());
				// netsh output is the only signal: empty output, or output containing "erro" in
				// any case, counts as failure.
				return ret.Trim() != "" && ret.IndexOf("erro", StringComparison.OrdinalIgnoreCase) < 0;
			}
			catch (Exception ex)
			{
				Logger.AddLog("SSL: não foi possível ligar o certificado à porta " + port + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Remove o certificado ligado à porta
		/// </summary>
		public static void RemoveSSLCertFromPort(int port)
		{
			// The output is only logged, not checked, and exceptions from the command reach the
			// caller.
			string ret = Program.Commands_to_iDSecure("netsh", "http delete sslcert ipport=0.0.0.0:" + port);
			Logger.AddLog("SSL: desligar certificado da porta " + port + ": " + ret.Trim());
		}
	}
}
