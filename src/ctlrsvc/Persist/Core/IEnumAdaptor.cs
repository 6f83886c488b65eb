/*
 * Maps enum-style name strings to integer identifiers and back, and checks identifiers.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    public interface IEnumAdaptor
    {
        bool IsValidIdentifier(int id);
        bool TryGetValue(string enumString, out int val);
        string GetLabelValue(int val);
    }
}
