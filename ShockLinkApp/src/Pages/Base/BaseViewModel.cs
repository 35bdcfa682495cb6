/*
 * Base view model for Prism pages. It keeps the navigation and dialog services passed to its
 * constructor. Its Try helpers run work and show any exception's message in an "Error" alert, so
 * the exception does not propagate to the caller.
 */
using System;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;

namespace ShockLinkApp.Pages.Base
{
    public class BaseViewModel : BindableBase, INavigationAware, INavigatedAware
    {        
        protected INavigationService NavigationService { get; }
        protected IPageDialogService PageDialogService { get; }

        public BaseViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
        {
            NavigationService = navigationService;
            PageDialogService = pageDialogService;
        }

        /// <summary>
        ///     Invoked when navigated from. For instance when changing tabs or going back
        /// </summary>
        /// <param name="parameters"></param>
        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters) { }

        /// <summary>
        /// A null action does nothing. The alert task is not awaited, so Try returns before the
        /// user dismisses the dialog.
        /// </summary>
        protected void Try(Action task)
        {
            try
            {
                task?.Invoke();
            }
            catch (Exception exc)
            {
                PageDialogService.DisplayAlertAsync("Error",exc.Message, "Ok");
            }
        }
        /// <summary>
        /// The function's return value is thrown away; only an exception it throws is acted on.
        /// </summary>
        protected void Try<T>(Func<T> task)
        {
            try
            {
                task();
            }
            catch (Exception exc)
            {
                PageDialogService.DisplayAlertAsync("Error", exc.Message, "Ok");
            }
        }
        /// <summary>
        /// The task is already running when it is passed in, and this method only observes it.
        /// Because it is async void, callers cannot wait for it to finish; TryAsync is the form
        /// that can be awaited.
        /// </summary>
        protected async void Try(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception exc)
            {
                await PageDialogService.DisplayAlertAsync("Error", exc.Message, "Ok");
            }
        }
        protected async Task TryAsync(Task task)
        {            
            try
            {
                await task;
            }
            catch (Exception exc)
            {
                await PageDialogService.DisplayAlertAsync("Error", exc.Message, "Ok");
            }
        }
    }
}
