/*
 * What the device wrappers get as their owner: the extension, through which they make themselves
 * reachable by the host.
 */
namespace SOLNOTEC.BaseClass
{
    public interface ICPLLCOwner
    {
        /// <summary>
        /// Makes the entity reachable by the host under its id.
        /// </summary>
        void addEntity(string id, object entity);
    }
}
