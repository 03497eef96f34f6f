namespace Obtanix.DataAccess
{
    /// <summary>
    /// A session with a device.
    /// </summary>
    public interface ISession
    {
        bool IsConnected { get; }
    }
}
