/*
 * Holds two data shapes. ReaderToDelete pairs a device id with a reader number and a model.
 * PrinterInfo is a stored printer row with name, host and port, and uses the name as its TAG.
 */
namespace BrileDex.iDSecure.Access;

using BrileDex.Core;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

public class ReaderToDelete
{
    public long devId { get; set; }

    public long reader { get; set; }

    public string model { get; set; }
}

public class PrinterInfo : DALobject
{
    [Column()]
    public long? id { get; set; }

    [Column()]
    public string name { get; set; }

    [Column()]
    public string host { get; set; }

    [Column()]
    public string port { get; set; }

    public override string TAG { get { return this.name; } }
}
