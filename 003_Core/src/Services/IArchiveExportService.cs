/*
 * Exports a channel's recording between two times to a file and returns a file id. That id is then
 * used to get the file path, poll progress, cancel the export or delete the file.
 */
using Core.Messages;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services
{
    public interface IArchiveExportService
    {
        Task<string> ExportArchive(
            IChannel channel,
            DateTime start,
            DateTime end,
            CancellationToken cancellationToken);

        string GetExportedFilePath(string fileId);

        IExportProgressModel GetProgress(string fileId);

        bool CancelExport(string fileId);

        void DeleteFile(string fileId);
    }
}
