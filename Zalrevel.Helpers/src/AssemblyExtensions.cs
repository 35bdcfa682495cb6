using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalrevel.Helpers
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The types of the assembly that carry TAttribute, each with its attribute.
        /// </summary>
        public static IEnumerable<(TAttribute Attribute, Type Type)> GetTypesWithAttribute<TAttribute>(this Assembly assembly) where TAttribute : Attribute
            => assembly.GetTypes()
                .Select(type => (Attribute: type.GetCustomAttribute<TAttribute>(), Type: type))
                .Where(pair => pair.Attribute != null);
    }
}
