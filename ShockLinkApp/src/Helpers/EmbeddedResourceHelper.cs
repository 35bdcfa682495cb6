using System.IO;
using System.Reflection;

namespace ShockLinkApp.Helpers
{
    /// <summary>
    /// Builds names for resources embedded in this assembly under its "Resources" folder, for
    /// example "AssemblyName.Resources.file.png".
    /// </summary>
    public static class EmbeddedResourceHelper
    {
        private static string AssemblyResourceFolder => $"{typeof(EmbeddedResourceHelper).Assembly.GetName().Name}.Resources";
        public static string GetEmbeddedResource(string fileName)
        {
            return $"{AssemblyResourceFolder}.{fileName}";
        }

        public static Stream GetEmbeddedResourceAsStream(string fileName)
        {
            return typeof(EmbeddedResourceHelper).GetTypeInfo().Assembly.GetManifestResourceStream($"{AssemblyResourceFolder}.{fileName}");
        }

        public static string GetSvgSource(string svgName)
        {
            return $"resource://{AssemblyResourceFolder}.{svgName}.svg";
        }
    }
}
