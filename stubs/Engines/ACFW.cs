// Stand-in for the ACFW device-template extractor (iEngine based): extracts and merges templates in the stand-in format; no terminal licence.
using System;
using System.Drawing;
using System.Reflection;
using BrileDex.iDAccess;
using CidIdentification;

namespace BrileDex.Core
{
	public static class ACFW
	{
		public static TemplateResult Extract(Bitmap image)
		{
			var sample = CidTemplateCodec.Extract(image);
			return new TemplateResult { template = Convert.ToBase64String(CidTemplateCodec.Encode(new[] { sample })) };
		}

		/// <summary>
		/// Extracts from a digital image record (fields image = base64 grayscale pixels, width, height).
		/// Taken as object because the record type lives in the program's assembly.
		/// </summary>
		public static TemplateResult Extract(object digitalImage)
		{
			var image = Read(digitalImage, "image") as string;
			int width = Convert.ToInt32(Read(digitalImage, "width"));
			int height = Convert.ToInt32(Read(digitalImage, "height"));
			if (string.IsNullOrEmpty(image))
				throw new ArgumentException("Imagem da digital vazia");
			var sample = CidTemplateCodec.Extract(Convert.FromBase64String(image), width, height);
			return new TemplateResult { template = Convert.ToBase64String(CidTemplateCodec.Encode(new[] { sample })) };
		}

		/// <summary>Merges template1..3 of a digital image record (each "device|pc" or a single base64 template).</summary>
		public static TemplateResult MergeTemplate(object digitalImage)
		{
			var t = new byte[3][];
			for (int i = 0; i < 3; i++)
			{
				var value = Read(digitalImage, "template" + (i + 1)) as string;
				if (string.IsNullOrEmpty(value))
					throw new ArgumentException("Template " + (i + 1) + " vazio");
				t[i] = Convert.FromBase64String(value.Split('|')[0]);
			}
			var merged = CidTemplateCodec.Merge(t[0], t[1], t[2], 0, out StatusMerge status);
			if (status != StatusMerge.OK)
				throw new InvalidOperationException("Falha ao unir templates: " + status);
			return new TemplateResult { template = Convert.ToBase64String(merged) };
		}

		/// <summary>Allocates a terminal licence of the extractor: the stand-in has none to give.</summary>
		public static bool AllocTerminal()
		{
			return false;
		}

		private static object Read(object obj, string name)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));
			var type = obj.GetType();
			var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
			if (field != null)
				return field.GetValue(obj);
			var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (prop != null)
				return prop.GetValue(obj, null);
			throw new ArgumentException(type.Name + " não tem " + name);
		}
	}
}
