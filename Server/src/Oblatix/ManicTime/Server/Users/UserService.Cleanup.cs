/*
 * Partial UserService members that check license capacity, lock a user, and clean up stale user
 * data. IsAllowedNewUserAsync and LockUserAsync each do one user-database query and decide or save
 * from it. The two public cleanup passes scan the user table: one clears expired password resets,
 * the other sends each user flagged Deleted through a chain of private helpers. Each helper clears
 * one kind of reference in the user database or global app settings, and the helpers run one after
 * another.
 */
#nullable enable
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Membership;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.NotificationMails;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<bool> IsAllowedNewUserAsync (CancellationToken cancellationToken)
		{
			// A missing license makes the lifted comparison below false, so no new user is
			// allowed. With 5 non-archived users and a license for 5, 5 < 5 is false, and a sixth
			// user is refused.
			var license = _licenseReader.GetLicense ();
			var users = await _userDatabase.GetAsync (UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait (false);
			return users.Length < license?.Users;
		}

		public async Task<ServerUser?> LockUserAsync (IUserSource user, CancellationToken cancellationToken)
		{
			using var profilerTask = Profiler.Task ( "UserService.LockUserAsync" );

			var lockUser = (ManicTimeUser)user;
			// The cast throws if the source is not a ManicTimeUser. An empty or missing secret is
			// rejected before any database access.
			if (string.IsNullOrEmpty (lockUser.LockSecret))
				throw new ArgumentException ("LockUser arguments are missing.");

			var users = await _userDatabase.GetAsync ( UserDatabaseQuery.All.WithUserTypeAndKey (lockUser.UserType, lockUser.UserKey), cancellationToken ).ConfigureAwait (false);

			// SingleOrDefault throws if the type and key pair matches more than one user. No match
			// returns null instead of saving.
			var existingUser = users.SingleOrDefault();
			if (existingUser == null)
				return null;

			// Only the encrypted form of the secret is passed to Lock and then stored.
			var lockedUser = existingUser.Lock (TripleDesCipher.Encrypt (lockUser.LockSecret!));
			return await _userDatabase.SaveAsync ( lockedUser, cancellationToken ).ConfigureAwait (false);
		}

		public async Task RemoveAllDeletedUserReferencesAsync (CancellationToken cancellationToken)
		{
			using var profilerTask = Profiler.Task ( "UserService.RemoveAllDeletedUserReferences" );

			// Marked-as-deleted users must be included explicitly, otherwise the Deleted check
			// would never see them.
			var users = await _userDatabase.GetAsync (UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait (false);
			foreach ( var user in users )
			{
				if ( user.Deleted )
					await RemoveAllUserReferences ( user, cancellationToken ).ConfigureAwait (false);
			}
		}

		public async Task RemoveAllExpiredPasswordResetsAsync (CancellationToken cancellationToken)
		{
			using var profilerTask = Profiler.Task ( "UserService.RemoveAllExpiredPasswordResetsAsync" );

			var users = await _userDatabase.GetAsync ( UserDatabaseQuery.All, cancellationToken ).ConfigureAwait (false);
			// A reset expires when it has no date or is more than one full day old by local time.
			// A reset set 30 hours ago gives 1.25 days and is removed; one set 20 hours ago stays.
			var usersWithExpiredReset = users.Where ( a => a.PasswordResetSecret != null && ( !a.PasswordResetDate.HasValue || DateTime.Now.Subtract ( a.PasswordResetDate.Value ).TotalDays > 1 ) );
			foreach ( var user in usersWithExpiredReset )
			{
				// Saves run one user at a time, so a failure stops the remaining users from being
				// processed.
				await _userDatabase.SaveAsync ( user.RemoveResetPassword(), cancellationToken ).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Awaits each cleanup step in turn. If one throws, the later steps do not run, and the
		/// earlier ones stay applied.
		/// </summary>
		private async Task RemoveAllUserReferencesAsync ( ServerUser user, CancellationToken cancellationToken )
		{
			await DeleteUserAccountCredentialsAsync ( user, cancellationToken ).ConfigureAwait (false);
			await ClearActiveDirectoryLogonAttemptsAsync ( user, cancellationToken ).ConfigureAwait (false);
			await ClearFailedLogonAttemptsAsync ( user, cancellationToken ).ConfigureAwait (false);
			await ClearAllowedLeavesAsync ( user, cancellationToken ).ConfigureAwait (false);
			await RemoveUserFromTeamsAsync ( user, cancellationToken ).ConfigureAwait (false);
			await RemoveMailNotificationSettingsAsync ( user, cancellationToken ).ConfigureAwait (false);
			await RemoveUserNotificationSettingsAsync ( user, cancellationToken ).ConfigureAwait (false);
			await _userDatabase.DeleteAllAvatarsAsync ( user, cancellationToken ).ConfigureAwait (false);
		}

		private async Task DeleteUserAccountCredentialsAsync ( IUserSource user, CancellationToken cancellationToken )
		{
			await _userDatabase.DeleteUserAccountCredentialsAsync ( user, cancellationToken ).ConfigureAwait (false);
		}

		private async Task ClearActiveDirectoryLogonAttemptsAsync(IUserSource user, CancellationToken cancellationToken)
		{
			await _userDatabase.DeleteAllActiveDirectoryOAuthUserLogonAttemptsAsync ( user, cancellationToken ).ConfigureAwait (false);
		}

		private async Task ClearFailedLogonAttemptsAsync(IUserSource user, CancellationToken cancellationToken)
		{
			await _userDatabase.DeleteAllOAuthUserLogonAttemptsAsync(user, cancellationToken).ConfigureAwait (false);
		}

		private async Task Remove(AnnualLeave[]? leaves, CancellationToken cancellationToken)
		{
			// A null result from the leave query means there is nothing to delete.
			if ( leaves == null )
				return;

			foreach (var leave in leaves)
			{
				await _userDatabase.DeleteAnnualLeaveAsync(leave, cancellationToken).ConfigureAwait(false);
			}
		}

		private async Task ClearAllowedLeavesAsync(IUserSource user, CancellationToken cancellationToken)
		{
			await Remove(await _userDatabase.GetAnnualLeavesAsync(user, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
		}

		private async Task RemoveUserFromTeamsAsync ( IUserSource user, CancellationToken cancellationToken )
		{
			// ToArray runs each team's Remove once, so the saves below all work on the same
			// modified copies.
			var removedUserFromTeams = ( await _userDatabase.GetTeamsAsync ( user, cancellationToken ).ConfigureAwait ( false ) ).Select ( a => a.Remove ( user.UserKey ) ).ToArray ();
			// Saves run concurrently. Any failure is raised by WhenAll only after all saves have
			// finished.
			await Task.WhenAll ( removedUserFromTeams.Select ( a => _userDatabase.SaveAsync ( a, cancellationToken ) ) ).ConfigureAwait ( false );
		}

		private Task RemoveMailNotificationSettingsAsync ( IUserSource user, CancellationToken cancellationToken )
		{
			// The task is returned without awaiting it, so its exceptions surface at the caller's
			// await. Only UserMail distribution targets for this key are updated.
			return _globalAppSettings.UpdateUserNotificationSettingsOfScheduleDistributionTargetAsync ( ScheduleDistributionRecipientType.UserMail, user.UserKey, cancellationToken );
		}

		private Task RemoveUserNotificationSettingsAsync ( IUserSource user, CancellationToken cancellationToken )
		{
			// The authorization passed along is chosen by the user's type through the credentials
			// manager.
			return _globalAppSettings.RemoveDistributionToUserNotificationsOfUserAsync ( user.UserKey, _userCredentialsManager.GetAuthorize(user.UserType), cancellationToken );
		}
	}
}
