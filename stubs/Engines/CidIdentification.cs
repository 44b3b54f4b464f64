// Stand-in for the CidIdentification biometric identification engine (Innovatrics based): in-memory gallery, extract/merge/match, licence always refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CidIdentification
{
	public enum StatusMerge
	{
		OK = 0,
		InvalidTemplate,
		NotMatch
	}

	public enum StatusMatch
	{
		OK = 0
	}

	public class MatchResult<T>
	{
		public T user;
		public bool panic;
		public int quality;
		public int score;
		public int score2;
		public int count;
	}

	public static class CidInnovatricsExtensions<T>
	{
		public static string biometricLicensePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iengine.lic");
	}

	/// <summary>Identification engine: keeps the enrolled templates of each user and identifies images against them.</summary>
	public class CidInnovatrics
	{
		private class Entry
		{
			public long idUser;
			public bool panic;
			public List<CidSample> samples;
		}

		private readonly object sync = new object();
		private readonly List<Entry> gallery = new List<Entry>();
		private int identificationQuality;

		/// <summary>Only the identification quality is used by the stand-in; enrolment quality and threshold are checked by the callers.</summary>
		public void Initialize(int enrollQuality, int identificationQuality, int threshold)
		{
			lock (sync)
			{
				this.identificationQuality = identificationQuality;
			}
		}

		public void AddTemplate(long idUser, byte[] template, bool panic)
		{
			var samples = CidTemplateCodec.Decode(template);
			lock (sync)
			{
				gallery.Add(new Entry { idUser = idUser, panic = panic, samples = samples });
			}
		}

		/// <summary>The gallery is searchable while it is being loaded: nothing left to do.</summary>
		public void LoadComplete()
		{
		}

		public void RemoveUser(long idUser)
		{
			lock (sync)
			{
				gallery.RemoveAll(e => e.idUser == idUser);
			}
		}

		public byte[] TemplateExtract(byte[] image, int width, int height, out int quality)
		{
			var sample = CidTemplateCodec.Extract(image, width, height);
			quality = sample.Quality;
			return CidTemplateCodec.Encode(new[] { sample });
		}

		public byte[] Merge(byte[] template1, byte[] template2, byte[] template3, out StatusMerge status, int threshold)
		{
			return CidTemplateCodec.Merge(template1, template2, template3, threshold, out status);
		}

		/// <summary>1:N identification of a grayscale image against the gallery.</summary>
		public MatchResult<long> Match(byte[] image, int width, int height, int threshold)
		{
			var sample = CidTemplateCodec.Extract(image, width, height);
			var probe = new[] { sample };
			var result = new MatchResult<long> { quality = sample.Quality };
			List<Entry> entries;
			lock (sync)
			{
				entries = gallery.ToList();
			}
			result.count = entries.Count;
			if (sample.Quality < identificationQuality)
				return result;

			Entry best = null;
			int bestScore = 0;
			var perUser = new Dictionary<long, int>();
			foreach (var e in entries)
			{
				int s = CidTemplateCodec.Score(probe, e.samples);
				perUser.TryGetValue(e.idUser, out int old);
				perUser[e.idUser] = Math.Max(old, s);
				if (best == null || s > bestScore)
				{
					best = e;
					bestScore = s;
				}
			}
			if (best == null)
				return result;

			result.score = bestScore;
			result.score2 = perUser.Where(p => p.Key != best.idUser).Select(p => p.Value).DefaultIfEmpty(0).Max();
			if (bestScore >= threshold)
			{
				result.user = best.idUser;
				result.panic = best.panic;
			}
			return result;
		}

		/// <summary>Identifier of this machine for biometric licensing: SHA-256 of the machine name and machine-id (or MAC addresses).</summary>
		public string GetBiometricHardwareId()
		{
			var sb = new StringBuilder(Environment.MachineName);
			string machineId = null;
			foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
			{
				try
				{
					if (File.Exists(f))
					{
						machineId = File.ReadAllText(f).Trim();
						break;
					}
				}
				catch (Exception)
				{
				}
			}
			if (!string.IsNullOrEmpty(machineId))
			{
				sb.Append('|').Append(machineId);
			}
			else
			{
				try
				{
					foreach (var mac in NetworkInterface.GetAllNetworkInterfaces()
						.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
						.Select(n => n.GetPhysicalAddress().ToString())
						.Where(m => !string.IsNullOrEmpty(m) && m.Trim('0').Length > 0)
						.OrderBy(m => m, StringComparer.Ordinal))
					{
						sb.Append('|').Append(mac);
					}
				}
				catch (Exception)
				{
				}
			}
			using (var sha = SHA256.Create())
			{
				var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
				return BitConverter.ToString(hash, 0, 16).Replace("-", "");
			}
		}

		/// <summary>The stand-in has no way to validate a vendor licence: there is never a valid one.</summary>
		public Innovatrics.IEngine.LicenseInformation GetLicense()
		{
			throw new InvalidOperationException(File.Exists(CidInnovatricsExtensions<long>.biometricLicensePath)
				? "Licença Innovatrics inválida"
				: "Licença Innovatrics não encontrada");
		}

		public string LicenseStatus()
		{
			return File.Exists(CidInnovatricsExtensions<long>.biometricLicensePath)
				? "Licença biométrica inválida"
				: "Licença biométrica não encontrada";
		}

		/// <summary>Licences cannot be validated by the stand-in: always refused.</summary>
		public bool UploadLicense(byte[] license)
		{
			return false;
		}
	}
}

namespace BrileDex.Core
{
	public static class Innovatrics
	{
		public static readonly CidIdentification.CidInnovatrics cidIdentification = new CidIdentification.CidInnovatrics();
	}
}
