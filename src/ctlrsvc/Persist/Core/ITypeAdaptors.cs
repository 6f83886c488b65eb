/*
 * Finds the type adaptor for an attribute id; PersistStore.getTypeAdaptor forwards here.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    public interface ITypeAdaptors
    {
        ITypeAdaptor this[int attribute]
        {
            get;
        }
    }
}
