namespace BrileDex.iDSecure
{
    /// <summary>
    /// Configurações usadas pela interface web (util/configUI)
    /// </summary>
    public class ConfigUI
    {
        public int mode;
        public string language;
        public bool enableParkingControl;
        public bool creditControl;
        public bool manualAuthorization;
    }

    /// <summary>
    /// Totais exibidos no dashboard (util/dashboardinfo)
    /// </summary>
    public class DashboardInfo
    {
        public int peopleCount;
        public int visitorCount;
        public int biometryCount;
        public int cardCount;
        public int faceCount;
        public int biometryInContingency;
        public int accessRulesCount;
        public int accessCount;
    }

    /// <summary>
    /// Acessos de um dia no gráfico do dashboard (util/dashboardgraph)
    /// </summary>
    public class GraphData
    {
        public string date;
        public int granted;
        public int denied;
    }

    /// <summary>
    /// Equipamento do qual se espera o cartão do cadastro remoto (util/card)
    /// </summary>
    public class CardData
    {
        public long device_id;
    }

    /// <summary>
    /// Número do cartão no formato do banco e no formato configurado
    /// </summary>
    public class CardResult
    {
        public bool success;
        public long number;
        public string numberStr;
        public string error;
    }

    /// <summary>
    /// Equipamento do qual se espera a foto do cadastro remoto (util/face); em util/testphoto, a pessoa e a foto (base64, ou a gravada) a testar
    /// </summary>
    public class FaceData
    {
        public long device_id;
        public long user_id;
        public string image;
    }

    /// <summary>
    /// Foto recebida do cadastro remoto
    /// </summary>
    public class FaceResult
    {
        public bool success;
        public string image;
        public string error;
    }

    /// <summary>
    /// Template unido (util/merge)
    /// </summary>
    public class MergeResult
    {
        public string template;
        public string image;
    }
}
