/*
 * Describes a user's identity, role, permissions and blocked flag; the role takes one of two
 * values.
 */
using Core.Config;

namespace Core.Services
{
	public enum UserRole
	{
		Administrator,
		User
	}

	public interface IUserInfo
	{
		int UserID { get; }
		string UserName { get; }
		UserRole Role { get; }

		IPermissionsInfo Permissions { get; }

		bool IsBlocked { get; }
	}
}
