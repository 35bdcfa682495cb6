// Stand-in for Microsoft.AppCenter (AppCenter, Analytics, Crashes): an analytics and crash-report service that writes what it is given to the console.
using System;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Console.WriteLine($"AppCenter: started with {string.Join(", ", services.Select(service => service.Name))}");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
            Console.WriteLine($"AppCenter: error {exception.GetType().Name}: {exception.Message}");
        }
    }
}
