/*
 * Tracks export progress records by a generated id. Each model receives progress values through
 * IProgress, holds a cancellation source for its export and refreshes LastTimeRequested whenever
 * Progress is read. The collection runs a timer every 30 seconds that disposes and removes any
 * model not read for more than 5 seconds, so a record survives only while someone keeps polling
 * it.
 */
using Core;
using Core.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using Common.Annotations;
using Core.Logging;
using Microsoft.Extensions.Logging;

namespace ServerLogic
{
    internal class ExportProgressModel : IDisposable, IProgress<double>, IExportProgressModel
    {
        public string ID { get; }

        public bool Ready { get; set; }

        private double _currentProgress = 0;

        public ExportProgressStatus Status { get; set; }

        public CancellationTokenSource TokenSource { get; }

        public double Progress
        {
            get
            {
                // Only reading Progress keeps a model alive; reading Status or Ready does not
                // refresh the timestamp.
                LastTimeRequested = DateTime.Now;
                return _currentProgress;
            }
            private set => _currentProgress = value;
        }

        public DateTime LastTimeRequested { get; private set; }

        public ExportProgressModel(string id)
        {
            ID = id;
            TokenSource = new CancellationTokenSource();
            LastTimeRequested = DateTime.Now;
            Status = ExportProgressStatus.Awaiting;
        }

        bool _isDisposed = false;
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            // A value of -1 marks a disposed model for any later reader, and Report stops updating
            // it after this point.
            Progress = -1;
            TokenSource?.Cancel();
            TokenSource?.Dispose();
        }

        public void Report(double value)
        {
            if (!_isDisposed)
            {
                this.Progress = value;
            }
        }
    }

    internal class ExportProgressCollection : IDisposable
    {
        private Timer _lifetimeCheckTimer;

        private ConcurrentDictionary<string, ExportProgressModel> _exportProgressModels =
            new ConcurrentDictionary<string, ExportProgressModel>();

        private readonly TimeSpan MaxModelLifetime = TimeSpan.FromSeconds(5);

        public ExportProgressCollection()
        {
            // The first check runs after 30 s and then every 30 s. A model that is never read
            // therefore lives from just over 5 s to about 35 s.
            _lifetimeCheckTimer = new Timer(
                CheckLifetimes,
                null,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30));
        }

        private void CheckLifetimes(object state)
        {
            foreach (var model in GetExpiredProgressModels())
            {
                model.Dispose();
                _exportProgressModels.TryRemove(model.ID, out _);
            }
        }

        /// <summary>
        /// Returns created progressModel
        /// </summary>
        /// <returns></returns>
        [CanBeNull]
        public ExportProgressModel CreateProgress()
        {
            // The "N" format gives 32 hex digits with no hyphens. TryAdd fails only on a duplicate
            // key, and then null is returned.
            var newId = Guid.NewGuid().ToString("N");
            var newModel = new ExportProgressModel(newId);
            if (_exportProgressModels.TryAdd(newId, newModel))
                return newModel;

            return null;
        }

        public IExportProgressModel GetProgress(string id)
        {
            // One lookup, so a key removed meanwhile gives null.
            if (_exportProgressModels.TryGetValue(id, out var model))
            {
                return model;
            }

            return null;
        }

        public void DeleteProgress(string id)
        {
            if (_exportProgressModels.TryRemove(id, out var model))
            {
                model.Dispose();
            }
        }

        public IEnumerable<ExportProgressModel> GetExpiredProgressModels()
        {
            // The query is lazy over the concurrent dictionary, and the comparison is strict. A
            // model last read 6 s ago is expired; one read exactly 5 s ago is not.
            return _exportProgressModels.Where(x => DateTime.Now - x.Value.LastTimeRequested > MaxModelLifetime).Select(x => x.Value);
        }

        public void Dispose()
        {
            _lifetimeCheckTimer.Dispose();
            foreach (var model in _exportProgressModels)
            {
                model.Value.Dispose();
            }
        }
    }
}
