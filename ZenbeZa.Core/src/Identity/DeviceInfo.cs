namespace ZenbeZa.Core.Identity
{
    /// <summary>
    /// Device info disclosed to peers: name, OS version, app version and whether it runs unattended.
    /// </summary>
    public sealed record DeviceInfo(
        string Name,
        string OsVersion,
        string AppVersion,
        bool Unattended = false);

    /// <summary>
    /// Lets callers pass a nullable id straight from input without checking it first.
    /// </summary>
    internal static class RemoteIdFormat
    {
        /// <summary>
        /// Null never reaches RemoteId.IsValid; a null id is reported as invalid instead.
        /// </summary>
        public static bool IsValid(string? id) =>
            id is not null && RemoteId.IsValid(id);
    }
}
