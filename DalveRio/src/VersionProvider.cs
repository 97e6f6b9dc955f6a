/*
 * Resolves a version string through a chain of fallbacks. It first tries the informational version
 * of the entry assembly, or of the executing assembly when there is no entry assembly. Next it
 * tries the file's product version, then the assembly version with trailing zero parts trimmed. If
 * all of these fail it returns 0.0.0.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Z.ExtensionMethods;

namespace DalveRio
{
    public sealed class VersionProvider : IVersionProvider
    {
        public string GetVersionString()
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var info = Extensions.GetCustomAttribute<AssemblyInformationalVersionAttribute>(asm);
            if (!string.IsNullOrWhiteSpace(info?.InformationalVersion))
                return info.InformationalVersion;
            // Reading the location or file version can throw; any failure falls through to the
            // assembly version.
            try
            {
                var path = asm.Location;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(path);
                    if (!string.IsNullOrWhiteSpace(versionInfo.ProductVersion))
                        return versionInfo.ProductVersion;
                }
            }
            catch { }
            var v = asm.GetName().Version;
            if (v != null)
            {
                var parts = new List<int> { v.Major, v.Minor };
                // Build and Revision are -1 when unset, so they are added only when present.
                if (v.Build >= 0) parts.Add(v.Build);
                if (v.Revision >= 0) parts.Add(v.Revision);
                for (var i = parts.Count - 1; i > 1; i--)
                    if (parts[i] == 0) parts.RemoveAt(i); else break;
                return string.Join('.', parts);
            }
            return "0.0.0";
        }
    }
}
