namespace Ixvera.ctlrsvc.Persist.Types
{
    /// <summary>
    /// Converts one attribute's values between the stored form (XML) and the client form, and
    /// validates stored values.
    /// </summary>
    public interface IAdaptor
    {
        /// <summary>
        /// True when the client sees the value as a number.
        /// </summary>
        bool IsIntegerKind { get; }
        string GetDefault(string hint = "");
        bool IsValidValue(string val);
        string FromClient(Attributes attribute, string val);
        string ToClient(string val);
        string ToClient(Attributes attribute, string val);
        int ToInteger(string val);
    }
}
