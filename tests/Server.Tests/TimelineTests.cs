/*
 * Runs timeline tests against one server seeded with a timelines file. They cover merging a device
 * tag timeline into the server one, the refusals that leave the file untouched, the long and short
 * forms of a timeline error message, and the inline logo a new mail carries. All tests in the
 * class share one Fixture, so the refusal and error tests assert that nothing changes. The error
 * test swaps the static application logger for a collecting one and puts it back.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelineTests(TimelineTests.Fixture server) : IClassFixture<TimelineTests.Fixture>
{
    public class Fixture : ServerFixture
    {
        /// <summary>
        /// Seeds a server-home tag timeline and a LAPTOP tag timeline, both owned by user 1, plus a
        /// tag timeline of user 2, a usage timeline with device and schema for the long error form,
        /// and one key stored twice.
        /// </summary>
        public Fixture() => Write("timelines.json", """
            [{"TimelineKey":"server-tags","OwnerId":1,"SchemaName":"ManicTime/Tags","Home":"server",
              "Activities":[{"Start":"2024-03-04T09:00","End":"2024-03-04T10:00","Name":"Old"}]},
             {"TimelineKey":"laptop-tags","OwnerId":1,"SchemaName":"ManicTime/Tags","DeviceName":"LAPTOP",
              "Activities":[{"Start":"2024-03-05T09:00","End":"2024-03-05T10:00","Name":"A"},
                            {"Start":"2024-03-05T11:00","End":"2024-03-05T12:00","Name":"B"}]},
             {"TimelineKey":"other-tags","OwnerId":2,"SchemaName":"ManicTime/Tags"},
             {"TimelineKey":"usage","OwnerId":1,"SchemaName":"ManicTime/ComputerUsage","DeviceName":"LAPTOP"},
             {"TimelineKey":"twice"},{"TimelineKey":"twice"}]
            """);
    }

    /// <summary>
    /// Stands in as the logger and records each logged exception, including null when none is
    /// given; IsEnabled returning true lets every level through.
    /// </summary>
    private class Errors : List<Exception>, ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception exception, Func<TState, Exception, string> formatter) => Add(exception);
    }

    /// <summary>
    /// Expects GetUsersAsync(default, 1) to return exactly one user, and builds that user's context
    /// so the tests can act as user 1.
    /// </summary>
    private async Task<UserContext> AdminAsync() =>
        await server.Get<UserContextFactory>().CreateAsync((await server.Get<IUserDatabase>().GetUsersAsync(default, 1)).Single(), default);

    private string Timelines() => File.ReadAllText(Path.Combine(server.DataFolder, "timelines.json"));

    private Task<Timeline> TimelineAsync(string key) => server.Get<ITimelineService>().GetTimelineAsync(key);

    [Fact]
    public async Task MergeMovesTagsAndDeletesSource()
    {
        using var scope = server.Get<IUserContextScopeFactory>().Create(await AdminAsync());

        await server.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("laptop-tags", default);

        // The LAPTOP activities A and B are expected after the existing Old, and the source
        // timeline is gone both from the service and from the file.
        Assert.Equal(["Old", "A", "B"], (await TimelineAsync("server-tags")).Activities.Select(a => a.Name));
        Assert.Null(await TimelineAsync("laptop-tags"));
        Assert.DoesNotContain("laptop-tags", Timelines());
    }

    [Fact]
    public async Task MergeRefusalsChangeNothing()
    {
        var service = server.Get<MyTimelinesControllerService>();
        Task Merge(string key) => service.MergeTimelineIntoServerTagTimelineAsync(key, default);
        var before = Timelines();
        // With no user scope yet, merging another user's timeline is forbidden; under user 1's
        // scope below, the same key fails validation instead.
        await Assert.ThrowsAsync<ForbiddenException>(() => Merge("other-tags"));
        using var scope = server.Get<IUserContextScopeFactory>().Create(await AdminAsync());

        await Assert.ThrowsAsync<NotFoundException>(() => Merge("nothing"));
        await Assert.ThrowsAsync<OperationValidationException>(() => Merge("other-tags"));
        var same = await Assert.ThrowsAsync<OperationValidationException>(() => Merge("server-tags"));

        Assert.Equal("Cannot merge same timeline!", same.Message);
        Assert.Equal(before, Timelines());
    }

    [Fact]
    public async Task ErrorMessageLongAndShortForms()
    {
        var helper = server.Get<ErrorHelper>(); // the host starts and sets ApplicationLog.Logger
        var ex = new Exception("boom");
        Task<string> Message(string key) => helper.CreateTimelineErrorMessageAsync(ex, key, default);
        var log = new Errors();
        // ApplicationLog.Logger is static and shared with other tests, so the host's logger is
        // kept here and restored in the finally block.
        var logger = ApplicationLog.Logger;
        ApplicationLog.Logger = log;
        try
        {
            Assert.Equal($"Error on timeline usage, {ServerFixture.Admin}, LAPTOP, ManicTime/ComputerUsage. {ex}", await Message("usage"));
            Assert.Equal($"Error on timeline nothing. {ex}", await Message("nothing"));
            Assert.Empty(log);
            // The key stored twice yields the short form and exactly one logged
            // InvalidOperationException, while the unknown key logs nothing.
            Assert.Equal($"Error on timeline twice. {ex}", await Message("twice"));
            Assert.IsType<InvalidOperationException>(Assert.Single(log));
        }
        finally
        {
            ApplicationLog.Logger = logger;
        }
    }

    [Fact]
    public void NewMailHoldsInlineLogo()
    {
        var webRoot = server.Get<IWebHostEnvironment>().WebRootPath;
        var logo = Assert.Single(new Mail().Attachments);

        Assert.Equal(("logo", "image/png", true), (logo.ContentId, logo.ContentType, logo.IsInline));
        Assert.Equal(Path.Combine(webRoot, "assets", "logo-128.png"), logo.FileName);
        // The first four bytes are the standard PNG file signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(logo.FileName).Take(4));
    }
}
