/*
 * Adapts the persistence core's enum-typed adaptors to int-based interfaces: each method casts the
 * incoming int to Attributes or Resources and forwards the call unchanged. TypeAdaptorsWrapper
 * looks up the per-attribute adaptor in one static ClientPersistAdaptor shared by every instance,
 * and each enum wrapper shares one static EnumAdaptor for its enum.
 */
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.ctlrsvc.Persist.Types;

namespace Ixvera.ctlrsvc.Persist
{
    #region ITypeAdaptor wrapper classes

    public class TypeAdaptorWrapper : ITypeAdaptor
    {
        readonly IAdaptor mAdaptor;

        public TypeAdaptorWrapper(IAdaptor adaptor)
        {
            mAdaptor = adaptor;
        }

        public bool IsIntegerKind()
        {
            return mAdaptor.IsIntegerKind;
        }

        public string GetDefault(string hint = "")
        {
            return mAdaptor.GetDefault(hint);
        }

        public bool IsValidValue(string val)
        {
            return mAdaptor.IsValidValue(val);
        }

        /// <summary>
        /// Casting an int to Attributes does no range check, so an undefined number is passed to
        /// the adaptor as it is.
        /// </summary>
        public string FromClient(int attribute, string val)
        {
            return mAdaptor.FromClient((Attributes)attribute, val);
        }

        public string ToClient(string val)
        {
            return mAdaptor.ToClient(val);
        }

        public string ToClient(int attribute, string val)
        {
            return mAdaptor.ToClient((Attributes)attribute, val);
        }

        public int ToInteger(string strInteger)
        {
            return mAdaptor.ToInteger(strInteger);
        }
    }

    public class TypeAdaptorsWrapper : ITypeAdaptors
    {
        private static readonly ClientPersistAdaptor mClientPersistAdaptor = new ClientPersistAdaptor();

        #region ITypeAdaptors implementation

        /// <summary>
        /// Each access builds a new wrapper around the adaptor that the shared ClientPersistAdaptor
        /// returns for that attribute, so two reads of the same index give distinct wrapper
        /// objects.
        /// </summary>
        public ITypeAdaptor this[int attribute] 
        {
            get
            {
                return new TypeAdaptorWrapper(mClientPersistAdaptor[(Attributes)attribute]);
            }
        }

        #endregion
    }

    #endregion

    #region IEnumAdaptor wrapper classes

    public class AttributeAdaptorWrapper : IEnumAdaptor
    {
        static readonly EnumAdaptor<Attributes> mAdaptor = new EnumAdaptor<Attributes>();

        public bool IsValidIdentifier(int id)
        {
            return mAdaptor.IsValidIdentifier(id);
        }

        public bool TryGetValue(string enumString, out int val)
        {
            Attributes enumVal;

            // val is set from the adaptor's out value whether or not the lookup succeeded; only
            // the return value tells whether it names a real member.
            var retVal = mAdaptor.TryGetValue(enumString, out enumVal);
            val = (int)enumVal;

            return retVal;
        }

        public string GetLabelValue(int val)
        {
            return mAdaptor.GetLabelValue((Attributes)val);
        }
    }

    public class ResourceAdaptorWrapper : IEnumAdaptor
    {
        static readonly EnumAdaptor<Resources> mAdaptor = new EnumAdaptor<Resources>();

        public bool IsValidIdentifier(int id)
        {
            return mAdaptor.IsValidIdentifier(id);
        }

        public bool TryGetValue(string enumString, out int val)
        {
            Resources enumVal;

            // As in AttributeAdaptorWrapper, val is filled even when the lookup fails.
            var retVal = mAdaptor.TryGetValue(enumString, out enumVal);
            val = (int)enumVal;

            return retVal;
        }

        public string GetLabelValue(int val)
        {
            return mAdaptor.GetLabelValue((Resources)val);
        }
    }

    #endregion
}
