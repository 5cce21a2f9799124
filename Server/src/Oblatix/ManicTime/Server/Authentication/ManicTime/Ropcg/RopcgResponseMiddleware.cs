/*
 * Runs after the rest of the pipeline and rewrites unstarted 401 responses that carry
 * WWW-Authenticate: Bearer into a V3HomeResource body linking to the token endpoint. The body is
 * written with the first NewtonsoftJsonOutputFormatter in MVC options, using a media type taken
 * from the request when one matches.
 */
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgResponseMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options,
        IHttpResponseStreamWriterFactory writerFactory)
    {
        await _next(context);

        var wwwAuthenticateHeader = context.Response.Headers[HeaderNames.WWWAuthenticate];

        // StringValues comparison: matches only when the header holds exactly the single value
        // Bearer.
        if (wwwAuthenticateHeader == "Bearer")
        {
            // Once the response has started its headers are sent, so only unstarted 401 responses
            // are rewritten.
            if (context.Response is { StatusCode: 401, HasStarted: false }) 
            {
                context.Response.ContentType = "application/json";

                var resource = new V3HomeResource
                {
                    Links = new[]
                    {
                        V3Link.Create("manictime/token", uris.Token())
                    }
                };

                // First throws if no NewtonsoftJsonOutputFormatter is registered.
                var jsonOutputFormatter = options.Value.OutputFormatters
                    .OfType<NewtonsoftJsonOutputFormatter>().First();

                var outputFormatterContext =
                    new OutputFormatterWriteContext(context.Response.HttpContext, writerFactory.CreateWriter,
                        typeof(V3HomeResource),
                        resource);

                // Accept is preferred, then Content-Type, then an empty string.
                var acceptsMediaType = context.Request
                        .Headers[HeaderNames.Accept].FirstOrDefault() ??
                    context.Request.Headers[HeaderNames.ContentType]
                        .FirstOrDefault() ??
                    "";

                var mediaTypes = acceptsMediaType.Split(',')
                    .Select(a => a.Trim());

                // Picks the formatter's first supported type equal to an accepted one; for Accept
                // "text/html, application/json" that is application/json if supported, while
                // "application/json;q=0.9" matches nothing.
                var mediaType = jsonOutputFormatter.SupportedMediaTypes
                    .FirstOrDefault(supported => mediaTypes.Any(accepted => accepted.Equals(supported, StringComparison.OrdinalIgnoreCase)));

                if (mediaType != null)
                {
                    outputFormatterContext.ContentType = new StringSegment(mediaType);
                }

                await jsonOutputFormatter.WriteAsync(outputFormatterContext);
            }
        }
    }
}
