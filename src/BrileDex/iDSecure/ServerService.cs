using System.ServiceProcess;

namespace BrileDex.iDSecure
{
	/// <summary>
	/// O serviço do Windows "iDSecure" (instalado por ServerInstaller): inicia e para o LocalWebServer no modo serviço
	/// </summary>
	public class ServerService : ServiceBase
	{
		public ServerService()
		{
			ServiceName = Software.ServiceName;
		}

		protected override void OnStart(string[] args)
		{
			// true selects service mode. Program.Main passes false for console runs and reads
			// GetLastError after ServiceBase.Run returns.
			LocalWebServer.Start(true);
		}

		protected override void OnStop()
		{
			LocalWebServer.Stop();
		}
	}
}
