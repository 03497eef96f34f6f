namespace Obtanix.DataAccess
{
    /// <summary>
    /// Values read from the device together.
    /// </summary>
    public interface IUpdateGroup
    {
        void Add(IUpdateValue value, object owner);
        void Clear();

        /// <summary>
        /// Reads every value added.
        /// </summary>
        void UpdateParameters();
    }
}
