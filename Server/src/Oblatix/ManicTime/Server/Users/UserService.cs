/*
 * Keeps server user records in step with related data and with the Windows directory. Deleting a
 * user first refuses team owners, then clears the user's dependent records and the user row, then
 * queues a removal mail. The directory sync copies changed names onto server users and raises
 * notifications for users it cannot match. The duplicate pass renames one of several server users
 * sharing a directory username by adding a numeric suffix. All work goes through the injected
 * databases, and the constructor resolves some collaborators from the service provider.
 */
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
using Oblatix.ManicTime.Shared.Membership;
using Oblatix.ManicTime.Shared.Multitenancy;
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
			_settingsAdministration = serviceProvider.GetRequiredService<SettingsAdministration>();
			_userCredentialsManager = serviceProvider.GetRequiredService<UserCredentialsManager>();
		}

		public async Task DeleteAsync(int userId, CancellationToken cancellationToken) {
			// Loaded before anything is deleted so the username is still available for the mail at
			// the end.
			var user = await _userDatabase.GetAsync(userId, cancellationToken);
			var teamOwner = await _teamDatabase.FirstOrDefaultOwnerAsync(userId, cancellationToken);
			// Checked before any delete, so a refused call leaves every record untouched.
			if (teamOwner != null && teamOwner.Id == userId)
				throw new ApiException($"User is owner for team \"{teamOwner.Name}\". Operation not allowed!");
			// Dependent records go first and the user row last, so no step deletes the row while
			// other records still refer to it.
			await _annualLeaveDatabase.DeleteUserItemsAsync(userId, cancellationToken);
			await _serverRoleDatabase.DeleteForUserAsync(userId, cancellationToken);
			await _tagCombinationListDatabase.DeleteForUserAsync(userId, cancellationToken);
			await _teamDatabase.RemoveUserFromTeamsAsync(userId, cancellationToken);
			await _userDatabase.DeleteAsync(userId, cancellationToken);
			await _notificationService.EnqueueMailUserRemovedAsync("", user.Username, cancellationToken);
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

				// Matching ignores case. SingleOrDefault throws if two directory entries differ
				// only by case, which aborts the whole batch before any database write.
				var adUser = windowsUsers.SingleOrDefault(x => string.Equals(x.Username, user.Username, StringComparison.OrdinalIgnoreCase));
				if (adUser is null) {
					AddNotFoundUser("User not found in Active Directory.");
					continue;
				}

				// Users without a match or with a blank directory name are logged and collected,
				// and they are left out of both update maps.
				if (string.IsNullOrWhiteSpace(adUser.Name)) {
					AddNotFoundUser("User's name is empty in Active Directory.");
					continue;
				}

				// An identical name only marks the in-memory object as directory-sourced. No
				// database write is queued for that user.
				if (adUser.Name == user.Name) {
					user.NameSource = UserNameSource.WindowsUser;
					continue;
				}

				// The directory spelling of the username is stored with the name, so a case-only
				// difference such as "JDoe" against "jdoe" is carried over. Add throws if the same
				// user id appears twice in the input.
				names.Add(user.Id, adUser.Name);
				usernames.Add(user.Id, adUser.Username);
			}

			// Both updates run even when the maps are empty. Names are written before usernames.
			await _userDatabase.UpdateNamesAsync(names, cancellationToken);
			await _userDatabase.UpdateUsernamesAsync(usernames, cancellationToken);

			// Notifications are sent one at a time after the database writes. Each is retried
			// without limit until it succeeds or the token is cancelled.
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
				// Fetching at most two rows from offset 0 is enough to tell whether the username
				// is shared.
				var usersWithSameUsername = await _userDatabase.GetListAsync(cancellationToken, new UserFilter(username: windowsUser.Username), 0, 2);
				if (usersWithSameUsername.Length <= 1)
					continue;

				// The directory-sourced user is the one renamed if there is one, otherwise the
				// first returned. Only one user is renamed per directory entry, so a third holder
				// of the same name stays duplicated after this pass.
				var serverUser = usersWithSameUsername.FirstOrDefault(x => x.NameSource == UserNameSource.WindowsUser) ?? usersWithSameUsername[0];

				var i = 2;
				// Suffixes are probed from 2 upward until one is free. If "jdoe_2" is taken but
				// "jdoe_3" is not, the user becomes "jdoe_3". The loop has no upper bound.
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
	}

}
