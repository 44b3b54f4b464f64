/*
 * Stores operator accounts with a SHA-256 hex password hash. Validate checks that the login is
 * unique and turns newPassword into hash, IsValidPassword compares a typed password against that
 * hash, and CreateTable seeds a default administrator through Check.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

namespace BrileDex.iDSecure.db
{
    [Table]
    public class Operators : DALobject, IDAL, IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            // Runs right after the table is created, so a new database always gets a login.
            Check();
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        public override string TAG
        {
            get { return name; }
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public string name { get; set; }
        [Column]
        public string user { get; set; }
        /// <summary>
        /// Excluded from data-contract serialization, so the hash is neither sent to nor read from
        /// clients. The 100 characters hold the 64-character hex digest.
        /// </summary>
        [Column(100)]
        [System.Runtime.Serialization.IgnoreDataMember]
        public string hash { get; set; }
        [Column]
        public int idType { get; set; }

        /// <summary>
        /// Nova senha: ao salvar vira o hash
        /// </summary>
        public string newPassword { get; set; }

        /// <summary>
        /// Cria o administrador padrão (admin/admin) quando não existe nenhum
        /// </summary>
        public static void Check()
        {
            // Only type 1 is counted, so other operators do not stop the default admin from being
            // created. Its hash comes from newPassword when Validate runs.
            if (DAL.Count<Operators>("idType=1") == 0)
            {
                DAL.Save(new Operators { name = "Administrador", user = "admin", newPassword = "admin", idType = 1 });
            }
        }

        public static string GetSHA256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null text is hashed as an empty string. The 32 digest bytes become 64
                // lowercase hex characters.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public bool IsValidPassword(string password)
        {
            // An empty or missing hash never matches, even for an empty password.
            return !string.IsNullOrEmpty(hash) && hash == GetSHA256(password);
        }

        public void Validate(DbConnection db = null)
        {
            long i = Util.GetLong(id, 0);

            // A new operator has id 0, so every existing row is checked; an edited one excludes
            // its own row. The login is passed as parameter @value1.
            if (DAL.Count2<Operators>(db, "id<>" + i.ToString() + " and " + ColumnAttribute.GetFieldName("user", DAL.CurrentProvider) + "=@value1", user) > 0)
            {
                throw new DALException("Este usuário já existe");
            }

            // With no new password, an existing record keeps its stored hash, which is reloaded
            // because hash never arrives from the client.
            if (!string.IsNullOrEmpty(newPassword))
                hash = GetSHA256(newPassword);
            else if (hash == null && i > 0)
                hash = DAL.Load<Operators>(i, false)?.hash;
        }

        public void CanDelete(long id, long idOperator)
        {
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }
    }
}
