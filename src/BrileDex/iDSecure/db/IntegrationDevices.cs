/*
 * Maps one device reader to one camera integration, as the rows that SaveComplete writes and that
 * the AddLogToIntegrations and LoadComplete queries join on.
 */
using System;
using System.Collections.Generic;

namespace BrileDex.iDSecure.db
{
    using BrileDex.Core;

    /// <summary>
    /// ON DELETE CASCADE removes the link rows when either their device or their integration is
    /// deleted.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkIntegrationDevices_Credits` FOREIGN KEY (`idDevice`) REFERENCES `Devices` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION, " +
                             "CONSTRAINT `FK02` FOREIGN KEY(`idIntegration`) REFERENCES Integration (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class IntegrationDevices
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idDevice { get; set; }

        [Column]
        public long idIntegration { get; set; }

        [Column]
        public long reader { get; set; }

        /// <summary>
        /// Example: From(10, 20) gives {idDevice 10, idIntegration 11, reader 1} and {idDevice 20,
        /// idIntegration 21, reader 2}.
        /// </summary>
        public static IntegrationDevices[] From(params long[] numbers)
        {
            var list = new List<IntegrationDevices>();

            for (int i = 0; i < numbers.Length; i++)
                list.Add(new IntegrationDevices() { idDevice = numbers[i], idIntegration = numbers[i] + 1, reader = i + 1 });

            return list.ToArray();
        }

        /// <summary>
        /// Saves one link. A failure is only logged, so the caller's loop keeps adding the rest.
        /// </summary>
        internal static void Set(long idOperator, long _idDevice, long _idIntegration, int readers)
        {
            try
            {
                var c = new IntegrationDevices { idDevice = _idDevice, idIntegration = _idIntegration, reader = readers };
                DAL.Save(c, idOperator);
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, "Erro ao adicionar dispositivo" + _idDevice + " a camera " + _idIntegration);
            }
        }
    }
}
