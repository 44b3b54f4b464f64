namespace BrileDex.Core.Action
{
    /// <summary>
    /// Item do monitoramento de acessos (IAccessServices.Monitor)
    /// </summary>
    public class MonitorItens
    {
    }
}
