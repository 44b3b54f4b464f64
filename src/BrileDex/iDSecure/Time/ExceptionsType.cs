/*
 * A table row naming an exception type, with an identity id. TAG returns the name.
 */
using System;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Time
{
    [TableAttribute]
    public class ExceptionsType : DALobject
    {
        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public Int64? id { get; set; }

        [ColumnAttribute]
        public String name { get; set; }

        public override string TAG
        {
            get { return name; }
        }
    }
}
