/*
 * Creates video muxers asynchronously, either live or archive, the archive kind starting at a
 * given speed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services
{
	public interface IVideoMuxersFactory
	{
		Task<IVideoMuxer> CreateAsync(CancellationToken cancellationToken);

		Task<IVideoMuxer> CreateArchiveAsync(double initialSpeed, CancellationToken cancellationToken);
	}
}
