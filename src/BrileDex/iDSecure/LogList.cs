/*
 * Row shape holding a timestamp and authorization text, both marked with ColumnAttribute.
 */
using System;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure
{
    public class LogList{
      [ColumnAttribute]
      public DateTime dt {get;set;}
      [ColumnAttribute]
      public string authorization {get;set;}
    }
}
