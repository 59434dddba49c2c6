/*
 * Role and equality helpers: an admin test on a claims principal, and a comparer that treats
 * servers as equal when their hosts match ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Core;
using Core.Services;

namespace App.Helpers {
    public static class SecurityChecker {
        public static bool IsAdmin(ClaimsPrincipal user) {
            return user != null && user.IsInRole(UserRole.Administrator.ToString());
        }
    }

    /// <summary>
    /// Servers are the same when their hosts are.
    /// </summary>
    public class HostEqualityComparer : IEqualityComparer<IServerInfo> {
        public bool Equals(IServerInfo x, IServerInfo y) {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return string.Equals(x.ServerHost, y.ServerHost, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(IServerInfo obj) {
            // Hashes with the same case-insensitive rule as Equals; a null host hashes like an
            // empty one.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ServerHost ?? "");
        }
    }
}
