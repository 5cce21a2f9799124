/*
 * Resets a user's password, either after checking a reset secret or without one, and renames
 * visible users whose usernames collide when case is ignored. Both reset paths look up the single
 * user with the given type and key, hash the new password, encrypt the token and cookie secret
 * with TripleDesCipher, and save the updated user, returning the saved record. The rename pass
 * keeps one user per name and gives the others "_old" suffixes.
 */
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var profilerTask = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordAsync));

			// All four values must be non-empty, otherwise an ArgumentException is thrown before
			// the database is touched.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				throw new ArgumentException("ResetPassword arguments are missing.");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			// SingleOrDefault gives null when no user matches and throws if the query returns more
			// than one.
			var user = users.SingleOrDefault();

			// The stored secret is decrypted before comparing; a missing stored secret or a
			// mismatch returns null exactly like an unknown user, and nothing is saved.
			if (user is not null && user.PasswordResetSecret is not null && ResetSecretsMatch(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
			{
				var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
				var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
				var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
				var update = user.ResetPassword(passwordHash, token, cookieSecret);
				return await _userDatabase.SaveAsync(update, cancellationToken).ConfigureAwait(false);
			}

			return null;
		}

		/// <summary>
		/// Null matches only null; otherwise FixedTimeEquals compares the UTF-8 bytes so the time
		/// taken does not depend on how many leading bytes agree.
		/// </summary>
		private static bool ResetSecretsMatch(string? stored, string? supplied)
		{
			if (stored is null || supplied is null)
				return stored == supplied;

			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(supplied));
		}

		/// <summary>
		/// Skips the reset secret check entirely, so only the password, token and cookie secret are
		/// required.
		/// </summary>
		public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var profilerTask = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordHardAsync));

			if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				throw new ArgumentException("ResetPasswordHard arguments are missing.");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();

			if (user == null)
				return null;

			var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
			var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
			var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
			var update = user.ResetPasswordHard(passwordHash, token, cookieSecret);
			return await _userDatabase.SaveAsync(update, cancellationToken).ConfigureAwait(false);
		}

		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using var profilerTask = Profiler.Task(nameof(UserService) + "." + nameof(RenameDuplicateUsernames));

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			// Hidden users are ignored, and grouping is case-insensitive, so "Ann" and "ann" count
			// as the same username.
			var groups = users.Where(user => user.Visible).GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.ToArray());
			var duplicates = groups.Where(kv => kv.Value.Length > 1);

			foreach (var group in duplicates)
			{
				// Under Windows authentication the matching Windows account decides who keeps the
				// name; otherwise, or when no user matches it, the group's first user keeps it.
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
					? _windowsUserFinder.Find(group.Key)
					: null;
				var activeUser =
					windowsUser != null
					? group.Value.SingleOrDefault(user => user.GetWindowsUser() == windowsUser) ?? group.Value.First()
					: group.Value.First();
				var counter = 0;

				foreach (var user in group.Value.Where(user => user != activeUser))
				{
					// Suffixes run "_old", "_old1", "_old2"; for example, three users named "ann"
					// leave one kept, one "ann_old" and one "ann_old1".
					var newUsername = user.Username + "_old" + (counter == 0 ? "" : counter.ToString());

					await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
					counter++;

					ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
				}
			}
		}
	}
}
