// Stand-in for the Z.ExtensionMethods package (not served here): only the two members the
// program calls.
using System.Reflection;

namespace Z.ExtensionMethods
{
    public static class Extensions
    {
        public static T GetCustomAttribute<T>(this Assembly assembly) where T : Attribute
            => CustomAttributeExtensions.GetCustomAttribute<T>(assembly);
    }
}

public static class DirectoryInfoExtensions
{
    /// <summary>
    /// Creates the folder when it is missing; an existing one is left as it is.
    /// </summary>
    public static void EnsureDirectoryExists(this DirectoryInfo directory)
    {
        if (!directory.Exists)
            directory.Create();
    }
}
