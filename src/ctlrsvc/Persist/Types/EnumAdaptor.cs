using Ixvera.ctlrsvc.Persist.Core;

namespace Ixvera.ctlrsvc.Persist.Types
{
    /// <summary>
    /// PropertyEnumAdaptor that also tells whether a number is one of the enum's values.
    /// </summary>
    internal class EnumAdaptor<T> : PropertyEnumAdaptor<T> where T : struct
    {
        public bool IsValidIdentifier(int id)
        {
            return mEnumIntValueAsKey.ContainsKey(id.ToString());
        }
    }
}
