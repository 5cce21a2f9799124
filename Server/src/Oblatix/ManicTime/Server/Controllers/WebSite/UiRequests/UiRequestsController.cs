/*
 * A call goes through fixed steps: the name picks a request type, the body is read into an
 * instance of it, the access rule is checked against that instance, and only then is the handler
 * resolved from the request's services and invoked. Because the request and response types are
 * known only at run time, the handler's Handle method and its task's Result are both reached by
 * reflection. The same JSON settings are used to read the request and to write the response.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.UiRequests;

/// <summary>
/// The web UI's one way to the request handlers: POST /ui-api/requests/{name} with the JSON of the
/// [UiRequest] record named name (camelCase, dates yyyy-MM-dd) answers with its handler's response.
/// </summary>
[Authorize]
[Route("ui-api/requests")]
public class UiRequestsController(IUserAccessor userAccessor, ServerRoleDatabase serverRoleDatabase) : Controller
{
    /// <summary>
    /// Built once per process from the types of the controller's own assembly, keyed by the short
    /// type name; two marked types with the same Name make ToDictionary throw when this class is
    /// first used.
    /// </summary>
    private static readonly Dictionary<string, Type> Requests = typeof(UiRequestsController).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<UiRequestAttribute>() != null).ToDictionary(t => t.Name);

    /// <summary>
    /// DateParseHandling.None keeps date-like strings as strings while the body is read;
    /// DateFormatString sets how dates are written in the response.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        DateFormatString = "yyyy-MM-dd",
        DateParseHandling = DateParseHandling.None
    };

    [HttpPost("{name}")]
    public async Task<IActionResult> Post(string name, CancellationToken cancellationToken)
    {
        // The lookup uses the default case-sensitive comparer, and an unknown name fails before
        // the body is read.
        if (!Requests.TryGetValue(name, out var type))
            throw new NotFoundException($"Request {name} not found.");
        using var reader = new StreamReader(Request.Body);
        var request = JsonConvert.DeserializeObject(await reader.ReadToEndAsync(cancellationToken), type, JsonSettings);
        var user = userAccessor.User ?? throw new ForbiddenException("No user.");
        // AdministratorsOrSelfExceptNobody: a non-administrator asks only about their own user id, by no team.
        if (type.GetCustomAttribute<UiRequestAttribute>().Access == UiRequestAccess.AdministratorsOrSelfExceptNobody
            && !serverRoleDatabase.GetForUser(user.UserId).Any(r => r.SystemRole == SystemRole.Administrators)
            && !(type.GetProperty("TeamId")?.GetValue(request) == null
                 && type.GetProperty("UserIds")?.GetValue(request) is string[] { Length: > 0 } userIds
                 && userIds.All(id => id == user.UserId.ToString())))
            throw new ForbiddenException($"Request {name} is allowed only about your own user.");
        // The response type is the T of the one IRequest<T> the request type implements; Single
        // throws if it implements none or more than one.
        var responseType = type.GetInterfaces().Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
            .GetGenericArguments()[0];
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(type, responseType);
        var handler = HttpContext.RequestServices.GetRequiredService(handlerType);
        // Handle returns a Task<T> of the response type, so it is awaited as a plain Task and its
        // Result read by reflection below.
        var task = (Task)handlerType.GetMethod("Handle").Invoke(handler, [request, cancellationToken]);
        await task;
        return Content(JsonConvert.SerializeObject(task.GetType().GetProperty("Result").GetValue(task), JsonSettings), "application/json");
    }
}
