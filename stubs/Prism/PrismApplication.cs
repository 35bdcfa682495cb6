// Stand-in for Prism.Forms / Prism.Unity.Forms (PrismApplication): the application base that builds the container and navigates.
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Xamarin.Forms;

namespace Prism
{
    /// <summary>
    /// The base constructor builds the container, registers the navigation and dialog services,
    /// then runs both RegisterTypes and OnInitialized, all before a derived constructor's body
    /// runs.
    /// </summary>
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    public abstract class PrismApplicationBase : Application
    {
        protected INavigationService NavigationService { get; set; }

        protected PrismApplicationBase(IPlatformInitializer platformInitializer = null)
        {
            var container = new UnityContainer();
            var registry = new ContainerRegistry(container);
            NavigationService = new PageNavigationService(registry);
            container.RegisterInstance(NavigationService);
            container.RegisterInstance<IPageDialogService>(new PageDialogService());
            platformInitializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer platformInitializer = null) : base(platformInitializer) { }
    }
}
