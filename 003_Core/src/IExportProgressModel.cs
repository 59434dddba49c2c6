/*
 * Progress of one archive export: a progress value, a ready flag and a final status, plus the
 * token source that cancels the export.
 */
using System.Threading;

namespace Core
{
    public enum ExportProgressStatus
    {
        Awaiting,
        Success,
        NoRecordsError,
        Cancelled,
        UnknownError,
    }

    public interface IExportProgressModel
    {
        double Progress { get; }
        bool Ready { get; }
        ExportProgressStatus Status { get; }

        CancellationTokenSource TokenSource { get; }
    }
}
