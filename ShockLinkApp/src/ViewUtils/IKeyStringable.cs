/*
 * Contract for types that expose their key as a string.
 */
namespace ShockLinkApp.ViewUtils
{
    public interface IKeyStringable
    {
        string KeyAsString { get; }
    }
}
