namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Enumeração que representa os tipos de itens para uso interno
    /// </summary>
    public enum Modules
    {

        /// <summary>
        /// Item representando uma escala
        /// </summary>
        SHIFTS = 200,

        /// <summary>
        /// Item representando uma referência de tabela de trabalho.
        /// </summary>
        TIMETABLES = 201,
        
        /// <summary>
        /// Logs de utilização do sistema de ponto
        /// </summary>
        ATTLOGS = 202,
        
        /// <summary>
        /// Cadastro de Códigos de Pagamento
        /// </summary>
        PAYCODES = 203,

        /// <summary>
        /// Cadastro de feriados
        /// </summary>
        HOLIDAYS = 204,
        
        /// <summary>
        /// Cadastro de Exceções 
        /// </summary>
        EXCEPTIONS = 205,

        /// <summary>
        /// Cadastro de Escalas de um usuário
        /// </summary>
        USERSHIFTS = 206,

        /// <summary>
        /// Geração de relatórios de ponto
        /// </summary>
        REPORTSTIME = 207,
        
        /// <summary>
        /// Registros de informações do usuário. 
        /// </summary>
        RECORDS = 208,

        /// <summary>
        /// Tipos de Exceções da Escala.
        /// </summary>
        EXCEPTIONS_TYPE = 209,

        /// <summary>
        /// Controle de calculo de marcações
        /// </summary>
        CALCULATE = 210,

        /// <summary>
        /// Configuração de envio de eventos
        /// </summary>
        AUTOEXPORT = 211,

        /// <summary>
        /// Tipos de marcação
        /// </summary>
        LOGTYPES = 212
    }
}
