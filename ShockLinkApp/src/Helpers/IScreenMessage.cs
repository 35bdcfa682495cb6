/*
 * Contract for anything that can display a single text message.
 */
namespace ShockLinkApp.Helpers
{
    public interface IScreenMessage
    {
        void ShowMessage(string message);
    }
}
