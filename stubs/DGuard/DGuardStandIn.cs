// Stand-in for the D-Guard video server (VMS): an HTTP server on 127.0.0.1 that logs one user in, lists the server and
// cameras it was given, serves a picture drawn for each camera, keeps bookmarks and exports a one-frame recording.
// Manual run (README): mcs stubs/DGuard/DGuardStandIn.cs -r:System.Drawing.dll -r:bin/Debug/net48/Newtonsoft.Json.dll -out:bin/Debug/net48/dguard.exe
//                      mono bin/Debug/net48/dguard.exe PORT USER PASSWORD SERVER CAMERA1 [CAMERA2 ...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BrileDex.Stubs
{
	/// <summary>
	/// Only the one user given here can log in, and the server list always holds this single server
	/// with the cameras given, numbered from 1 in that order. A real D-Guard server takes its
	/// users, servers and cameras from its own setup.
	/// </summary>
	public class DGuardStandIn
	{
		readonly HttpListener listener = new HttpListener();
		readonly string user, password;
		readonly HashSet<string> tokens = new HashSet<string>();
		readonly Dictionary<string, byte[]> exports = new Dictionary<string, byte[]>();

		public readonly string ServerName, ServerGuid = Guid.NewGuid().ToString("B").ToUpper();
		public readonly string[] Cameras;
		/// <summary>Bookmarks received: server guid, camera id, time and description.</summary>
		public readonly List<JObject> Bookmarks = new List<JObject>();

		public DGuardStandIn(int port, string user, string password, string serverName, params string[] cameras)
		{
			this.user = user;
			this.password = password;
			ServerName = serverName;
			Cameras = cameras;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop() => listener.Close();

		static void Main(string[] args)
		{
			var server = new DGuardStandIn(int.Parse(args[0]), args[1], args[2], args[3], args.Skip(4).ToArray());
			Console.WriteLine("D-Guard substituto em 127.0.0.1:" + args[0] + " servidor " + server.ServerGuid + " câmeras 1.." + server.Cameras.Length);
			Thread.Sleep(Timeout.Infinite);
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				try { Answer(ctx); }
				catch (Exception ex) { Send(ctx, 500, new JObject { ["error"] = ex.Message }); }
			}
		}

		void Answer(HttpListenerContext ctx)
		{
			var req = ctx.Request;
			string body = new StreamReader(req.InputStream).ReadToEnd();
			var parts = req.Url.AbsolutePath.Trim('/').Split('/');
			if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/api/login")
			{
				var login = JObject.Parse(body);
				if ((string)login["username"] != user || (string)login["password"] != password)
				{
					Send(ctx, 401, new JObject { ["error"] = "Usuário ou senha inválidos" });
					return;
				}
				string token = Guid.NewGuid().ToString("N");
				lock (tokens) tokens.Add(token);
				Send(ctx, 200, new JObject { ["login"] = new JObject { ["username"] = user, ["userToken"] = token, ["serverDate"] = DateTime.Now.ToString("yyyy-MM-dd"), ["serverTime"] = DateTime.Now.ToString("HH:mm:ss") } });
				return;
			}
			string auth = (req.Headers["Authorization"] ?? "").Split(' ').Last();
			bool known;
			lock (tokens) known = tokens.Contains(auth);
			if (!known)
			{
				Send(ctx, 401, new JObject { ["error"] = "Token inválido" });
				return;
			}
			if (parts.Length == 2 && parts[1] == "version")
				Send(ctx, 200, new JObject { ["version"] = typeof(DGuardStandIn).Assembly.GetName().Version.ToString() });
			else if (parts.Length == 2 && parts[1] == "servers")
				Send(ctx, 200, new JObject { ["servers"] = new JArray(new JObject { ["name"] = ServerName, ["guid"] = ServerGuid, ["parentGuid"] = null, ["hasChildren"] = false, ["active"] = true, ["connected"] = true }) });
			else if (parts.Length >= 4 && parts[1] == "servers" && parts[3] == "cameras")
				Camera(ctx, parts, body);
			else if (parts.Length >= 3 && parts[1] == "exports" && exports.ContainsKey(parts[2]))
			{
				if (parts.Length == 4 && parts[3] == "file")
					Send(ctx, 200, exports[parts[2]], "video/mp4");
				else
					Send(ctx, 200, new JObject { ["export"] = new JObject { ["guid"] = parts[2], ["status"] = "finished", ["progress"] = "100" } });
			}
			else
				Send(ctx, 404, new JObject { ["error"] = "Não encontrado" });
		}

		/// <summary>/api/servers/{guid}/cameras[/{id}/image.jpg|bookmarks|recordings/export]</summary>
		void Camera(HttpListenerContext ctx, string[] parts, string body)
		{
			if (WebUtility.UrlDecode(parts[2]) != ServerGuid)
			{
				Send(ctx, 404, new JObject { ["error"] = "Servidor não encontrado" });
				return;
			}
			if (parts.Length == 4)
			{
				Send(ctx, 200, new JObject { ["cameras"] = new JArray(Cameras.Select((name, i) => new JObject { ["id"] = i + 1, ["name"] = name })) });
				return;
			}
			int id = int.Parse(parts[4]);
			if (id < 1 || id > Cameras.Length)
				Send(ctx, 404, new JObject { ["error"] = "Câmera não encontrada" });
			else if (parts.Length == 6 && parts[5] == "image.jpg")
				Send(ctx, 200, Picture(Cameras[id - 1]), "image/jpeg");
			else if (parts.Length == 6 && parts[5] == "bookmarks" && ctx.Request.HttpMethod == "POST")
			{
				var mark = JObject.Parse(body);
				mark["serverGuid"] = ServerGuid;
				mark["cameraId"] = id;
				lock (Bookmarks) Bookmarks.Add(mark);
				Send(ctx, 201, new JObject { ["bookmark"] = mark });
			}
			else if (parts.Length == 6 && parts[5] == "bookmarks")
				lock (Bookmarks) Send(ctx, 200, new JObject { ["bookmarks"] = new JArray(Bookmarks.Where(b => (int)b["cameraId"] == id)) });
			else if (parts.Length == 7 && parts[5] == "recordings" && parts[6] == "export")
			{
				// An export is answered as finished with progress 100 in the same request, and its
				// content is drawn at once from the camera name and the start time sent in the
				// body. Nothing is read from a stored recording.
				string guid = Guid.NewGuid().ToString("N");
				lock (exports) exports[guid] = Picture(Cameras[id - 1] + " " + JObject.Parse(body)["start"]);
				Send(ctx, 200, new JObject { ["export"] = new JObject { ["guid"] = guid, ["status"] = "finished", ["progress"] = "100" } });
			}
			else
				Send(ctx, 404, new JObject { ["error"] = "Não encontrado" });
		}

		/// <summary>A 320x240 JPEG with the camera name and the time it was taken.</summary>
		static byte[] Picture(string text)
		{
			using (var bmp = new Bitmap(320, 240))
			using (var g = Graphics.FromImage(bmp))
			using (var font = new Font(FontFamily.GenericSansSerif, 12))
			using (var ms = new MemoryStream())
			{
				g.Clear(Color.DarkSlateGray);
				g.DrawString(text + "\n" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), font, Brushes.White, 10, 10);
				bmp.Save(ms, ImageFormat.Jpeg);
				return ms.ToArray();
			}
		}

		static void Send(HttpListenerContext ctx, int status, JObject json) => Send(ctx, status, Encoding.UTF8.GetBytes(json.ToString()), "application/json");

		static void Send(HttpListenerContext ctx, int status, byte[] data, string type)
		{
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = type;
			ctx.Response.OutputStream.Write(data, 0, data.Length);
			ctx.Response.Close();
		}
	}
}
