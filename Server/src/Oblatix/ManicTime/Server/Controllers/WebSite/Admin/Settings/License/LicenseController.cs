/*
 * Serves the license settings API under ui-api/license. GET returns the stored license, GET check
 * tests a name and key without saving them, and POST stores a license or switches to trial. Every
 * action needs an authenticated user and then checks EditSettings on the current token. GET and
 * check return empty results instead of failing when that permission is missing. POST writes
 * through LicenseWriter; the other two actions only read.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
	private readonly LicenseCatalog _licenseDataProvider;
	private readonly LicenseResolver _licenseReader;
	private readonly LicenseWriter _licenseWriter;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	/// <summary>
	/// The license services come from the service provider rather than as constructor parameters;
	/// GetRequiredService throws if one is not registered.
	/// </summary>
	public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_licenseDataProvider = serviceProvider.GetRequiredService<LicenseCatalog>();
		_licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
	}

	[Authorize]
	[HttpGet]
	public LicenseViewModel? Get()
	{
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
			return null;
		var license = _licenseReader.Resolve();
		if (license == null)
			return null;
		// A trial reports only its seat count, so LicenseName, LicenseKey and
		// FreeUpgradeExpirationDate stay null in the response.
		if (license.LicenseKeyData.Kind == LicenseType.Trial)
			return new LicenseViewModel
			{
				LicenseType = "trial",
				Quantity = license.LicenseResponseData.SeatCount
			};
		else
			return new LicenseViewModel
			{
				LicenseType = "license",
				LicenseName = license.LicenseKeyData.FirstPart,
				LicenseKey = license.LicenseKeyData.SecondPart,
				FreeUpgradeExpirationDate = license.LicenseResponseData.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
				Quantity = license.LicenseResponseData.SeatCount
			};
	}
	
	[Authorize]
	[HttpGet("check")]
	public LicenseCheckResult Check(string licenseName, string licenseKey)
	{
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
			return LicenseCheckResult.Null;
		// Surrounding spaces in both values are trimmed before the lookup, and a null value stays
		// null.
		var licenseCheck = _licenseDataProvider.CheckLicense(licenseName?.Trim(), licenseKey?.Trim());
		// A null result means the catalog did not recognise the name and key pair.
		if (licenseCheck == null)
			return LicenseCheckResult.InvalidLicenseKey;
		if (licenseCheck.IsEnabled)
			return LicenseCheckResult.Expired;
		return new LicenseCheckResult(null, licenseCheck.ExpiryDate?.ToDateTime(TimeOnly.MinValue), licenseCheck.SeatCount);
	}

	[Authorize]
	[HttpPost]
	public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
	{
		// A token that grants ModifyNotAllowed returns before the EditSettings check, and nothing
		// is stored.
		if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
			return;
		
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
		
		LicenseToken licenseKeyData;
		// Only the exact lowercase strings "license" and "trial" are accepted; any other value,
		// including null, returns without writing.
		switch (viewModel.LicenseType)
		{
			case "license":
				licenseKeyData = LicenseToken.Create(viewModel.LicenseName, viewModel.LicenseKey);
				break;
			case "trial":
				// Trial mode is stored as the empty token, not as a name and key.
				licenseKeyData = LicenseToken.Empty;
				break;
			default:
				return;
		}
		await _licenseWriter.SetLicenseAsync(licenseKeyData, cancellationToken);
	}
}
