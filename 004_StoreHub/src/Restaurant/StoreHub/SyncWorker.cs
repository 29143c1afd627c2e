using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public partial class SyncWorker
{
    /// <summary>
    /// Takes the cloud's copy of a device onto the local row (the id stays); returns the target.
    /// </summary>
    public static Device Copy(Device target, CloudDevice source)
    {
        target.TerminalId = source.TerminalId; target.Name = source.Name; target.Kind = source.Kind; target.Role = source.Role;
        target.Transport = source.Transport; target.Host = source.Host; target.Port = source.Port; target.CodePage = source.CodePage;
        target.Columns = source.Columns; target.ModelCode = source.ModelCode; target.Enabled = source.Enabled; target.Revision = source.Revision;
        return target;
    }
}
