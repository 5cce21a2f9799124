/*
 * Builds and runs the web server. It registers services in an Autofac container, sets up ROPCG
 * authentication and data protection from the data folder, and wraps the controllers in middleware
 * that turns known exceptions into JSON errors. Before serving, it can instead print a protected
 * secret and exit. Otherwise it creates the first administrator when no users exist. It then
 * starts the resolved plug-in schedulers once the host has started, and waits for them all to stop
 * on shutdown.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Formatters;
using ManicTime.Server.Plugins.Harvest.DataAccess;
using ManicTime.Server.Plugins.Harvest.Settings;
using Oblatix.ManicTime.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.Scheduler;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Licensing;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Membership;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroupUsers;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Stubs.WindowsDirectory;

var builder = WebApplication.CreateBuilder(args);
// The DataFolder setting defaults to "data", relative to the working directory. CreateDirectory
// makes the folder when it is missing, and FullName turns it into an absolute path before anything
// else uses it.
var dataFolder = new DataFolder(Directory.CreateDirectory(builder.Configuration["DataFolder"] ?? "data").FullName);
CipherKeys.Set(dataFolder);

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterModule<NumericHelper>();
    container.RegisterModule<MyTimelinesModule>();
    container.RegisterInstance(dataFolder);
    // The types in this list are singletons: one instance per container, shared by every consumer.
    // Each is registered as itself and as each interface it implements.
    foreach (var type in new[]
             {
                 typeof(UserDatabase), typeof(TeamDatabase), typeof(ServerRoleDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase),
                 typeof(AnnualLeaveDatabase), typeof(TimelineService), typeof(NotificationService), typeof(GlobalAppSettings),
                 typeof(UserContextAccessor), typeof(TimelineLockService), typeof(MultitenancySettings), typeof(WindowsUserFinder),
                 typeof(CategoryDatabase), typeof(TagCombinationListDatabase), typeof(TagCombinationsCache), typeof(DataProvider),
                 typeof(DataProtectionSecretProtector), typeof(HarvestTagCombinationsUpdater), typeof(HarvestTagCombinationsScheduler)
             })
        container.RegisterType(type).AsSelf().AsImplementedInterfaces().SingleInstance();
    // These have Autofac's default lifetime, so each resolve builds a new instance. They too are
    // exposed under every interface they implement.
    foreach (var type in new[]
             {
                 typeof(UserService), typeof(PasswordHasher), typeof(TokenGenerator), typeof(UserCache), typeof(UserContextFactory),
                 typeof(LicenseResolver), typeof(LicenseWriter), typeof(ErrorHelper), typeof(TagImportService), typeof(ServerTagTimelineService),
                 typeof(ScreenshotsDiagnosticsService), typeof(SettingsAdministration), typeof(UserCredentialsManager), typeof(Uris), typeof(AnalyticsService),
                 typeof(StartEndControllerService), typeof(AttendanceControllerService), typeof(OvertimeControllerService),
                 typeof(TopGroupUsersReports), typeof(ProductivityReportService)
             })
        container.RegisterType(type).AsSelf().AsImplementedInterfaces();
    // Every class in this assembly that closes IRequestHandler<,> is registered here, so a new
    // handler needs no line of its own.
    container.RegisterAssemblyTypes(typeof(Program).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>));
});

builder.Services.AddHttpContextAccessor();
// Inserted at position 0 so it is asked before the built-in formatters, including the one that
// would answer a null result with 204, and before Newtonsoft's JSON writer.
builder.Services.AddControllers(o => o.OutputFormatters.Insert(0, new NullAsEmptyOutputFormatter())).AddNewtonsoftJson();
// The Ropcg options are bound from the "Ropcg" section. The OAuth scheme named below becomes the
// default authentication scheme.
builder.Services.Configure<RopcgOptions>(builder.Configuration.GetSection("Ropcg"));
builder.Services.AddAuthentication(ServerAuthenticationSchemes.OAuth).AddRopcgAuthentication(_ => { });
// Data protection gets its key repository from a small container of its own, built right here. The
// main Autofac container exists only after builder.Build().
var keys = new ContainerBuilder();
keys.RegisterInstance(dataFolder);
keys.RegisterType<KeyRepository>();
builder.Services.ConfigureDataProtection(keys.Build());

var app = builder.Build();
// --protect=<text> prints the text protected as the Harvest settings' secrets are kept, and exits.
if (app.Configuration["protect"] is { } secret)
{
    // This runs after Build but before any middleware is added or app.Run is called, so no web
    // server starts for this command.
    Console.WriteLine(app.Services.GetRequiredService<ISecretProtector>().Protect(secret));
    return;
}
ApplicationLog.Logger = app.Logger;
// WebRootPath is null when there is no web root; FileServer.ContentFolder then keeps the value it
// already had.
FileServer.ContentFolder = app.Environment.WebRootPath ?? FileServer.ContentFolder;

// Registered first so it sees exceptions from every later middleware and controller. An exception
// that StatusOf maps, such as NotFoundException, gives the client 404 and {"error": message}. Any
// other exception, or one thrown after the response has started, fails the filter and propagates
// unchanged.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception exception) when (StatusOf(exception) is { } status && !context.Response.HasStarted)
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(new { error = exception.Message });
    }
});
// The response middleware is added ahead of RopcgMiddleware, so it wraps it. Both run before the
// standard authentication and authorization.
app.UseMiddleware<RopcgResponseMiddleware>();
app.UseMiddleware<RopcgMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

// Awaited before app.Run, so the administrator exists before any request is served.
await CreateFirstAdministratorAsync(app.Services, app.Configuration);
// The schedulers are resolved once, and the same instances are started on ApplicationStarted and
// stopped on ApplicationStopping. Task.WaitAll holds shutdown until every Stop task has finished.
var schedulers = app.Services.GetServices<IPluginScheduler>().ToArray();
app.Lifetime.ApplicationStarted.Register(() => Array.ForEach(schedulers, s => s.Start()));
app.Lifetime.ApplicationStopping.Register(() => Task.WaitAll(schedulers.Select(s => s.Stop()).ToArray()));
app.Run();

// A null result makes the middleware's exception filter false, leaving the exception to the rest
// of the host.
static int? StatusOf(Exception exception) => exception switch
{
    ForbiddenException => 403,
    NotFoundException => 404,
    ApiException or OperationValidationException => 400,
    _ => null
};

// On the first start, with no users yet, the administrator that the settings name (Administrator:Username,
// an e-mail address, and Administrator:Password) is invited, unlocked and put in the administrators' role.
static async Task CreateFirstAdministratorAsync(IServiceProvider services, IConfiguration configuration)
{
    var username = configuration["Administrator:Username"];
    var password = configuration["Administrator:Password"];
    var userDatabase = services.GetRequiredService<IUserDatabase>();
    // Nothing happens unless both settings are present and the user store is empty. Once any user
    // exists, later starts skip this even if the settings remain.
    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || (await userDatabase.GetAllUsersAsync(default)).Length > 0)
        return;
    var userService = services.GetRequiredService<UserService>();
    var tokenGenerator = services.GetRequiredService<TokenGenerator>();
    // The same lock secret is passed to both the creation and the unlock sources. The unlock
    // source also carries the password and two fresh tokens.
    var lockSecret = tokenGenerator.Generate();
    var user = await userService.CreateUserAsync(userService.CreateUserSource(username, username, lockSecret: lockSecret), default);
    await userService.UnlockUserAsync(userService.CreateUserSource(username, username, password, tokenGenerator.Generate(),
        tokenGenerator.Generate(), lockSecret), default);
    // user.UserId comes from the creation result; the unlock call's result is not used.
    await services.GetRequiredService<ServerRoleDatabase>().AddUserToSystemRoleAsync(SystemRole.Administrators, user.UserId, default);
}

public partial class Program;

/// <summary>A null answer is an empty 200.</summary>
internal class NullAsEmptyOutputFormatter : IOutputFormatter
{
    /// <summary>
    /// Only a null result is claimed; any other object falls through to the formatters after this
    /// one.
    /// </summary>
    public bool CanWriteResult(OutputFormatterCanWriteContext context) => context.Object == null;

    /// <summary>
    /// Writes nothing, so the status code stays as it stands and the body stays empty.
    /// </summary>
    public Task WriteAsync(OutputFormatterWriteContext context) => Task.CompletedTask;
}
