using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// One identification attempt at a device. The creation time is taken in the constructor so
    /// that SecondsElapsed gives the age of the attempt.
    /// </summary>
    public class Identification
    {
        private DateTime _dtCreation;
        /// <summary>
        /// Identification Type Mode 1:n
        /// </summary>
        public enIdentificationType firstType { get; set; }
        /// <summary>
        /// Identification Type Mode 1:1
        /// </summary>
        public enIdentificationType secondType { get; set; }
        /// <summary>
        /// The identification type of this current identification.
        /// </summary>
        public enIdentificationType currentType { get; set; }
        /// <summary>
        /// Determine if this current identification is the first identification
        /// </summary>
        public bool is_first_identification { get; set; }

        public long idUser { get; set; }
        public long idDevice { get; set; }        
        public db.Devices device { get; set; }
        public long idVehicle { get; set; }
        public byte[] digital { get; set; }
        public int width { get; set; }
        public int height { get; set; }

        /// <summary>
        /// Result of matching this identification, as reported by CidIdentification.
        /// </summary>
        public CidIdentification.StatusMatch status_match { get; set; }
        /// <summary>
        /// Card value
        /// </summary>
        public long cardValue { get; set; }
        /// <summary>
        /// Password
        /// </summary>
        public string password { get; set; }
        /// <summary>
        /// User Identifier, usually ciphered for device
        /// </summary>
        public int identifier_id { get; set; }
        /// <summary>
        /// Set alongside identifier_id; the shown code gives it no fixed meaning.
        /// </summary>
        public int component_id { get; set; }
        /// <summary>
        /// True if user identifies in panic mode
        /// </summary>
        public bool panic { get; set; }
        /// <summary>
        /// Has face mask
        /// </summary>
        public bool face_mask { get; set; }
        public Logs log { get; set; }

        /// <summary>
        /// Seconds elapsed since the record was created
        /// </summary>
        public double SecondsElapsed => DateTime.Now.Subtract(_dtCreation).TotalSeconds;
        public Identification()
        {
            _dtCreation = DateTime.Now;
        }
    }

}
