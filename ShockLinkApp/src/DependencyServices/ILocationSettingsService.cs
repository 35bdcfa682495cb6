/*
 * Platform hook to open location settings and check whether location is enabled.
 */
namespace ShockLinkApp.DependencyServices
{
    public interface ILocationSettingsService
    {
        void OpenLocationSettings();

        bool IsLocationEnabled();
    }
}
