// Stand-in for Prism.Ioc (IContainerRegistry) over the Unity container.
using System;
using System.Collections.Generic;
using Unity;
using Xamarin.Forms;

namespace Prism.Ioc
{
    /// <summary>
    /// Unlike Prism, pages are built by Activator and keyed by type name, and only a registered
    /// view model comes from the container; otherwise BindingContext stays unset.
    /// </summary>
    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView>() where TView : Page;
        void RegisterForNavigation<TView, TViewModel>() where TView : Page;
    }

    internal class ContainerRegistry : IContainerRegistry
    {
        private readonly IUnityContainer _container;
        private readonly Dictionary<string, (Type View, Type ViewModel)> _pages = new Dictionary<string, (Type, Type)>();

        public ContainerRegistry(IUnityContainer container)
        {
            _container = container;
        }

        public void RegisterForNavigation<TView>() where TView : Page => _pages[typeof(TView).Name] = (typeof(TView), null);

        public void RegisterForNavigation<TView, TViewModel>() where TView : Page => _pages[typeof(TView).Name] = (typeof(TView), typeof(TViewModel));

        /// <summary>A new page and a new view model (built by the container) for each navigation.</summary>
        public Page CreatePage(string name)
        {
            if (!_pages.TryGetValue(name, out var entry))
                throw new KeyNotFoundException($"No page is registered for navigation as '{name}'");
            var page = (Page)Activator.CreateInstance(entry.View);
            if (entry.ViewModel != null)
                page.BindingContext = _container.Resolve(entry.ViewModel);
            return page;
        }
    }
}
