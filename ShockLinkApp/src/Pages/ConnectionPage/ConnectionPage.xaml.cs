/*
 * Spins the page's ActivityIndicator in a loop while the bound ConnectionPageViewModel's
 * AnimateIndicator flag is true and stops it when the flag turns false. Each new view model set as
 * binding context gets the property-change handler, and the previous one loses it.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ShockLinkApp.Pages.Base;

namespace ShockLinkApp.Pages.ConnectionPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionPage : BasePage
    {
        ConnectionPageViewModel _viewModel;
        Animation _rotation;
	
        public ConnectionPage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            
            // Detach from the old view model first so a replaced context no longer drives the
            // animation.
            if (BindingContext != _viewModel && _viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

            if (!(BindingContext is ConnectionPageViewModel vm))
                return;
            
            _rotation = new Animation (v => ActivityIndicator.Rotation = v, 0, 360);
            _viewModel = vm;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }           
        
        void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(_viewModel.AnimateIndicator))
                return;
                
            if (_viewModel.AnimateIndicator)
            {
                // Commit runs on the main thread whichever thread raised the change.
                Task.Run(async () => await Device.InvokeOnMainThreadAsync(() => 
                {
                    // Steps every 16 ms over 3000 ms from 0 to 360 degrees. The repeat callback
                    // returns true, so it loops until aborted, and each cycle's finish resets
                    // rotation to 0.
                    _rotation.Commit(this, "rotate", 16, 3000, Easing.Linear, (v, c) => ActivityIndicator.Rotation = 0, () => true);
                }));
                return;
            }
            
            // Uses the same "rotate" handle as the commit above.
            AnimationExtensions.AbortAnimation(this, "rotate");
        }
    }
}
