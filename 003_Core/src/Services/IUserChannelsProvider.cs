/*
 * Declares how the channels a user may see are listed and how access by a marker hash is checked.
 */
using System.Collections.Generic;
using Common.Annotations;

namespace Core.Services
{
	public interface IUserChannelsProvider
	{
		[NotNull, ItemNotNull]
		IReadOnlyList<IChannel> GetVisibleChannelsForUser([NotNull] IUserInfo user);

		bool HasAccess([NotNull] IUserInfo user, [NotNull] string markerHash);
	}
}
