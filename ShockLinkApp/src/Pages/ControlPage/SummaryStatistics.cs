/*
 * Builds a three-line summary view in code; each label binds by property name to the view model it
 * inherits as binding context.
 */
using Xamarin.Forms;

namespace ShockLinkApp.Pages.ControlPage
{
    /// <summary>
    /// The session's shocks, last energy and link status, read from the page's view model.
    /// </summary>
    public class SummaryStatistics : ContentView
    {
        public SummaryStatistics()
        {
            var shocks = new Label();
            // The path is a plain property name, so it resolves against whatever BindingContext
            // the view inherits; {0} receives the property's value.
            shocks.SetBinding(Label.TextProperty, nameof(ControlPageViewModel.ShockDelivered), stringFormat: "SHOCKS: {0}");
            var energy = new Label();
            energy.SetBinding(Label.TextProperty, nameof(ControlPageViewModel.EnergyDelivered), stringFormat: "LAST SHOCK: {0} J");
            var linkStatus = new Label();
            linkStatus.SetBinding(Label.TextProperty, nameof(ControlPageViewModel.LinkStatusSignal), stringFormat: "LINK STATUS: {0}");
            // Stacked top to bottom: shocks, energy, link status.
            Content = new StackLayout { Children = { shocks, energy, linkStatus } };
        }
    }
}
