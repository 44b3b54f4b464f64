// Stand-in for the IP camera snapshot SDKs (Axis, Hikvision, Intelbras, ONVIF, Pelco, Vivotek): each snapshot is a small generated bitmap.
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace BrileDex.Core
{
	internal static class CameraSnapshotStandIn
	{
		/// <summary>
		/// A 160x120 picture whose pattern comes from the camera address and the moment it was taken,
		/// so two cameras or two moments give different pictures.
		/// </summary>
		public static Bitmap Take(string vendor, string host, string user, string password)
		{
			if (string.IsNullOrEmpty(host))
				throw new ArgumentException("Endereço da câmera " + vendor + " não informado");
			byte[] seed;
			using (var sha = SHA256.Create())
				seed = sha.ComputeHash(Encoding.UTF8.GetBytes(vendor + "|" + host + "|" + user + "|" + DateTime.Now.Ticks));
			var bmp = new Bitmap(160, 120);
			for (int y = 0; y < bmp.Height; y++)
				for (int x = 0; x < bmp.Width; x++)
				{
					int cell = (y / 15) * 8 + (x / 20);
					byte b = seed[cell % seed.Length];
					bmp.SetPixel(x, y, Color.FromArgb((b + x) & 0xFF, (b * 3 + y) & 0xFF, (b * 7) & 0xFF));
				}
			return bmp;
		}
	}

	public static class Axis
	{
		public static Bitmap GetBitmap(string host, string user, string password) => CameraSnapshotStandIn.Take("Axis", host, user, password);
	}

	public static class Hikvision
	{
		public static Bitmap GetBitmap(string host, string user, string password) => CameraSnapshotStandIn.Take("Hikvision", host, user, password);
	}

	public static class Intelbras
	{
		public static Bitmap GetBitmap(string host, string user, string password) => CameraSnapshotStandIn.Take("Intelbras", host, user, password);
	}

	public static class Pelco
	{
		public static Bitmap GetBitmap(string host, string user, string password) => CameraSnapshotStandIn.Take("Pelco", host, user, password);
	}

	public static class Vivotek
	{
		public static Bitmap GetBitmap(string host, string user, string password) => CameraSnapshotStandIn.Take("Vivotek", host, user, password);
	}

	public static class Onvif
	{
		public static Bitmap onvifPicture(string url, string user, string password) => CameraSnapshotStandIn.Take("Onvif", url, user, password);
	}
}
