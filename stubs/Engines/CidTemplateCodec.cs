// Stand-in for the fingerprint feature extractor/matcher inside the Innovatrics engines (shared by CidIdentification, IEngine and ACFW stand-ins).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace CidIdentification
{
	/// <summary>One fingerprint sample: a quality (0-100) and a normalised 16x16 block-intensity feature vector.</summary>
	internal sealed class CidSample
	{
		public int Quality;
		public sbyte[] Features;
	}

	/// <summary>
	/// Template format of the stand-in engine: "CID1", sample count, then per sample the quality byte and 256 feature bytes.
	/// </summary>
	internal static class CidTemplateCodec
	{
		private const int Grid = 16;
		private const int FeatureLength = Grid * Grid;
		private static readonly byte[] Magic = { (byte)'C', (byte)'I', (byte)'D', (byte)'1' };

		/// <summary>Extracts one sample from a grayscale image given as one byte per pixel, row by row.</summary>
		public static CidSample Extract(byte[] image, int width, int height)
		{
			if (image == null || width <= 0 || height <= 0)
				throw new ArgumentException("Imagem da digital inválida");
			int pixels = width * height;
			int bytesPerPixel = image.Length / pixels;
			if (bytesPerPixel < 1)
				throw new ArgumentException($"Imagem da digital com {image.Length} bytes não corresponde a {width}x{height}");

			var gray = new double[pixels];
			for (int i = 0; i < pixels; i++)
			{
				int sum = 0;
				for (int c = 0; c < bytesPerPixel; c++)
					sum += image[i * bytesPerPixel + c];
				gray[i] = sum / (double)bytesPerPixel;
			}
			return Extract(gray, width, height);
		}

		public static CidSample Extract(Bitmap bitmap)
		{
			if (bitmap == null)
				throw new ArgumentNullException(nameof(bitmap));
			var gray = new double[bitmap.Width * bitmap.Height];
			for (int y = 0; y < bitmap.Height; y++)
				for (int x = 0; x < bitmap.Width; x++)
				{
					var c = bitmap.GetPixel(x, y);
					gray[y * bitmap.Width + x] = (c.R + c.G + c.B) / 3.0;
				}
			return Extract(gray, bitmap.Width, bitmap.Height);
		}

		/// <summary>
		/// The features are the means of a 16x16 grid of blocks, turned into z-scores, multiplied
		/// by 32 and clamped to ±127, so a block one standard deviation above the mean gives 32. A
		/// real fingerprint engine extracts minutiae instead.
		/// </summary>
		private static CidSample Extract(double[] gray, int width, int height)
		{
			var blocks = new double[FeatureLength];
			var blockVar = new double[FeatureLength];
			for (int by = 0; by < Grid; by++)
				for (int bx = 0; bx < Grid; bx++)
				{
					int x0 = bx * width / Grid, x1 = Math.Max(x0 + 1, (bx + 1) * width / Grid);
					int y0 = by * height / Grid, y1 = Math.Max(y0 + 1, (by + 1) * height / Grid);
					double s = 0, s2 = 0;
					int n = 0;
					for (int y = y0; y < y1 && y < height; y++)
						for (int x = x0; x < x1 && x < width; x++)
						{
							double v = gray[y * width + x];
							s += v;
							s2 += v * v;
							n++;
						}
					double mean = n == 0 ? 0 : s / n;
					blocks[by * Grid + bx] = mean;
					blockVar[by * Grid + bx] = n == 0 ? 0 : Math.Max(0, s2 / n - mean * mean);
				}

			double gMean = 0;
			foreach (var b in blocks) gMean += b;
			gMean /= FeatureLength;
			double gVar = 0;
			foreach (var b in blocks) gVar += (b - gMean) * (b - gMean);
			double gStd = Math.Sqrt(gVar / FeatureLength);

			var features = new sbyte[FeatureLength];
			for (int i = 0; i < FeatureLength; i++)
			{
				double z = gStd < 1e-9 ? 0 : (blocks[i] - gMean) / gStd;
				features[i] = (sbyte)Math.Max(-127, Math.Min(127, Math.Round(z * 32)));
			}

			// Qualidade: contraste da imagem inteira e proporção de blocos com textura
			double pMean = 0;
			foreach (var v in gray) pMean += v;
			pMean /= gray.Length;
			double pVar = 0;
			foreach (var v in gray) pVar += (v - pMean) * (v - pMean);
			double pStd = Math.Sqrt(pVar / gray.Length);
			int textured = 0;
			foreach (var v in blockVar) if (Math.Sqrt(v) >= 8) textured++;
			double quality = Math.Min(1.0, pStd / 50.0) * textured / FeatureLength * 100.0;

			return new CidSample { Quality = (int)Math.Round(quality), Features = features };
		}

		/// <summary>Similarity 0-100 of two samples (correlation of their feature vectors, negatives as 0).</summary>
		public static int Score(CidSample a, CidSample b)
		{
			double dot = 0, na = 0, nb = 0;
			for (int i = 0; i < FeatureLength; i++)
			{
				dot += a.Features[i] * (double)b.Features[i];
				na += a.Features[i] * (double)a.Features[i];
				nb += b.Features[i] * (double)b.Features[i];
			}
			if (na == 0 || nb == 0)
				return 0;
			return (int)Math.Round(Math.Max(0, dot / Math.Sqrt(na * nb)) * 100);
		}

		/// <summary>Best score between any sample of the two templates.</summary>
		public static int Score(IList<CidSample> a, IList<CidSample> b)
		{
			int best = 0;
			foreach (var x in a)
				foreach (var y in b)
					best = Math.Max(best, Score(x, y));
			return best;
		}

		public static byte[] Encode(IList<CidSample> samples)
		{
			if (samples == null || samples.Count == 0 || samples.Count > 255)
				throw new ArgumentException("Template sem amostras");
			var ms = new MemoryStream();
			ms.Write(Magic, 0, Magic.Length);
			ms.WriteByte((byte)samples.Count);
			foreach (var s in samples)
			{
				ms.WriteByte((byte)Math.Max(0, Math.Min(100, s.Quality)));
				foreach (var f in s.Features)
					ms.WriteByte(unchecked((byte)f));
			}
			return ms.ToArray();
		}

		public static List<CidSample> Decode(byte[] template)
		{
			if (template == null || template.Length < Magic.Length + 1 + 1 + FeatureLength)
				throw new ArgumentException("Template inválido");
			for (int i = 0; i < Magic.Length; i++)
				if (template[i] != Magic[i])
					throw new ArgumentException("Formato de template não reconhecido");
			int count = template[Magic.Length];
			if (count == 0 || template.Length != Magic.Length + 1 + count * (1 + FeatureLength))
				throw new ArgumentException("Template inválido");
			var list = new List<CidSample>();
			int p = Magic.Length + 1;
			for (int s = 0; s < count; s++)
			{
				var sample = new CidSample { Quality = template[p++], Features = new sbyte[FeatureLength] };
				for (int i = 0; i < FeatureLength; i++)
					sample.Features[i] = unchecked((sbyte)template[p++]);
				list.Add(sample);
			}
			return list;
		}

		/// <summary>Joins three single-finger templates into one when all of them show the same finger.</summary>
		public static byte[] Merge(byte[] t1, byte[] t2, byte[] t3, int threshold, out StatusMerge status)
		{
			List<CidSample> a, b, c;
			try
			{
				a = Decode(t1);
				b = Decode(t2);
				c = Decode(t3);
			}
			catch (ArgumentException)
			{
				status = StatusMerge.InvalidTemplate;
				return null;
			}
			if (Score(a, b) < threshold || Score(a, c) < threshold || Score(b, c) < threshold)
			{
				status = StatusMerge.NotMatch;
				return null;
			}
			var all = new List<CidSample>();
			all.AddRange(a);
			all.AddRange(b);
			all.AddRange(c);
			status = StatusMerge.OK;
			return Encode(all);
		}
	}
}
