namespace WindToolsService.Common
{
    /// <summary>
    /// The service's name and version, read from its assembly.
    /// </summary>
    public class VersionInfo
    {
        public string Name { get; } = typeof(VersionInfo).Assembly.GetName().Name!;

        public string Version { get; } = typeof(VersionInfo).Assembly.GetName().Version!.ToString();
    }
}
