/*
 * Raw frame source for recorded video. StartSource begins reading from an optional position,
 * frames arrive through the inherited VideoStream, and events report disconnection and the end of
 * the recording.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public interface IArchiveVideoSource : IRawVideoSource
    {
        event EventHandler Disconnected;
        event EventHandler EndOfRecording;

        bool CanPlay { get; set; }

        Task StartSource(DateTimeOffset? initialPosition);

        Task SetParameters(ArchivePlayerParameters parameters, CancellationToken cancellationToken);

        bool RecordsEnded { get; }

        Task<IReadOnlyList<DateTime>> GetAvailableDatesAsync();
    }
}
