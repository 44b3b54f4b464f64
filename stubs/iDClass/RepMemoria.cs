// Stand-in for the memory of a REP time clock (iDClass / iDX): users and employer kept per device address, shared by RepCid and the iDClass REST API;
// the punches made at the clock are the AFD lines of rep-HOST-PORT.afd beside the program (line N = NSR N).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("iDSecure.Tests")]

namespace Briledex
{
	/// <summary>A user recorded in the REP.</summary>
	internal class RepUsuario
	{
		public ulong Pis;
		public string Nome;
		public ulong Matricula;
		public string Barras;
		public ulong RfId;
		public bool Admin;
		public string Senha;
		public uint Codigo;
		public List<string> Templates = new List<string>();
	}

	/// <summary>The employer recorded in the REP.</summary>
	internal class RepEmpregador
	{
		public string RazaoSocial;
		public string Endereco;
		public ulong CPF;
		public ulong Documento;
		public int DocumentoTipo;
	}

	/// <summary>Memory of one REP, found by its address (host:port).</summary>
	public class RepMemoria
	{
		private static readonly Dictionary<string, RepMemoria> reps = new Dictionary<string, RepMemoria>(StringComparer.OrdinalIgnoreCase);

		internal readonly object Sync = new object();
		internal readonly SortedDictionary<ulong, RepUsuario> Usuarios = new SortedDictionary<ulong, RepUsuario>();
		internal readonly HashSet<string> Sessoes = new HashSet<string>();
		internal RepEmpregador Empregador;

		internal string Endereco { get; }

		private RepMemoria(string endereco)
		{
			Endereco = endereco;
		}

		public static RepMemoria Obter(string host, int port)
		{
			string key = (host ?? "").Trim().ToLowerInvariant() + ":" + port;
			lock (reps)
			{
				if (!reps.TryGetValue(key, out var rep))
					reps[key] = rep = new RepMemoria(key);
				return rep;
			}
		}

		/// <summary>AFD records with NSR from <paramref name="nsr"/> on, one per line.</summary>
		internal string Afd(int nsr)
		{
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rep-" + Endereco.Replace(':', '-') + ".afd");
			return File.Exists(file) ? string.Join("\r\n", File.ReadAllLines(file).Skip(Math.Max(0, nsr - 1))) : "";
		}

		internal string NumeroSerie
		{
			get
			{
				using (var sha = SHA256.Create())
				{
					var h = sha.ComputeHash(Encoding.UTF8.GetBytes(Endereco));
					return (BitConverter.ToUInt64(h, 0) % 100000000000000000UL).ToString("D17");
				}
			}
		}

		internal const string VersaoFirmware = "stand-in";
	}
}
