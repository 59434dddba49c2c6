/*
 * Keeps the user list in memory, loaded once from configuration, and writes the whole list back
 * through the config provider after each change. Every read and write takes _syncRoot, and every
 * change saves a snapshot array taken under that lock. Passwords are stored only as a hash and
 * salt from the injected hasher, which also checks them at login. Lookups return null and updates
 * return false when no user matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Annotations;
using Core.Config;
using Core.Services;

namespace ServerLogic
{
	class UserService : IUserService
	{
		[NotNull]
		private IConfigProvider ConfigProvider { get; }

		[NotNull]
		private IHasher Hasher { get; }

		private readonly List<UserInfo> _users;

		private readonly object _syncRoot = new object();

		public UserService(
			[NotNull] IConfigProvider configProvider,
			[NotNull] IHasher hasher
			)
		{
			ConfigProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
			Hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));

			var config = ConfigProvider.GetConfig();
			// Copied into a new list, so adding and removing users changes only this list until
			// SaveInternal writes it back.
			_users = config.Users.ToList();
		}

		public IUserInfo Authenticate(string username, string password)
		{
			lock (_syncRoot)
			{
				// A missing user and a wrong password both give null; the caller cannot tell them
				// apart.
				var user = _users.FirstOrDefault(u => u.UserName == username);
				if (user != null)
				{
					if(Hasher.Validate(password, user.PasswordSalt, user.PasswordHash))
						return user;
				}
			}
			return null;
		}

		public IUserInfo FindUser(string name)
		{
			lock (_syncRoot)
			{
				return _users.FirstOrDefault(u => u.UserName == name);
			}
		}

		public IUserInfo GetUser(int id)
		{
			lock (_syncRoot)
			{
				return _users.FirstOrDefault(u => u.UserID == id);
			}
		}

		public IReadOnlyList<(int ID, string Name, UserRole Role, bool IsBlocked)> GetUsers()
		{
			lock (_syncRoot)
			{
				return _users.Select(u => (u.UserID, u.UserName, u.Role, u.IsBlocked)).ToArray();
			}
		}

		public IUserInfo CreateUser(string userName, string password, UserRole role)
		{
			UserInfo newUser;
			IReadOnlyList<UserInfo> users;

			lock (_syncRoot)
			{
				// A duplicate name is refused with null, and nothing is saved.
				if (_users.Any(u => u.UserName == userName))
					return null;

				// The new id is one above the highest existing id: ids 1 and 3 give 4, and an
				// empty list gives 1.
				var id = FindFreeId();

				Hasher.Create(password, out var passwordHash, out var salt);

				newUser = new UserInfo
				{
					UserID = id,
					UserName = userName,
					Role = role,
					PasswordHash = passwordHash,
					PasswordSalt = salt,
					Permissions = new PermissionsInfo(),
					IsBlocked = false
				};

				_users.Add(newUser);
				users = _users.ToArray();
				// Saved under the lock, so concurrent saves land in the order of the changes.
				SaveInternal(users);
			}

			return newUser;
		}

		public bool DeleteUser(int id)
		{
			IReadOnlyList<UserInfo> users;
			lock (_syncRoot)
			{
				var user = _users.FirstOrDefault(u => u.UserID == id);
				if (user == null)
					return false;

				_users.Remove(user);
				users = _users.ToArray();
				SaveInternal(users);
			}

			return true;
		}

		public bool UpdatePermissions(int id, PermissionsInfo permissions, out IUserInfo updatedUser)
		{
			return UpdateInternal(id, user => { user.Permissions = permissions; }, out updatedUser);
		}

		public bool UpdateCredentials(int id, UserCredentials credentials, out IUserInfo updatedUser)
		{
			lock (_syncRoot)
			{
				// A name another user has is refused, as CreateUser refuses it.
				if (_users.Any(u => u.UserName == credentials.Name && u.UserID != id))
				{
					updatedUser = null;
					return false;
				}

				// UpdateInternal takes _syncRoot again. The lock is reentrant on the same thread,
				// so the name check and the update happen as one step.
				return UpdateInternal(id, user =>
				{
					// Blank or whitespace fields leave that value unchanged.
					if (!string.IsNullOrWhiteSpace(credentials.Name))
						user.UserName = credentials.Name;
					if (!string.IsNullOrWhiteSpace(credentials.Password))
					{
						Hasher.Create(credentials.Password, out var passwordHash, out var salt);
						user.PasswordHash = passwordHash;
						user.PasswordSalt = salt;
					}
				}, out updatedUser);
			}
		}

		public bool UpdateAccess(int id, bool isBlocked, out IUserInfo updatedUser)
		{
			return UpdateInternal(id, (user) => { user.IsBlocked = isBlocked; }, out updatedUser);
		}

		private bool UpdateInternal(int id, Action<UserInfo> update, out IUserInfo updatedUser)
		{
			IReadOnlyList<UserInfo> users;
			lock (_syncRoot)
			{
				var index = _users.FindIndex(u => u.UserID == id);
				if (index < 0)
				{
					updatedUser = null;
					return false;
				}

				// The action changes the stored user in place before the snapshot is taken, so the
				// saved list carries the change.
				update.Invoke(_users[index]);
				updatedUser = _users[index];
				users = _users.ToArray();
				SaveInternal(users);
			}

			return true;
		}

		private void SaveInternal(IReadOnlyList<UserInfo> users)
		{
			ConfigProvider.Update(cfg => { cfg.Users = users; });
		}

		private int FindFreeId()
		{
			// Deleting the highest id frees it: with ids 1, 2 and 3, deleting 3 makes the next new
			// user 3 again.
			return _users.Select(u => u.UserID).DefaultIfEmpty(0).Max() + 1;
		}
	}
}
