// The version this build reports.
internal static class BuildInfo
{
    /// <summary>
    /// Being a const, this text is copied into any code compiled against it.
    /// </summary>
    public const string AppVersion = "2.0.2";
}
