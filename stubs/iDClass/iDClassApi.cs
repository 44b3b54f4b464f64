// Stand-in for the Briledex.iDClass REST API (REP iDClass) and its RestJSON client: requests are answered by the in-memory REP of the URL's host:port.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Briledex.iDClass
{
	public class StatusResult
	{
		public string Status { get; set; }

		public bool isOK => Status == "OK";
	}

	public class ConnectRequest
	{
		public string Login { get; set; }
		public string Password { get; set; }
	}

	public class ConnectResult : StatusResult
	{
		public string Session { get; set; }
	}

	public class LogoutRequest
	{
	}

	public class AboutResult
	{
		public string NumeroSerie { get; set; }
		public string VersionFW { get; set; }
		public string VersionMRP { get; set; }
	}

	public class InfoResult
	{
	}

	public class Company
	{
		public string RazaoSocial { get; set; }
		public string Endereco { get; set; }
		public ulong CPF { get; set; }
		public ulong Documento { get; set; }
		public int DocumentoTipo { get; set; }
	}

	public class EmpregadorRequest
	{
		public Company Empresa { get; set; }
		public string Session { get; set; }
	}

	public class EmpregadorResult : StatusResult
	{
	}

	public class User
	{
		public ulong PIS { get; set; }
		public string Nome { get; set; }
		public ulong Matricula { get; set; }
		public string Barras { get; set; }
		public ulong RfId { get; set; }
		public bool Admin { get; set; }
		public string Senha { get; set; }
		public uint Codigo { get; set; }
		public bool RemoveTemplates { get; set; }
		public string[] Templates { get; set; }
		public int TemplatesCount { get; set; }
	}

	public class UserRequest
	{
		public int Limit { get; set; } = 100;
		public int Offset { get; set; }
		public bool Templates { get; set; }
	}

	public class UserResult
	{
		public User[] ListUsers { get; set; }
		public int TotalUsers { get; set; }
	}

	public class UserUpdateRequest
	{
		public UserUpdateRequest()
		{
			Usuario = new User[1];
		}

		public UserUpdateRequest(User user)
		{
			Usuario = new[] { user };
		}

		public User[] Usuario { get; set; }
	}

	public class UserAddRequest : UserUpdateRequest
	{
		public UserAddRequest()
		{
		}

		public UserAddRequest(UserUpdateRequest req) : base()
		{
			Usuario = req.Usuario;
		}
	}

	public class UserDeleteRequest
	{
		public UserDeleteRequest(ulong pis)
		{
			PIS = pis;
		}

		public ulong PIS { get; set; }
	}

	public class AFDRequest
	{
		public int NSR { get; set; }
	}

	public class AFDResultString
	{
		public string Value { get; set; }
	}
}

namespace Briledex
{
	using Briledex.iDClass;

	/// <summary>REST client of the iDClass: the REP behind the URL is the in-memory stand-in of its host:port.</summary>
	public static class RestJSON
	{
		/// <summary>
		/// In this stub, no HTTP request is sent and the URL path is ignored. The answer is built
		/// in process from the REP memory of the URL's host and port. The real client sends the
		/// command as JSON to the URL.
		/// </summary>
		public static T SendJson<T>(string url, object cmd, string session)
		{
			var uri = new Uri(url);
			var rep = RepMemoria.Obter(uri.Host, uri.Port);
			object result = Answer(rep, cmd, session);
			if (result is T t)
				return t;
			if (typeof(T) == typeof(string))
				return (T)(object)JsonConvert.SerializeObject(result);
			return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(result));
		}

		private static object Answer(RepMemoria rep, object cmd, string session)
		{
			if (cmd is ConnectRequest)
			{
				var s = Guid.NewGuid().ToString("N");
				lock (rep.Sync)
					rep.Sessoes.Add(s);
				return new ConnectResult { Status = "OK", Session = s };
			}

			lock (rep.Sync)
			{
				if (session == null || !rep.Sessoes.Contains(session))
					throw new UnauthorizedAccessException("Sessão inválida no REP " + rep.Endereco);

				switch (cmd)
				{
					case LogoutRequest _:
						rep.Sessoes.Remove(session);
						return new StatusResult { Status = "OK" };
					case "get_about":
						return new AboutResult { NumeroSerie = rep.NumeroSerie, VersionFW = RepMemoria.VersaoFirmware, VersionMRP = RepMemoria.VersaoFirmware };
					case "get_system_information":
						return new InfoResult();
					case EmpregadorRequest e:
						if (e.Empresa == null)
							return new EmpregadorResult { Status = "Empregador não informado" };
						rep.Empregador = new RepEmpregador { RazaoSocial = e.Empresa.RazaoSocial, Endereco = e.Empresa.Endereco, CPF = e.Empresa.CPF, Documento = e.Empresa.Documento, DocumentoTipo = e.Empresa.DocumentoTipo };
						return new EmpregadorResult { Status = "OK" };
					case UserAddRequest add:
						foreach (var u in add.Usuario ?? new User[0])
						{
							if (u == null || u.PIS == 0)
								return new StatusResult { Status = "PIS inválido" };
							if (rep.Usuarios.ContainsKey(u.PIS))
								return new StatusResult { Status = "PIS já cadastrado: " + u.PIS };
						}
						foreach (var u in add.Usuario ?? new User[0])
							rep.Usuarios[u.PIS] = Store(new RepUsuario { Pis = u.PIS }, u);
						return new StatusResult { Status = "OK" };
					case UserUpdateRequest upd:
						foreach (var u in upd.Usuario ?? new User[0])
							if (u == null || !rep.Usuarios.ContainsKey(u.PIS))
								return new StatusResult { Status = "Usuário não encontrado" };
						foreach (var u in upd.Usuario ?? new User[0])
							Store(rep.Usuarios[u.PIS], u);
						return new StatusResult { Status = "OK" };
					case UserDeleteRequest del:
						return new StatusResult { Status = rep.Usuarios.Remove(del.PIS) ? "OK" : "Usuário não encontrado" };
					case UserRequest req:
						return new UserResult
						{
							TotalUsers = rep.Usuarios.Count,
							ListUsers = rep.Usuarios.Values.Skip(Math.Max(0, req.Offset)).Take(Math.Max(0, req.Limit)).Select(u => new User
							{
								PIS = u.Pis,
								Nome = u.Nome,
								Matricula = u.Matricula,
								Barras = u.Barras,
								RfId = u.RfId,
								Admin = u.Admin,
								Senha = u.Senha,
								Codigo = u.Codigo,
								TemplatesCount = u.Templates.Count,
								Templates = req.Templates ? u.Templates.ToArray() : null
							}).ToArray()
						};
					case AFDRequest afd:
						return new AFDResultString { Value = rep.Afd(afd.NSR) };
					default:
						throw new NotSupportedException("Comando não suportado pelo REP: " + (cmd?.ToString() ?? "null"));
				}
			}
		}

		private static RepUsuario Store(RepUsuario r, User u)
		{
			r.Nome = u.Nome;
			r.Matricula = u.Matricula;
			r.Barras = u.Barras;
			r.RfId = u.RfId;
			r.Admin = u.Admin;
			r.Senha = u.Senha;
			r.Codigo = u.Codigo;
			if (u.RemoveTemplates)
				r.Templates.Clear();
			if (u.Templates != null)
				r.Templates.AddRange(u.Templates.Where(t => !string.IsNullOrEmpty(t) && !r.Templates.Contains(t)));
			return r;
		}
	}
}
