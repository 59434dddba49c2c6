/*
 * Validates export task info, returning errors through an out array, and creates Mkv or native
 * export tasks from it.
 */
namespace Export
{
    public interface IExportTaskProvider
    {
        bool ValidateInfo(ExportTaskInfo exportTaskInfo, out string[] validationErrors);
        ExportTask CreateMkvExportTask(ExportTaskInfo exportTaskInfo);
        ExportTask CreateNativeExportTask(ExportTaskInfo exportTaskInfo);
    }
}
