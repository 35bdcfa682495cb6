/*
 * Returns the assembly that defines the runtime type of the given object.
 */
using System.Reflection;

namespace Zalrevel.Ble.Helpers
{
    public static class AssemblyHelper
    {
        public static Assembly GetAssemblyOf<T>(T caller) => caller.GetType().Assembly;
    }
}
