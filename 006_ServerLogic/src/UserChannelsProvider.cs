/*
 * Decides which channels a user may see. Administrators get every visible channel; any other user
 * gets only channels whose MarkerHash is listed in the user's AvailableCamsHashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Annotations;
using Core;
using Core.Services;

namespace ServerLogic
{
	class UserChannelsProvider : IUserChannelsProvider
	{
		[NotNull]
		private IChannelsProvider ChannelsProvider { get; }

		public UserChannelsProvider([NotNull] IChannelsProvider channelsProvider)
		{
			ChannelsProvider = channelsProvider ?? throw new ArgumentNullException(nameof(channelsProvider));
		}

		public IReadOnlyList<IChannel> GetVisibleChannelsForUser(IUserInfo user)
		{
			if (user == null) throw new ArgumentNullException(nameof(user));

			IEnumerable<IChannel> visibleChannels = ChannelsProvider.GetVisibleChannels();

			if (user.Role != UserRole.Administrator)
			{
				var permissions = user.Permissions;
				// The filter is deferred and runs once, in ToList below, over the permissions
				// captured here.
				visibleChannels = visibleChannels.Where(x => HasAccess(x, permissions));
			}

			return visibleChannels.ToList();
		}

		public bool HasAccess(IUserInfo user, string markerHash)
		{
			if (user == null) throw new ArgumentNullException(nameof(user));
			if (user.Role == UserRole.Administrator) return true;

			// An administrator passes before any lookup, so even an unknown hash is allowed for
			// them; for other users an unknown hash is refused.
			var channel = ChannelsProvider.FindChannelByMarkerHash(markerHash);
			if (channel == null) return false;

			return HasAccess(channel, user.Permissions);
		}

		private bool HasAccess(IChannel channel, IPermissionsInfo permissions)
		{
			return permissions.AvailableCamsHashes.Contains(channel.MarkerHash);
		}
	}
}
