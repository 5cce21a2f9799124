/*
 * Exercises the user service against one shared server whose Windows directory file lists four
 * accounts. It covers inviting, unlocking and locking mail users, password reset, deletion and
 * deactivation, allowed operations and seat limits, and directory name updates with duplicate
 * renaming. Tests share state through the class fixture, so each test works on its own addresses
 * and security ids. Global settings are changed through SetAsync, which commits one path at a
 * time, and the Windows authentication type is put back in a finally block.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Op = Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

public class UserServiceFixture : ServerFixture
{
    /// <summary>
    /// Only S-1, S-2, S-3 and S-9 exist in the directory; the tests use other ids such as S-4, S-8
    /// and S-99 for accounts it does not know.
    /// </summary>
    public UserServiceFixture() => Write("windowsDirectory.json", """
        [{"SecurityId":"S-1","Username":"D\\Carl","Name":"Carl"},{"SecurityId":"S-2","Username":"D\\dora","Name":"Dora"},
         {"SecurityId":"S-3","Username":"D\\dup","Name":"Dup"},{"SecurityId":"S-9","Username":"D\\eve","Name":"Eve"}]
        """);
}

public class UserServiceTests(UserServiceFixture server) : IClassFixture<UserServiceFixture>
{
    private UserService Users => server.Get<UserService>();
    private Task<ServerUser> ByIdAsync(int id) => server.Get<IUserDatabase>().GetAsync(id, default);
    private Task<ServerUser> InviteAsync(string name, string secret = "s") => Users.CreateUserAsync(Users.CreateUserSource(name, lockSecret: secret), default);
    /// <summary>
    /// Passes the same text as username and display name, so a user not refreshed from the
    /// directory shows that text twice, as the expected D\lost/D\lost does.
    /// </summary>
    private async Task<ServerUser> WindowsAsync(string key, string name) => (await Users.GetOrCreateUserAsync(new WindowsUser(key, name, name), default)).ServerUser;
    private string File(string name) => System.IO.File.ReadAllText(Path.Combine(server.DataFolder, name));

    /// <summary>
    /// Opens a global-scope updater, sets one path and commits before the using block disposes it;
    /// a null value is passed to put the authentication type back after the directory test.
    /// </summary>
    private async Task SetAsync(string path, object value)
    {
        using var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.Set(path, value);
        await updater.CommitAsync(default);
    }

    [Fact]
    public async Task InviteUnlockTokenLock()
    {
        var invited = await InviteAsync("Ann@x.io", "s1");
        // The address is expected lower-cased as the key, and an invitation starts archived.
        Assert.Equal(("ann@x.io", true), (invited.UserKey, invited.Archived));
        await Assert.ThrowsAsync<ArgumentException>(() => InviteAsync("not-a-mail"));
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(new ManicTimeUser("no@x.io"), default));
        // A mended address keeps the invitation, which can bounce, then be taken up.
        await Users.ChangeUserEmailAsync(invited.UserId, "ann2@x.io", default);
        await Users.SetMailErrorAsync(invited.UserId, "bounced");
        Assert.Equal("bounced", (await ByIdAsync(invited.UserId)).MailError);

        // The positional arguments are the address, null, password pw, token tok, c and the lock
        // secret; only the secret given at invite (s1) unlocks.
        Task<ServerUser> UnlockAsync(string secret) => Users.UnlockUserAsync(Users.CreateUserSource("ann2@x.io", null, "pw", "tok", "c", secret));
        Assert.Null(await UnlockAsync("wrong"));
        Assert.NotNull(await UnlockAsync("s1"));
        Assert.Equal("tok", await server.TokenAsync("ann2@x.io", "pw"));
        // A mail error is accepted while the invitation is still locked, but refused once it is
        // unlocked and for a Windows user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(invited.UserId, "x"));
        var windows = await WindowsAsync("S-51", "D\\w");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(windows.UserId, "x"));

        // Locking with a new secret makes the password stop yielding a token.
        await Users.LockUserAsync(Users.CreateUserSource("ann2@x.io", lockSecret: "s2"), default);
        Assert.Null(await server.TokenAsync("ann2@x.io", "pw"));
    }

    [Fact]
    public async Task ForgetAndReset()
    {
        const string name = "pia@x.io";
        await server.CreateUserAsync(name);
        var old = await server.CreateUserAsync("old@x.io");
        Task<ServerUser> ForgetAsync(string user, double days) =>
            Users.ForgetPasswordAsync(new ManicTimeUser(user, passwordResetSecret: "r1") { PasswordResetDate = DateTime.Now.AddDays(-days) }, default);
        Task<ServerUser> ResetAsync(string secret, string pw) => Users.ResetPasswordAsync(new(name, null, pw, "t-" + pw, "c", passwordResetSecret: secret), default);
        // A reset requested 0.9 days ago survives the expiry sweep while one 2 days old is
        // cleared, so the cut-off lies between the two.
        Assert.NotNull(await ForgetAsync(name, 0.9));
        await ForgetAsync("old@x.io", 2);
        await Users.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Null((await ByIdAsync(old.UserId)).PasswordResetSecret);

        Assert.Null(await ResetAsync("r2", "new"));
        Assert.NotNull(await ResetAsync("r1", "new"));
        Assert.Equal("t-new", await server.TokenAsync(name, "new"));
        // The hard reset takes no reset secret and still replaces both the password and the token.
        await Users.ResetPasswordHardAsync(new(name, null, "hard", "t-hard", "c"), default);
        Assert.Equal("t-hard", await server.TokenAsync(name, "hard"));
        await InviteAsync("locked@x.io");
        // An invited, still-locked address gets no reset.
        Assert.Null(await ForgetAsync("locked@x.io", 0));
    }

    [Fact]
    public async Task DeleteRemovesTheUsersData()
    {
        var id = (await server.CreateUserAsync("del@x.io")).UserId;
        var (timelines, teams) = (server.Get<ITimelineService>(), server.Get<TeamDatabase>());
        // Each kind of data gets one item for the doomed user and one for user 1, so the asserts
        // can check that only the user's own items go.
        await timelines.SaveTimelineAsync(new Timeline { TimelineKey = "del", OwnerId = id }, default);
        await timelines.SaveTimelineAsync(new Timeline { TimelineKey = "admin", OwnerId = 1 }, default);
        await teams.SaveAsync(new Team(50, "T", 1, [new(TeamMemberType.User, id), new(TeamMemberType.User, 1)]), default);
        await server.Get<ServerRoleDatabase>().AddUserToSystemRoleAsync(SystemRole.Demo, id, default);
        // Work time exception keys start with the user id, as in id_a and 1_a.
        await SetAsync("workTime.customWorkTime", JArray.Parse($$"""[{"Key": "{{id}}_a"}, {"Key": "1_a"}]"""));

        await Users.Delete(id, default);
        await Users.RemoveUserIntervalsFromGlobalWorkTimeExceptionsAsync(1, default);

        Assert.Null(await ByIdAsync(id));
        Assert.Equal(["admin"], (await timelines.GetTimelinesAsync(default)).Select(t => t.TimelineKey));
        Assert.Equal([1], (await teams.GetAllAsync(default)).Single(t => t.Id == 50).Members.Select(m => m.ObjectId));
        Assert.Empty(server.Get<ServerRoleDatabase>().GetForUser(id));
        // After both calls no _a key is left in settings.json, so the user 1 entry goes too.
        Assert.DoesNotContain("_a", File("settings.json"));
    }

    [Fact]
    public async Task OwnersStayDeletedAreClearedDeactivatedKept()
    {
        var owner = await server.CreateUserAsync("own@x.io");
        await server.Get<TeamDatabase>().SaveAsync(new Team(60, "Owned", owner.UserId, []), default);
        // A team owner cannot be deleted, yet the same owner can be deactivated further down.
        await Assert.ThrowsAsync<ApiException>(() => Users.DeleteAsync(owner.UserId, default));
        var member = await server.CreateUserAsync("member@x.io");
        await Users.DeleteAsync(member.UserId, default);
        Assert.Null(await ByIdAsync(member.UserId));
        Assert.Contains("User member@x.io was removed.", File("notifications.json"));

        var gone = await server.CreateUserAsync("gone@x.io");
        // The user is marked deleted directly through the database, leaving the sweep to purge it
        // from users.json.
        await server.Get<IUserDatabase>().SaveAsync(gone.Delete(), default);
        await Users.RemoveAllDeletedUserReferencesAsync(default);
        Assert.DoesNotContain("gone@", File("users.json"));

        await Users.DeactivateAsync(owner, default);
        await Users.DeactivateUserAsync(member = await WindowsAsync("S-52", "D\\x"), default);
        Assert.All([owner, member], u => Assert.Equal(EmployeeStatus.Deactivated, ByIdAsync(u.UserId).Result.Status));
    }

    [Fact]
    public async Task AllowedOperationsAndSeats()
    {
        var admin = await ByIdAsync(1);
        var plain = await server.CreateUserAsync("plain@x.io");
        // Returns a map from user id to the operations user 1 may apply to each listed user.
        var operations = await Users.GetAllowedOperationsAsync([admin, plain], 1, default);

        Assert.Equal([Op.ChangeEmail, Op.ResetPassword], operations[1].Order());
        // Archived for want of a seat, and with none free not unarchivable.
        Assert.Equal([Op.ChangeEmail, Op.ResetPassword, Op.Lock, Op.Delete, Op.Deactivate], operations[plain.UserId].Order());
        // A user acting on itself, admin or not, gets only ChangeEmail and ResetPassword.
        Assert.Equal([Op.ChangeEmail, Op.ResetPassword], (await Users.GetAllowedOperationsAsync(plain, plain.UserId)).Order());
        Assert.True(await Users.CheckAllowedOperationsAsync(plain, 1, Op.Lock));
        Assert.False(await Users.IsUserOperationAllowedAsync(admin, Op.Lock, 1, default));
        // Both license values, null and EMPTY, leave no free seat, so a new invitation comes in
        // archived.
        foreach (var license in new[] { null, "EMPTY" })
        {
            await SetAsync("clientSettings.licensing.license", license);
            Assert.False(await Users.IsAllowedNewUserAsync(default));
            Assert.False(await Users.IsUserCountBelowLicenseLimitAsync());
            Assert.True((await InviteAsync($"seat{license}@x.io")).Archived);
        }
    }

    [Fact]
    public async Task DirectoryNamesAndDuplicates()
    {
        var (carl, dora, lost) = (await WindowsAsync("S-1", "d\\carl"), await WindowsAsync("S-2", "d\\dora"), await WindowsAsync("S-99", "D\\lost"));
        // A new Windows user also starts archived.
        Assert.True(carl.Archived);
        // Known users come back with their existing ids and in input order.
        Assert.Equal([carl.UserId, dora.UserId], (await Users.GetOrCreateUsersAsync([carl, dora], default)).Select(u => u.UserId));
        // S-3 is in the directory and S-4 is not, and D\dup_2 is taken by S-5 before the rename
        // runs.
        ServerUser[] dups = [await WindowsAsync("S-3", "D\\dup"), await WindowsAsync("S-4", "D\\dup")], eves;
        await WindowsAsync("S-5", "D\\dup_2");
        await SetAsync("authentication.type", "Windows");
        try
        {
            // With the Windows authentication type set, usernames and names are refreshed from the
            // directory file; S-99 is unknown there and leaves a notification instead.
            await Users.UpdateNameFromActiveDirectoryAsync(carl);
            await Users.UpdateNamesFromActiveDirectoryAsync([dora, lost], default);
            await Users.RenameDuplicateUsernamesAsync(default);
            eves = [await WindowsAsync("S-8", "D\\eve"), await WindowsAsync("S-9", "d\\EVE")];
            // Usernames differing only in case count as duplicates here.
            await Users.RenameDuplicateUsernames(default);
        }
        finally
        {
            await SetAsync("authentication.type", null);
        }

        async Task<string> NameAsync(ServerUser user) => (await Users.GetAsync(user, default)) is var u ? u.Username + "/" + u.Name : null;
        Assert.Equal(["D\\Carl/Carl", "D\\dora/Dora", "D\\lost/D\\lost"], await Task.WhenAll(new[] { carl, dora, lost }.Select(NameAsync)));
        Assert.Contains("User not found in Active Directory.", File("notifications.json"));
        // Because D\dup_2 is already held, the renamed duplicate (S-3) takes D\dup_3; display
        // names stay as created, since no directory refresh follows.
        Assert.Equal(["D\\dup_3/D\\dup", "D\\dup/D\\dup"], await Task.WhenAll(dups.Select(NameAsync)));
        // The directory's own account keeps its name.
        Assert.Equal(["D\\eve_old/D\\eve", "d\\EVE/d\\EVE"], await Task.WhenAll(eves.Select(NameAsync)));
    }
}
