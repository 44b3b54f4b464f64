// Stand-in for the Innovatrics IEngine SDK (IDKit, User templates, licence information) on top of the stand-in template format.
using System;
using System.Collections.Generic;
using CidIdentification;

namespace Innovatrics.IEngine
{
	public enum TemplateFormat
	{
		ID3
	}

	public class LicenseInformation
	{
		public byte[] clientId;
		public int expirationDay;
		public int expirationMonth;
		public int expirationYear;
		public int userLimit;
	}

	public class IDKit
	{
		private static readonly IDKit instance = new IDKit();

		public static IDKit GetInstance()
		{
			return instance;
		}

		public int ICSTemplateVersion { get; set; }
	}

	public class Fingerprint
	{
		internal CidSample Sample;

		public int Quality => Sample.Quality;
	}

	public class User
	{
		public List<Fingerprint> Fingerprints { get; } = new List<Fingerprint>();

		public void RemoveAt(int index)
		{
			Fingerprints.RemoveAt(index);
		}

		public void ImportTemplate(byte[] template, TemplateFormat format)
		{
			Fingerprints.Clear();
			foreach (var s in CidTemplateCodec.Decode(template))
				Fingerprints.Add(new Fingerprint { Sample = s });
		}

		public byte[] ExportTemplate(TemplateFormat format)
		{
			var samples = new List<CidSample>();
			foreach (var f in Fingerprints)
				samples.Add(f.Sample);
			return CidTemplateCodec.Encode(samples);
		}
	}
}
