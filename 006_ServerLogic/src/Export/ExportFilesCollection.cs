/*
 * Maps file IDs to exported file paths so a file can be fetched by ID later, and removes exported
 * files after about five minutes. A timer checks every minute. Entries whose file has disappeared
 * are dropped, and entries older than the lifetime have their file deleted and are then dropped.
 * One lock guards the map for both the timer callback and the public methods. Disposing stops the
 * timer and deletes every file still listed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Core;
using Export;

namespace ServerLogic.Export
{
    internal class ExportFilesCollection : IDisposable
    {
        private static readonly TimeSpan ExportFileLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan LifetimeTick = TimeSpan.FromMinutes(1);
        
        private readonly Timer _lifeTimeTickTimer;
        /// <summary>
        /// Keyed by file ID; each value records when the entry was added, in local time, and where
        /// the file lives.
        /// </summary>
        private readonly Dictionary<string, (DateTime CreatedTime, string FilePath)> _files;

        private object _filesLocker = new object();
        

        public ExportFilesCollection()
        {
            _lifeTimeTickTimer = new Timer(LifetimeTickCallback, null, LifetimeTick, LifetimeTick);
            _files = new Dictionary<string, (DateTime CreatedTime, string FilePath)>();
        }
        
        public void Add(string filePath, string fileId)
        {
            lock (_filesLocker)
            {
                // Dictionary.Add throws if the ID is already present, so each ID can be registered
                // only once.
                _files.Add(fileId, (DateTime.Now, filePath));
            }
        }

        /// <summary>
        /// Drops only the reference: the file stays on disk and the timer no longer tracks it.
        /// </summary>
        public void Remove(string fileId)
        {
            lock (_filesLocker)
            {
                if (_files.ContainsKey(fileId))
                    _files.Remove(fileId);
            }
        }

        public string Get(string fileId)
        {
            lock (_filesLocker)
            {
                if (_files.ContainsKey(fileId))
                    return _files[fileId].FilePath;
            }

            // An unknown ID gives null.
            return null;
        }
        
        private void LifetimeTickCallback(object state)
        {
            // Removals are collected first and applied after the loop, because a Dictionary cannot
            // be changed while it is being enumerated.
            var filesToRemove = new List<(string FileId, bool DeleteFile)>();
            // One timestamp serves the whole pass. With ticks a minute apart, a file added 30
            // seconds before a tick is 4.5 minutes old four ticks later and is kept. It is 5.5
            // minutes old five ticks later and is deleted then.
            var now = DateTime.Now;

            lock (_filesLocker)
            {
                foreach (var pair in _files)
                {
                    var key = pair.Key;
                    var file = pair.Value;
                    // The try around each entry means a failing check skips only that entry, which
                    // is examined again on the next tick.
                    try
                    {
                        // Если файл был удалён сам - нечего хранить ссылку
                        if (!ExportHelper.CheckIfExists(file.FilePath))
                        {
                            filesToRemove.Add((key, false));
                            continue;
                        }
                        
                        // Если истекло время жизни - удаляем
                        if (now - file.CreatedTime > ExportFileLifetime)
                            filesToRemove.Add((key, true));
                    }
                    catch
                    { }
                }

                foreach (var (fileId, deleteFile) in filesToRemove)
                {
                    try
                    {
                        // если файл удалить не получилось - не трогаем ссылку, пробуем удалить на следующей итерации
                        if (deleteFile)
                        {
                            if (!ExportHelper.DeleteFileSilent(_files[fileId].FilePath))
                                continue;
                        }

                        // Entries whose file was already gone arrive here with deleteFile false
                        // and are only removed from the map.
                        _files.Remove(fileId);
                    }
                    catch
                    { }
                }
            }
        }

        public void Dispose()
        {
            _lifeTimeTickTimer.Dispose();
            
            lock (_filesLocker)
            {
                // Failed deletions are ignored here, and the map is cleared either way.
                foreach (var file in _files.Values)
                    ExportHelper.DeleteFileSilent(file.FilePath);

                _files.Clear();
            }
        }
    }
}
