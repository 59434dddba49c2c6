/*
 * Exposes admin-panel user management as JSON. Every action first calls CheckSecurity, which
 * resolves the caller by identity name through IUserService and turns a missing, blocked or
 * non-admin caller into the response to return. Only then does the action read or change users.
 * Results are mapped to UserDto by ToDto, or from the tuple list in UsersList, with the role sent
 * as its integer value.
 */
using App.Models;
using Common.Annotations;
using Core.Config;
using Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Security.Principal;


namespace App.Controllers {

    /// <summary>
    /// API controller for managing users from admin panel.
    /// </summary>
    [Authorize]
    [ApiController]
    [Produces("application/json")]
    [Route("api/users")]
    public class UsersController : ControllerBase {
        private readonly IUserService _userService;

        public UsersController([NotNull] IUserService userService) {
            _userService = userService ?? throw new System.ArgumentNullException(nameof(userService));
        }

        /// <summary>
        /// Returns the list of users.
        /// </summary>
        [HttpGet]
        public IActionResult UsersList() {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            // GetUsers yields tuples of id, name, role and blocked flag in that order, mapped here
            // by position.
            return Ok(_userService.GetUsers().Select(item => new UserDto {
                Id = item.Item1,
                Name = item.Item2,
                Role = (int)item.Item3,
                IsBlocked = item.Item4
            }));
        }

        /// <summary>
        /// Checks if the user has administrative rights.
        /// </summary>
        /// <returns>Returns true if it is an administrator.</returns>
        private bool CheckSecurity(IIdentity userIdentity, out IActionResult failResult, out IUserInfo user) {
            // A caller unknown to the user service or blocked gets 401 even though it passed
            // authorization; a known, active non-admin gets 403. The found user is handed out
            // through user so actions can compare ids.
            user = _userService.FindUser(userIdentity.Name);

            if (user == null) {
                failResult = Unauthorized();
                return false;
            }

            if (user.IsBlocked) {
                failResult = Unauthorized();
                return false;
            }

            if (user.Role != UserRole.Administrator) {
                failResult = Forbid();
                return false;
            }

            failResult = null;
            return true;
        }



        /// <summary>
        /// Creates a new user account
        /// </summary>
        [HttpPost]
        public IActionResult CreateUser([FromBody] LoginModel request) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            // Whitespace-only names or passwords count as missing; this check runs only after the
            // caller proved to be an admin.
            if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password)) {
                return BadRequest();
            }

            // New accounts always get the plain User role; a null result from the service becomes
            // 400.
            var newUser = _userService.CreateUser(request.UserName, request.Password, UserRole.User);
            if (newUser == null)
                return BadRequest();

            return Ok(ToDto(newUser));
        }


        [HttpPut("{id}")]
        public IActionResult UpdateUser(Int32 id, [FromBody] LoginModel request) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            // Only the name is required; the password goes to UpdateCredentials as sent, empty or
            // null included, and the service decides how to treat that.
            if (string.IsNullOrWhiteSpace(request.UserName)) {
                return BadRequest();
            }

            if (!_userService.UpdateCredentials(id, new UserCredentials { Name = request.UserName, Password = request.Password }, out var result))
                return BadRequest();

            return Ok(ToDto(result));
        }


        [HttpDelete("{id}")]
        public IActionResult DeleteUser(Int32 id) {
            if (!CheckSecurity(User.Identity, out var failResult, out var requestingUser))
                return failResult;

            // An admin cannot delete their own account: the requester's UserID from CheckSecurity
            // is compared with the route id, giving 400.
            if (requestingUser.UserID == id)
                return BadRequest();

            // A false result from the service is reported as 404.
            if (!_userService.DeleteUser(id))
                return NotFound();

            return Ok();
        }


        [HttpGet("{id}")]
        public IActionResult GetUser(Int32 id) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            var user = _userService.GetUser(id);
            if (user == null)
                return NotFound();

            return Ok(ToDto(user));
        }



        /// <summary>
        /// Returns the currently available permissions and policies of the user.
        /// </summary>
        [HttpGet("{id}/permissions")]
        public IActionResult GetPermissions(Int32 id) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            var user = _userService.GetUser(id);
            if (user == null)
                return NotFound();

            // Returns the permissions object as stored on the user, with no DTO mapping.
            return Ok(user.Permissions);
        }


        [HttpPut("{id}/permissions")]
        public IActionResult SetPermissions(Int32 id, [FromBody] PermissionsInfo permissions) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            // A failed update is reported as 404, as if the user were missing.
            if (!_userService.UpdatePermissions(id, permissions, out var result))
                return NotFound();

            return Ok(ToDto(result));
        }


        /// <summary>
        /// Obtaining user access rights.
        /// This method requests if the user is banned.
        /// </summary>
        [HttpGet("{id}/access")]
        public IActionResult GetAccess(Int32 id) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            var user = _userService.GetUser(id);
            if (user == null)
                return NotFound();

            // Answers with the bare blocked flag, true meaning the user is blocked.
            return Ok(user.IsBlocked);
        }


        [HttpPut("{id}/access")]
        public IActionResult SetAccess(Int32 id, [FromBody] Boolean isBlocked) {
            if (!CheckSecurity(User.Identity, out var failResult, out var _))
                return failResult;

            // The body is a bare JSON boolean, where true blocks the user; once blocked, that user
            // would fail CheckSecurity with 401.
            if (!_userService.UpdateAccess(id, isBlocked, out var result))
                return NotFound();

            return Ok(ToDto(result));
        }


        /// <summary>
        /// Role goes out as the integer value of UserRole, so clients must know its numbering.
        /// </summary>
        private static UserDto ToDto(IUserInfo user) {
            return new UserDto {
                Id = user.UserID,
                Name = user.UserName,
                Role = (int)user.Role,
                IsBlocked = user.IsBlocked
            };
        }
    }
}
