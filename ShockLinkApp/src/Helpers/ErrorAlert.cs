/*
 * Declares an empty class that holds no state or behaviour.
 */
namespace ShockLinkApp.Helpers
{
    public class ErrorAlert
    {
    }
}
