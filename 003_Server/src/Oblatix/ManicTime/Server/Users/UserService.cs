using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Server.Services.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Users {
	public partial class UserService : IUserService {
		private readonly IUserDatabase _userDatabase;
		private readonly ServerRoleDatabase _serverRoleDatabase;
		private readonly TeamDatabase _teamDatabase;
		private readonly LeaveService _leaveService;
		private readonly LeaveTypeDatabase _leaveTypeDatabase;
		private readonly IWindowsUserFinder _windowsUserFinder;
		private readonly ITimelineService _timelineService;
		private readonly PasswordHasher _passwordHasher;
		private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly ILogger<UserService> _logger;
		private readonly TokenGenerator _tokenGenerator;
		private readonly IUserContextScopeFactory _userContextScopeFactory;
		private readonly IMultitenancySettings _multitenancySettings;
		private readonly NotificationService _notificationService;
		private readonly TagCombinationListDatabase _tagCombinationListDatabase;
		private readonly AnnualLeaveDatabase _annualLeaveDatabase;
		private readonly LicenseResolver _licenseReader;
		private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

		public bool CanEditUsers => true;

		public UserService(
			IUserDatabase userDatabase,
			ServerRoleDatabase serverRoleDatabase,
			TeamDatabase teamDatabase,
			LeaveService leaveService,
			LeaveTypeDatabase leaveTypeDatabase,
			IWindowsUserFinder windowsUserFinder,
			ITimelineService timelineService,
			PasswordHasher passwordHasher,
			ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
			GlobalAppSettings globalAppSettings,
			ILogger<UserService> logger,
			TokenGenerator tokenGenerator,
			IUserContextScopeFactory userContextScopeFactory,
			IMultitenancySettings multitenancySettings,
			NotificationService notificationService,
			IServiceProvider serviceProvider,
			TagCombinationListDatabase tagCombinationListDatabase,
			AnnualLeaveDatabase annualLeaveDatabase) {
			_userDatabase = userDatabase;
			_serverRoleDatabase = serverRoleDatabase;
			_teamDatabase = teamDatabase;
			_leaveService = leaveService;
			_leaveTypeDatabase = leaveTypeDatabase;
			_windowsUserFinder = windowsUserFinder;
			_timelineService = timelineService;
			_passwordHasher = passwordHasher;
			_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
			_globalAppSettings = globalAppSettings;
			_logger = logger;
			_tokenGenerator = tokenGenerator;
			_userContextScopeFactory = userContextScopeFactory;
			_multitenancySettings = multitenancySettings;
			_notificationService = notificationService;
			_tagCombinationListDatabase = tagCombinationListDatabase;
			_annualLeaveDatabase = annualLeaveDatabase;
			_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
		}

		public async Task DeleteAsync(int userId, CancellationToken cancellationToken) {
			var user = await _userDatabase.GetAsync(userId, cancellationToken);
			var teamOwner = await _teamDatabase.FirstOrDefaultOwnerAsync(userId, cancellationToken);
			// A team owner cannot be deleted; ownership has to move to someone else first.
			if (teamOwner != null && teamOwner.Id == userId)
				throw new ApiException($"User is owner for team \"{teamOwner.Name}\". Operation not allowed!");
			// Dependent records are removed before the user row itself, and the user is loaded
			// first so the username is still available for the removal mail.
			await _annualLeaveDatabase.DeleteUserItemsAsync(userId, cancellationToken);
			await _serverRoleDatabase.DeleteForUserAsync(userId, cancellationToken);
			await _tagCombinationListDatabase.DeleteForUserAsync(userId, cancellationToken);
			await _teamDatabase.RemoveUserFromTeamsAsync(userId, cancellationToken);
			await _userDatabase.DeleteAsync(userId, cancellationToken);
			await _notificationService.EnqueueMailUserRemovedAsync("", user.Username, cancellationToken);
		}

		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken) {
			await _teamDatabase.RemoveDeletedUsersFromTeamsAsync(cancellationToken);
		}

		[SupportedOSPlatform("windows")]
		public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken) {
			var windowsUsers = await _windowsUserFinder.GetUsersAsync(cancellationToken);
			var userList = users.ToList();

			var names = new Dictionary<int, string?>();
			var usernames = new Dictionary<int, string>();

			var notFoundUsers = new List<(ServerUser User, string ErrorMessage)>();

			foreach (var user in userList) {
				void AddNotFoundUser(string notFoundMessage) {
					var errorMessage = $"Failed to update name from Active Directory for {user.Username}. {notFoundMessage}";
					_logger.LogError(errorMessage);
					notFoundUsers.Add(new(user, errorMessage));
				}

				// SingleOrDefault throws if the directory returns more than one account whose
				// username matches ignoring case.
				var adUser = windowsUsers.SingleOrDefault(x => string.Equals(x.Username, user.Username, StringComparison.OrdinalIgnoreCase));
				if (adUser is null) {
					AddNotFoundUser("User not found in Active Directory.");
					continue;
				}

				if (string.IsNullOrWhiteSpace(adUser.Name)) {
					AddNotFoundUser("User's name is empty in Active Directory.");
					continue;
				}

				// A name that already matches needs no write, but the user is still marked as
				// sourced from Windows; that flag change is made on the passed object only and is
				// not sent to the database here.
				if (adUser.Name == user.Name) {
					user.NameSource = UserNameSource.WindowsUser;
					continue;
				}

				// Both the name and the directory's spelling of the username are stored, so a case
				// difference in the username is also brought in line with the directory.
				names.Add(user.Id, adUser.Name);
				usernames.Add(user.Id, adUser.Username);
			}

			await _userDatabase.UpdateNamesAsync(names, cancellationToken);
			await _userDatabase.UpdateUsernamesAsync(usernames, cancellationToken);

			// Notifications are sent only after both database updates, and each is retried without
			// limit, so a failing notification service holds this call until cancellation.
			foreach (var (user, errorMessage) in notFoundUsers)
				await TaskComplete.RetryAsync(
					ErrorPolicy.RetryIndefinitely,
					() => _notificationService.EnqueueCantUpdateUserNameNotificationAsync(user, errorMessage, cancellationToken),
					_logger,
					cancellationToken: cancellationToken);
		}

		[SupportedOSPlatform("windows")]
		public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken) {
			var windowsUsers = await _windowsUserFinder.GetUsersAsync(cancellationToken);

			foreach (var windowsUser in windowsUsers) {
				// Only two rows are requested because the question is merely whether more than one
				// user shares this username.
				var usersWithSameUsername = await _userDatabase.GetListAsync(cancellationToken, new UserFilter(username: windowsUser.Username), 0, 2);
				if (usersWithSameUsername.Length <= 1)
					continue;

				// The user whose name came from Windows is the one renamed; if none did, the first
				// returned row is renamed instead.
				var serverUser = usersWithSameUsername.FirstOrDefault(x => x.NameSource == UserNameSource.WindowsUser) ?? usersWithSameUsername[0];

				// Suffixes start at 2 and climb until a free name is found, so a taken "jdoe_2"
				// leads to "jdoe_3" and so on; the loop has no upper bound.
				var i = 2;
				while (true) {
					var newUsername = $"{windowsUser.Username}_{i}";
					var isUsernameTaken = await _userDatabase.IsUsernameTakenAsync(newUsername, cancellationToken);
					if (isUsernameTaken) {
						i++;
						continue;
					}

					await _userDatabase.UpdateUsernameAsync(serverUser.Id, newUsername, cancellationToken);
					break;
				}
			}
		}

		public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken) {
			var tasks = userSources.Select(async x => {
				var payload = await GetOrCreateUserAsync(x, cancellationToken);
				return payload;
			});
			var usersAndSettings = await TaskComplete.WhenAll(tasks);
			return usersAndSettings.Select(x => x.User).ToArray();
		}

		/// <summary>
		/// Serialises creation per username so two concurrent callers for the same user cannot both
		/// miss the lookup and both create a row; the lock covers the lookup, the licence count and
		/// the insert together.
		/// </summary>
		public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken) {
			using var lockScope = _getOrCreateUserLock.Lock(userSource.Username);
			// Deleted users are included in the lookup, so a returning deleted account is handed
			// back as-is rather than recreated, and does not count against the licence check
			// below.
			var user = await _userDatabase.GetOrNullAsync(userSource.Credentials, c => c.WithDeleted(), cancellationToken);
			if (user is not null)
				return new(user, false);

			// The licence check runs only when a new user is about to be created; existing users
			// are returned even when the count already meets or exceeds the limit.
			var count = await _userDatabase.GetCountAsync(new(), DataContext.GetCancellationToken());
			// With a licence of 10 users and 10 counted, this rejects the eleventh; the limit is
			// inclusive of the users already stored.
			if (count >= _licenseReader.UserCount)
				throw new ApiException($"The license only allows {_licenseReader.UserCount} users.");

			user = await CreateUserAsync(userSource, cancellationToken);
			return new(user, true);
		}

		public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken) {
			var user = await _userDatabase.GetOrNullAsync(userSource.Credentials, cancellationToken: cancellationToken);
			if (user is null)
				throw new ApiNotFoundException($"User {userSource.Username} not found.");
			return user;
		}

		public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken) {
			// Password rules are checked before any lookup or Azure AD call, so an invalid
			// password fails without touching the database.
			ValidatePasswordAllowed(user.Password);

			// The username may change here, and both the timeline prefix and name below are
			// derived from the updated value.
			user = await TryUpdateUsernameFromAzureAdAsync(user, cancellationToken);

			var timelinePrefix = user.TimelinePrefix;
			if (string.IsNullOrEmpty(timelinePrefix)) {
				timelinePrefix = EncodeUsernameRfc4648(user.Username);
				// If the encoded username is already used as a prefix, a random GUID replaces it,
				// so prefixes stay unique but are then no longer derived from the username.
				if (await _userDatabase.GetOrNullAsync(new(timelinePrefix: timelinePrefix), cancellationToken: cancellationToken) != null)
					timelinePrefix = Guid.NewGuid().ToString();
			}

			var timelineName = user.TimelineName;
			if (string.IsNullOrEmpty(timelineName)) {
				timelineName = user.Username;
				// Same fallback for the timeline name: an existing name with this value makes the
				// new user get a GUID.
				if (await _userDatabase.GetOrNullAsync(new(timelineName: timelineName), cancellationToken: cancellationToken) != null)
					timelineName = Guid.NewGuid().ToString();
			}

			var newUser = new ServerUser {
				Username = user.Username,
				Name = user.Name,
				NameSource = user.NameSource,
				RequireThreeFactorAuthentication = _multitenancySettings.RequireThreeFactorAuthentication,
				Rights = new Dictionary<string, bool>(user.Rights!),
				PasswordHash = user.PasswordSource == UserPasswordSource.Normal ? _passwordHasher.HashPassword(user.Password!) : null,
				TimelinePrefix = timelinePrefix,
				TimelineName = timelineName,
				TimelineSourceKeyPassphrase = user.TimelineSourceKeyPassphrase,
			};
			var createdUser = await _userDatabase.CreateAsync(newUser, cancellationToken);

			return createdUser;
		}

		public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken) {
			var serverUser = await GetAsync(user, cancellationToken);
			await _userDatabase.UnlockUserAsync(serverUser.Username, cancellationToken);
			return serverUser;
		}

		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken) {
			var serverUser = await GetAsync(user, cancellationToken);
			await _userDatabase.LockUserAsync(serverUser.Username, cancellationToken);
			return serverUser;
		}

		public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken) {
			var forUpdate = await GetAsync(manicTimeUser, cancellationToken);
			// Requesting a forgotten password also enables reset and issues a fresh token,
			// replacing any earlier one.
			forUpdate.IsForgetPasswordEnabled = true;
			forUpdate.IsResetPasswordEnabled = true;
			forUpdate.ForgetPasswordToken = _tokenGenerator.GenerateToken();
			await _userDatabase.UpdateAsync(forUpdate, cancellationToken);
			return forUpdate;
		}

		public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken) {
			var forUpdate = await GetAsync(manicTimeUser, cancellationToken);
			forUpdate.ForceResetPassword = true;
			await _userDatabase.UpdateAsync(forUpdate, cancellationToken);
			return forUpdate;
		}

		public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken) {
			var forUpdate = await GetAsync(manicTimeUser, cancellationToken);
			// The flag is saved before timeline, screenshot, leave and tag data are removed, so if
			// a later deletion fails the user is still forced to reset.
			forUpdate.ForceResetPassword = true;
			await _userDatabase.UpdateAsync(forUpdate, cancellationToken);
			await _timelineService.DeleteAllForUserAsync(forUpdate.Username, cancellationToken);
			await _screenshotsDiagnosticsService.DeleteAllForUserAsync(forUpdate, cancellationToken);
			await _annualLeaveDatabase.DeleteUserItemsAsync(forUpdate.Id, cancellationToken);
			await _tagCombinationListDatabase.DeleteForUserAsync(forUpdate.Id, cancellationToken);
			return forUpdate;
		}
	}

}
