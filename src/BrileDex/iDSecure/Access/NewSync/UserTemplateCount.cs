/*
 * Row shapes for per-user query results: a template count per user, and a user's facial flag
 * together with photo timestamp, IdFace state and deleted flag. Properties marked Column map to
 * result columns, and each type has a parameterless constructor alongside the full one.
 */
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.NewSync
{
	public class UserTemplateCount
	{
		[Column]
		public long idUser { get; set; }

		[Column]
		public int countTemplates { get; set; }

		public UserTemplateCount()
		{
		}

        public UserTemplateCount(long idUser, int countTemplate)
        {
            this.idUser = idUser;
            this.countTemplates = countTemplate;
        }
	}

    public class UserPhotoTimestamp
    {
        [Column]
        public long idUser { get; set; }

        [Column]
        public bool canUseFacial { get; set; }

        [Column]
        public long? photoTimestamp { get; set; }

        [Column]
        public long? photoIdFaceState { get; set; }

        [Column]
        public bool? photoDeleted { get; set; }

        public UserPhotoTimestamp()
        {
        }

        /// <summary>
        /// The non-nullable parameters fill nullable properties, so this constructor never leaves
        /// them null.
        /// </summary>
        public UserPhotoTimestamp(long idUser, bool canUseFacial, long photoTimestamp, long photoIdFaceState, bool photoDeleted)
        {
            this.idUser = idUser;
            this.canUseFacial = canUseFacial;
            this.photoTimestamp = photoTimestamp;
            this.photoIdFaceState = photoIdFaceState;
            this.photoDeleted = photoDeleted;
        }
    }
}
