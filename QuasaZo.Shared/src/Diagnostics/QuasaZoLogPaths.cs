using System.IO;

namespace QuasaZo.Shared.Diagnostics;

/// <summary>
/// Keeps runtime logs beneath the installed service directory. ProgramData is created with
/// broader ACLs and Windows retains detached .update directories there after in-place replacement.
/// </summary>
public static class QuasaZoLogPaths
{
    /// <summary>
    /// serviceName does not affect the path; every service under the same content root shares one
    /// logs folder.
    /// </summary>
    public static string Resolve(string serviceName, string contentRoot)
        => Path.Combine(Path.GetFullPath(contentRoot), "logs");
}
