/*
 * Handles the unlock flow for locked users of type "ManicTime", where a non-empty LockSecret marks
 * a user as locked. Recording a mail error and unlocking both load one user from _userDatabase,
 * check its type or stored lock secret, and save the user returned by the user's own update
 * method. Unlocking decrypts the stored lock secret and compares it with the supplied one before
 * storing a new password hash and an encrypted token and cookie secret. A separate method
 * refreshes a given user's username and display name from a Windows account lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Components;
using GlobalAppSettingsExtensions = Oblatix.ManicTime.Server.Settings.GlobalAppSettingsExtensions;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Service for getting <see cref="ServerUserOperation">user operations</see> and modifying users in user settings.
    /// </summary>
    public partial class UserService : IUserService
    {
        /// <summary>Asynchronously sets the mail error of a locked user.</summary>
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("UserService.SetMailErrorAsync");

            // SingleOrDefault gives null when no user has this id and throws if the query returns
            // more than one.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            if (user == null)
            {
                throw new ArgumentException($"User with id {userId} could not be found.");
            }

            // Only users of type "ManicTime" are checked for a lock secret, so other types are
            // rejected before any change.
            if (user.UserType != "ManicTime")
            {
                throw new InvalidOperationException("Invalid user type");
            }

            // Mail errors are recorded only for locked users, meaning those with a non-empty
            // LockSecret.
            if (string.IsNullOrEmpty(user.LockSecret))
            {
                throw new InvalidOperationException("Invalid user active status.");
            }

            // The user returned by SetMailError is what gets saved, so the reassignment is needed
            // for the change to persist.
            user = user.SetMailError(mailError);

            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Asynchronously unlocks a user.</summary>
        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("UserService.UnlockUserAsync");

            // The cast throws if the source is not a ManicTimeUser, and all four values must be
            // non-empty before any lookup happens.
            var manicTimeRequest = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeRequest.LockSecret) ||
                string.IsNullOrEmpty(manicTimeRequest.Password) ||
                string.IsNullOrEmpty(manicTimeRequest.Token) ||
                string.IsNullOrEmpty(manicTimeRequest.CookieSecret))
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }

            // The user is found by the request's user type and key rather than by id.
            var savedUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeRequest.UserType, manicTimeRequest.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
            // A missing user, a user with no stored lock secret, or a wrong secret all return null
            // instead of throwing, so callers cannot tell these cases apart.
            if (savedUser == null ||
                savedUser.LockSecret == null ||
                !LockSecretMatches(TripleDesCipher.Decrypt(savedUser.LockSecret), manicTimeRequest.LockSecret))
            {
                return null;
            }

            // Unlock receives only the password hash and the encrypted token and cookie secret,
            // never the plain values.
            var hash = _passwordHasher.HashPassword(manicTimeRequest.Password);
            var token = TripleDesCipher.Encrypt(manicTimeRequest.Token);
            var cookieSecret = TripleDesCipher.Encrypt(manicTimeRequest.CookieSecret);
            var updatedUser = savedUser.Unlock(hash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser,cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null decrypted secret gives false. Otherwise FixedTimeEquals compares the UTF-8 bytes
        /// in time that does not depend on where they differ, and strings of unequal length give
        /// false.
        /// </summary>
        private static bool LockSecretMatches(string? expected, string actual)
        {
            if (expected == null)
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
        }

        /// <summary>Asynchronously updates user from active directory.</summary>
        public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
            // The account is looked up by the security id held in UserKey only under "Windows"
            // authentication, and otherwise the method does nothing.
            var windowsUser = GlobalAppSettingsExtensions.AuthenticationType(_globalAppSettings.GetSnapshot()) == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;

            if (windowsUser != null)
            {
                // A null details result or a null Name keeps the existing display name.
                var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

                var displayName = details?.Name;
                // The save is skipped only when the display name is unknown or unchanged and the
                // username already matches. A renamed account with the same display name is still
                // saved.
                if (displayName == null || user.DisplayName == displayName)
                {
                    if (user.Username == windowsUser.Username)
                    {
                        return;
                    }
                }

                await _userDatabase.SaveAsync(user.Update(
                    windowsUser.Username,
                    displayName ?? user.DisplayName,
                    user.UserKey), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
