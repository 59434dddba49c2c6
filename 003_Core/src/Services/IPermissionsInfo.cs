/*
 * Read-only access rights: allowed camera hashes, archive playback and export.
 */
namespace Core.Services
{
    public interface IPermissionsInfo
    {
        string[] AvailableCamsHashes { get; }
        bool CanPlayArchive { get; }
        bool CanExport { get; }
    }
}
