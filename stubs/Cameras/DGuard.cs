// Stand-in for the D-Guard VMS client: no D-Guard server is reachable, so it never logs in and has no picture, bookmark or names to give.
using System.Drawing;
using System.Threading.Tasks;

namespace BrileDex.Core.db
{
	public class DGuard
	{
		/// <summary>The server does not answer: no snapshot.</summary>
		public static Task<Bitmap> GetBitmap(string host, string port, string server, int camera, string user, string password)
		{
			return Task.FromResult<Bitmap>(null);
		}

		/// <summary>Marks an access log in the VMS recording (log: the program's log record); not logged in: nothing marked.</summary>
		public static bool SetBookmark(string host, string port, string server, int camera, object log)
		{
			return false;
		}

		/// <summary>Without a D-Guard login the names cannot be looked up: answers with the ids it was given.</summary>
		public string GetServerAndCameraName(string server, int camera)
		{
			return server + " / " + camera;
		}
	}
}
