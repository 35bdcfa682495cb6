// Stand-in for Prism.Forms (Prism.Navigation): URI navigation over the Xamarin.Forms NavigationPage of the main page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism.Navigation
{
    /// <summary>
    /// Unlike Prism, one navigation service serves the whole app and moves only the main page's
    /// stack; failures come back in the result rather than as exceptions, and each arrival is
    /// logged to the console before the old and new view models are told.
    /// </summary>
    public enum NavigationMode
    {
        Back,
        New
    }

    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; }
        void Add(string key, object value);
    }

    public class NavigationParameters : INavigationParameters
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();
        internal NavigationMode Mode = NavigationMode.New;

        /// <summary>The first value added under the key, null when there is none.</summary>
        public object this[string key] => _entries.FirstOrDefault(entry => entry.Key == key).Value;

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class NavigationParametersExtensions
    {
        public static NavigationMode GetNavigationMode(this INavigationParameters parameters) =>
            parameters is NavigationParameters navigationParameters ? navigationParameters.Mode : NavigationMode.New;
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);
        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware
    {
    }

    public interface INavigationResult
    {
        bool Success { get; }
        Exception Exception { get; }
    }

    internal class NavigationResult : INavigationResult
    {
        public NavigationResult(Exception exception = null)
        {
            Exception = exception;
        }

        public bool Success => Exception == null;
        public Exception Exception { get; }
    }

    public interface INavigationService
    {
        Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null);
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null);
    }

    /// <summary>
    /// One service for the whole app: relative paths start at the page on top of the main page's stack.
    /// "A/B" pushes, each leading "../" removes one page below the pushed ones, "../" alone goes back,
    /// "scheme:///A" replaces the main page (kept in a NavigationPage if it was one).
    /// </summary>
    internal class PageNavigationService : INavigationService
    {
        private readonly ContainerRegistry _registry;

        public PageNavigationService(ContainerRegistry registry)
        {
            _registry = registry;
        }

        private static Page MainPage
        {
            get => Application.Current.MainPage;
            set => Application.Current.MainPage = value;
        }

        private static Page Top(Page page) => page is NavigationPage navigationPage ? navigationPage.CurrentPage : page;

        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null)
        {
            try
            {
                var from = Top(MainPage);
                if (MainPage.Navigation.NavigationStack.Count < 2)
                    throw new InvalidOperationException("There is no page to go back to");
                await MainPage.Navigation.PopAsync(false);
                return Arrived("GoBack", from, parameters, NavigationMode.Back);
            }
            catch (Exception exception)
            {
                return Failed("GoBack", exception);
            }
        }

        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null)
        {
            try
            {
                var absolute = name.Contains(":/");
                // Only names containing ":/" count as absolute here, so "/A" pushes A as a
                // relative path where Prism would reset the stack; query strings are not parsed,
                // so "A?x=1" asks for a page registered under exactly that name.
                var segments = name.Substring(name.IndexOf(":/") + 1).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var pops = segments.TakeWhile(segment => segment == "..").Count();
                segments.RemoveRange(0, pops);
                if (segments.Count == 0)
                    return await GoBackAsync(parameters);
                var wrap = segments[0] == nameof(NavigationPage);
                if (wrap)
                    segments.RemoveAt(0);
                var pages = segments.Select(_registry.CreatePage).ToList();
                var from = MainPage == null ? null : Top(MainPage);
                if (absolute || MainPage == null)
                {
                    // Unlike Prism, the new root is wrapped whenever the old main page was a
                    // NavigationPage, even if the URI does not name one.
                    MainPage = wrap || MainPage is NavigationPage ? new NavigationPage(pages[0]) : pages[0];
                    pages.RemoveAt(0);
                    pops = 0;
                }
                var navigation = MainPage.Navigation;
                foreach (var page in pages)
                    await navigation.PushAsync(page, false);
                var below = navigation.NavigationStack.Count - pages.Count;
                foreach (var page in navigation.NavigationStack.Skip(Math.Max(0, below - pops)).Take(Math.Min(pops, below)).ToList())
                    navigation.RemovePage(page);
                return Arrived(name, from, parameters, NavigationMode.New);
            }
            catch (Exception exception)
            {
                return Failed(name, exception);
            }
        }

        private static INavigationResult Arrived(string uri, Page from, INavigationParameters parameters, NavigationMode mode)
        {
            var navigationParameters = parameters as NavigationParameters ?? new NavigationParameters();
            navigationParameters.Mode = mode;
            var to = Top(MainPage);
            Console.WriteLine($"Navigation: {uri} -> {to.GetType().Name}");
            (from?.BindingContext as INavigatedAware)?.OnNavigatedFrom(navigationParameters);
            (to.BindingContext as INavigatedAware)?.OnNavigatedTo(navigationParameters);
            return new NavigationResult();
        }

        private static INavigationResult Failed(string uri, Exception exception)
        {
            Console.WriteLine($"Navigation: {uri} failed: {exception.Message}");
            return new NavigationResult(exception);
        }
    }
}
