using System.Reflection;

namespace Zalrevel.Ble.Helpers
{
    public static class AssemblyHelper
    {
        /// <summary>
        /// The assembly of the caller's runtime type, or of T when the caller is null.
        /// </summary>
        public static Assembly GetAssemblyOf<T>(T caller) => (caller?.GetType() ?? typeof(T)).Assembly;
    }
}
