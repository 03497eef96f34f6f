/*
 * Creates the update groups that read values for a session at a given priority.
 */
namespace Obtanix.DataAccess
{
    public interface IApplicationProtocolFactory
    {
        IUpdateGroup CreateUpdateGroup(ISession session, int priority, string name);
    }
}
