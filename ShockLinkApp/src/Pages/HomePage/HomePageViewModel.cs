/*
 * Tracks location permission for the home page and exposes two commands: one moves to the
 * connection page and one opens the app's system settings page. PromptForPermissions is the public
 * entry point. On iOS it hands straight to RequestLocationPermissionAsync on the main thread.
 * Elsewhere it checks the current status and, when that is Denied or Disabled, shows an
 * explanation alert before any system request. Both paths update PermissionStatus and
 * IsInfoTextVisible, which decide whether the settings hint is shown.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using ShockLinkApp.DependencyServices;
using ShockLinkApp.Pages.Base;

namespace ShockLinkApp.Pages.HomePage
{
    public class HomePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the latest status from a check or request; on iOS it is set to Granted without
        /// asking.
        /// </summary>
        private PermissionStatus _permissionStatus;
        public Command OpenConnectionPageCommand { get; }

        public PermissionStatus PermissionStatus
        {
            get => _permissionStatus;
            internal set => SetProperty(ref _permissionStatus, value);
        }

        private ICommand _settingsTapped;

        /// <summary>
        /// Bound to OnLabelTapped, which opens this app's page in system settings, where a refused
        /// location permission can be changed.
        /// </summary>
        public ICommand SettingsTapped
        { 
            get { return _settingsTapped; }  
            internal set { SetProperty(ref _settingsTapped, value); }
        }

        private void OnLabelTapped()
        {
            AppInfo.ShowSettingsUI();
        }

        private bool _isInfoTextVisible;

        /// <summary>
        /// Set to true whenever the status after a request is not Granted, or when the user
        /// declines the explanation alert.
        /// </summary>
        public bool IsInfoTextVisible
        {
            get => _isInfoTextVisible;
            internal set => SetProperty(ref _isInfoTextVisible, value);
        }
        public HomePageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            OpenConnectionPageCommand = new Command(NavigateToConnectionPage);
            SettingsTapped = new Command(OnLabelTapped);
        }

        private async Task RequestLocationPermissionAsync()
        {
            //iOS already asks for permission when BTLE communications will commence.
            //Xamarin permissions plugin doesn't support requesting LocationAlways anyway
            //so calling into that code on iOS with current configuration causes application to crash,
            //hence the temporary workaround is to fake the permissions result which will be (Granted)
            //at the time BLE functions will be called

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                PermissionStatus = PermissionStatus.Granted;
                return;
            }

            // The status is checked first, so the system request only happens for Denied or
            // Disabled; Restricted and Unknown are left as they are.
            var permissionStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            PermissionStatus = permissionStatus;

            switch (PermissionStatus)
            {
                case PermissionStatus.Granted:
                    IsInfoTextVisible = false;
                    break;
                case PermissionStatus.Denied:
                case PermissionStatus.Disabled:
                    permissionStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

                    PermissionStatus = permissionStatus;
                    break;

                case PermissionStatus.Restricted:
                case PermissionStatus.Unknown:
                default:
                    break;
            }

            // This also covers a refused request, so the settings hint stays visible until
            // permission is granted, and goes once it is.
            IsInfoTextVisible = PermissionStatus != PermissionStatus.Granted;

            // Device-wide location is separate from the app permission, so this check runs
            // whatever the permission outcome and opens location settings when location is
            // switched off.
            if (!DependencyService.Get<ILocationSettingsService>().IsLocationEnabled())
            {
               DependencyService.Get<ILocationSettingsService>().OpenLocationSettings();
            }

        }
        
        private async void NavigateToConnectionPage()
        {
            // The leading ../ replaces this page with ConnectionPage instead of pushing on top of
            // it.
            await NavigationService.NavigateAsync("../ConnectionPage");
        }

        public async Task PromptForPermissions()
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // The request is posted rather than awaited, so this method returns before the iOS
                // status is set.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await RequestLocationPermissionAsync();
                });
                return;
            }

            var permissionStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            PermissionStatus = permissionStatus;

            switch (PermissionStatus)
            {
                case PermissionStatus.Denied:
                case PermissionStatus.Disabled:

                    // The explanation comes before the system prompt; the result is true when the
                    // user picks Allow.
                    var answer = await App.Current.MainPage.DisplayAlert("Permission Needed", "Shocklink Application collects location data to enable Bluetooth communication to the Shocklink device" + " even when the app is closed or not in use.", "Allow", "Don't Allow");

                    if (answer)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {                          
                            // The request runs later on the main thread, so PermissionStatus may
                            // still show the checked value when this method returns.
                            await RequestLocationPermissionAsync();
                        });
                    }
                    else
                    {
                        // Declining skips the system request entirely and keeps the settings hint
                        // on screen.
                        IsInfoTextVisible = true;
                    }

                    break;

                case PermissionStatus.Granted:
                    IsInfoTextVisible = false;
                    break;
                case PermissionStatus.Unknown:
                case PermissionStatus.Restricted:
                    break;

                default:
                    // Reached only for a status value that none of the listed cases name.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
