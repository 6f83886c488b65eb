/// <summary>
/// Declares ModuleName, a string constant holding "PERSIST".
/// </summary>
struct Defines
{
    public const string ModuleName = "PERSIST";
}
