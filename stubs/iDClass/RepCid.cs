// Stand-in for Briledex.RepCid, the REP (iDX) communication SDK: works on the in-memory REP of the host:port it connects to.
using System;
using System.Net;
using System.Net.Sockets;

namespace Briledex
{
	public class RepCid
	{
		public enum ErrosRep
		{
			Sucesso = 0,
			ErroConexao
		}

		private RepMemoria rep;
		private string lastLog = "";

		public bool m_IsConnected => rep != null;

		public int ConnectTimeout { get; set; }

		public string VersaoFW => Conectado() ? RepMemoria.VersaoFirmware : null;

		/// <summary>
		/// In this stub, senha and ConnectTimeout are ignored and no socket is opened. Conectar
		/// only attaches to the shared in-memory REP of host:port. The real SDK connects to the
		/// clock over the network.
		/// </summary>
		public ErrosRep Conectar(string host, int port, uint senha)
		{
			if (string.IsNullOrWhiteSpace(host) || port <= 0)
			{
				lastLog = "Endereço do REP inválido: " + host + ":" + port;
				return ErrosRep.ErroConexao;
			}
			rep = RepMemoria.Obter(host, port);
			lastLog = "Conectado a " + rep.Endereco;
			return ErrosRep.Sucesso;
		}

		public void Desconectar()
		{
			rep = null;
			lastLog = "Desconectado";
		}

		public string LastLog()
		{
			return lastLog;
		}

		public bool LerInfo(out string serial, out uint fwVersion, out uint macAddress, out uint ipAddress, out uint netmask, out uint gateway, out uint model)
		{
			serial = null;
			fwVersion = macAddress = ipAddress = netmask = gateway = model = 0;
			if (!Conectado())
				return false;
			serial = rep.NumeroSerie;
			string host = rep.Endereco.Substring(0, rep.Endereco.LastIndexOf(':'));
			if (IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
				ipAddress = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
			lastLog = "Informações lidas";
			return true;
		}

		public bool GravarUsuario(long pis, string nome, int codigo, string senha, string barras, int rfid, int admin, out bool ok)
		{
			ok = false;
			if (!Conectado())
				return false;
			if (pis <= 0)
			{
				lastLog = "PIS inválido: " + pis;
				return true;
			}
			lock (rep.Sync)
			{
				if (!rep.Usuarios.TryGetValue((ulong)pis, out var u))
					rep.Usuarios[(ulong)pis] = u = new RepUsuario { Pis = (ulong)pis };
				u.Nome = nome;
				u.Codigo = (uint)Math.Max(0, codigo);
				u.Senha = senha;
				u.Barras = barras;
				u.RfId = (ulong)Math.Max(0, rfid);
				u.Admin = admin != 0;
			}
			lastLog = "Usuário " + pis + " gravado";
			ok = true;
			return true;
		}

		public bool RemoverUsuario(long pis, out bool ok)
		{
			ok = false;
			if (!Conectado())
				return false;
			lock (rep.Sync)
			{
				ok = rep.Usuarios.Remove((ulong)pis);
			}
			lastLog = ok ? "Usuário " + pis + " removido" : "Usuário " + pis + " não encontrado";
			return true;
		}

		public bool ApagarTemplatesUsuario(long pis, out bool ok)
		{
			ok = false;
			if (!Conectado())
				return false;
			lock (rep.Sync)
			{
				if (rep.Usuarios.TryGetValue((ulong)pis, out var u))
				{
					u.Templates.Clear();
					ok = true;
				}
			}
			lastLog = ok ? "Templates do usuário " + pis + " apagados" : "Usuário " + pis + " não encontrado";
			return true;
		}

		public bool GravarTemplateUsuario(long pis, byte[] template, ref bool ok)
		{
			ok = false;
			if (!Conectado())
				return false;
			if (template == null || template.Length == 0)
			{
				lastLog = "Template vazio";
				return true;
			}
			lock (rep.Sync)
			{
				if (rep.Usuarios.TryGetValue((ulong)pis, out var u))
				{
					u.Templates.Add(TemplateToiDClass(template));
					ok = true;
				}
			}
			lastLog = ok ? "Template do usuário " + pis + " gravado" : "Usuário " + pis + " não encontrado";
			return true;
		}

		public string ObterCompletoAFD()
		{
			if (!Conectado())
				throw new InvalidOperationException(lastLog);
			return rep.Afd(0);
		}

		/// <summary>Template text as the iDClass REST API carries it (base64 of the template bytes).</summary>
		public static string TemplateToiDClass(byte[] template)
		{
			return Convert.ToBase64String(template);
		}

		private bool Conectado()
		{
			if (rep == null)
				lastLog = "REP não conectado";
			return rep != null;
		}
	}
}
