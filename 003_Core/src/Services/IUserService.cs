/*
 * Declares user account operations: authentication, lookup by name or id, listing, creation,
 * deletion and three kinds of update.
 */
using System.Collections.Generic;
using Common.Annotations;
using Core.Config;

namespace Core.Services
{
	public interface IUserService
	{
		/// <summary>
		/// May return null, as the annotation states; the two lookups below carry the same
		/// annotation.
		/// </summary>
		[CanBeNull]
		IUserInfo Authenticate(string username, string password);

		[CanBeNull]
		IUserInfo FindUser(string name);

		[CanBeNull]
		IUserInfo GetUser(int id);

		IReadOnlyList<(int ID, string Name, UserRole Role, bool IsBlocked)> GetUsers();

		IUserInfo CreateUser(string userName, string password, UserRole role);

		bool DeleteUser(int id);

		/// <summary>
		/// Each update reports success as a bool and gives back a user through the out parameter.
		/// </summary>
		bool UpdateCredentials(int id, UserCredentials credentials, out IUserInfo updatedUser);
		bool UpdatePermissions(int id, PermissionsInfo permissions, out IUserInfo updatedUser);
		bool UpdateAccess(int id, bool isBlocked, out IUserInfo updatedUser);
	}
}
