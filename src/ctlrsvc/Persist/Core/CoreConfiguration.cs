/*
 * Carries the callbacks, enum and type adaptors and setup values that PersistStore copies into its
 * fields when it is constructed.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    public struct CoreConfiguration
    {
        public IPersistCoreCallbacks callbacks;
        public IEnumAdaptor resourceAdaptor;
        public IEnumAdaptor attributesAdaptor;
        public ITypeAdaptors typeAdaptors;
        public string rootnode;
        public bool CreateNewFile;
    }
}
