// Stand-in for Prism.Forms (Prism.Services.IPageDialogService): alerts shown on the main page, on the main thread.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);
    }

    internal class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton) =>
            Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert(title, message, cancelButton));
    }
}
