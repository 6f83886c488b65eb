/*
 * Describes how values of one attribute type are checked, defaulted, converted for clients and
 * parsed as integers.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    public interface ITypeAdaptor
    {
        bool IsIntegerKind();
        string GetDefault(string hint = "");
        bool IsValidValue(string val);
        string FromClient(int attribute, string val);
        string ToClient(string val);
        string ToClient(int attribute, string val);
        int ToInteger(string strInteger);
    }
}
