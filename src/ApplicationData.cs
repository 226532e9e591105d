using System.Reflection;

/// <summary>
/// Name and version of the running game, as written into every log header.
/// </summary>
public static class ApplicationData
{
    private static readonly AssemblyName assemblyName = typeof(ApplicationData).Assembly.GetName();

    public static string Name => assemblyName.Name;

    public static string Version => assemblyName.Version.ToString();
}
