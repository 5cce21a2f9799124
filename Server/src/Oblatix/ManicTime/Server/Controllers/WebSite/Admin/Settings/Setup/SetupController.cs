/*
 * Serves the admin endpoints that build, check and hand out the tracker client settings file. Get
 * returns the stored deployment content. CheckUser validates a client account against the user
 * database or against Windows accounts, depending on the configured authentication type. Post
 * builds a new deployment file from form fields, stores it in the global settings unless the token
 * holds ModifyNotAllowed, and returns it as a downloadable JSON file. Every action first asserts
 * the CreateSetup operation on the caller's token, and both CheckUser and Post fall back to the
 * stored password when no new one is being supplied.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.DirectoryServices.AccountManagement;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
	[Route("ui-api/setup")]
	public class SetupController : Controller
	{
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IUserDatabase _userDatabase;
		private readonly ILogger<SetupController> _logger;

		public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_globalAppSettings = globalAppSettings;
			_userDatabase = userDatabase;
			_logger = logger;
		}

		[Authorize]
		[HttpGet]
		[Route("")]
		public DeploymentFileDto Get()
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

			var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
			deploymentFileDto.AssertIsObsoleteDeploymentFile(true);
			return deploymentFileDto;
		}

		[Authorize]
		[HttpGet]
		[Route("checkUser")]
		public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
		{
			var authorizationToken = _authorizationTokenAccessor.Token;
			authorizationToken.AssertAuthorized(Operation.CreateSetup);
			// A token holding ModifyNotAllowed gets Success straight away, so for such callers no
			// user or Windows account is ever looked up.
			if (authorizationToken.IsAuthorized(Operation.ModifyNotAllowed))
				return ClientValidStatus.Success;
			// Any exception from the lookups below is logged and reported as Invalid rather than
			// thrown to the client.
			try
			{
				if (string.IsNullOrEmpty(clientUsername))
					return ClientValidStatus.Invalid;
				var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
				if (globalAppSettingsSnapshot.AuthenticationType() == AuthenticationType.ManicTime)
				{
					// The key is lower-cased before the query, so "Ann" is looked up as "ann".
					var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.ManicTime, clientUsername.ToLower()), cancellationToken);
					if (serverUsers.Length == 0)
						return ClientValidStatus.Invalid;
					// Among the matches, only a user without a LockSecret counts as usable, and if
					// every match has one the result is ChangePassword. SingleOrDefault throws
					// when more than one unlocked user matches, and the catch turns that into
					// Invalid.
					var user = serverUsers.SingleOrDefault(a => a.LockSecret == null);
					return user != null ? ClientValidStatus.Success : ClientValidStatus.ChangePassword;
				}

				var segments = clientUsername.Split('\\');
				if (segments.Length != 2)
					return ClientValidStatus.Invalid;

				if (!updateClientPassword)
				{
					var deploymentFile = globalAppSettingsSnapshot.GetDeploymentFile();
					deploymentFile.AssertIsObsoleteDeploymentFile(false);
					// use value stored in database when the password is not being updated
					clientPassword = deploymentFile?.Server?.Password;
				}

				return CheckWindowsUser(segments[0], segments[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, "Error checking user {user}", clientUsername);
				return ClientValidStatus.Invalid;
			}
		}

		[Authorize]
		[HttpPost]
		[Route("")]
		public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

			var deploymentFileDto = new DeploymentFileDto();

			// Paths is set only for the "custom" option with a non-empty folder. Otherwise it
			// stays null and is left out of the JSON, because null values are ignored.
			if (model.DataFolderOption == "custom")
				if (!string.IsNullOrEmpty(model.DataFolder))
					deploymentFileDto.Paths = new ClientSettingsPathsDto
					{
						DataDir = model.DataFolder,
					};

			var serverUrl = model.ServerUrl?.Trim();
			// A missing or whitespace-only URL omits the whole server section, including any
			// username or password.
			if (!string.IsNullOrEmpty(serverUrl))
			{
				var server = new ClientSettingsServerDto
				{
					Url = model.ServerUrl.Trim(),
				};

				if (_globalAppSettings.GetSnapshot().AuthenticationType() == AuthenticationType.ManicTime)
				{
					var clientUsername = model.ClientUsername?.Trim();
					if (!string.IsNullOrEmpty(clientUsername))
					{
						server.Username = model.ClientUsername.Trim();
						// The stored token of the unlocked user is decrypted into the access
						// token. With no unlocked user, AccessToken stays null and is dropped from
						// the output.
						var user = (await _userDatabase
							.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.ManicTime, model.ClientUsername.ToLower()), CancellationToken.None))
							.SingleOrDefault(a => a.LockSecret == null);
						server.AccessToken = user != null ? TripleDesCipher.Decrypt(user.Token) : null;
					}
				}
				else
				{
					var clientUsername = model.ClientUsername?.Trim();
					if (!string.IsNullOrEmpty(clientUsername))
					{
						server.Username = model.ClientUsername.Trim();

						if (!string.IsNullOrEmpty(server.Username))
							if (model.UpdateClientPassword)
								server.Password = model.ClientPassword;
							else
							{
								var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
								deploymentContent.AssertIsObsoleteDeploymentFile(false);
								// transfer unchanged password
								server.Password = deploymentContent?.Server?.Password;
							}
						else
							server.Password = null;
					}
				}

				deploymentFileDto.Server = server;
			}

			deploymentFileDto.AssertDeploymentFileIsNotObsolete();
			deploymentFileDto._override = "forbid";

			// Callers holding ModifyNotAllowed still receive the generated file, but the global
			// settings are left unchanged. The updater is committed inside the using block, before
			// it is disposed.
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
				using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
				{
					updater.SetDeploymentContent(deploymentFileDto);
					await updater.CommitAsync(CancellationToken.None);
				}

			Response.ContentType = MediaTypes.ApplicationJson;
			// Makes browsers save the response as a file instead of displaying it.
			Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
			// The JSON is indented and uses camel-case property names, and null members are
			// omitted.
			return Json(
				deploymentFileDto,
				new JsonSerializerSettings
				{
					Formatting = Formatting.Indented,
					NullValueHandling = NullValueHandling.Ignore,
					ContractResolver = new CamelCasePropertyNamesContractResolver()
				});
		}

		[SupportedOSPlatform("windows")]
		private bool CheckWindowsUser(string domain, string username, string password)
		{
			// A domain equal to the local machine name, compared without regard to case, is
			// checked against local accounts; any other value is treated as a domain. For example,
			// on machine "PC1", "pc1\ann" uses the Machine context.
			var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
			// Any exception from creating the context or validating the credentials is logged and
			// yields false.
			try
			{
				using var principalContext = new PrincipalContext(contextType, domain);
				return principalContext.ValidateCredentials(username, password);
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, "Error checking Windows user {user}", username);
				return false;
			}
		}
	}
}
