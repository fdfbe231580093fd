/*
 * Adds permissive CORS headers to every response and answers preflight requests itself. An OPTIONS
 * request with an Origin header gets an empty 204 and never reaches later middleware. Every other
 * request gets the same headers and is passed down the pipeline.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace ValviNex.Middlewares;

public class CorsMiddleware
{
    private readonly RequestDelegate _next;

    public CorsMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext httpContext)
    {
        httpContext.Response.Headers.Add("Access-Control-Allow-Origin", "*");
        httpContext.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
        httpContext.Response.Headers.Add("Access-Control-Allow-Headers", "*");
        httpContext.Response.Headers.Add("Access-Control-Allow-Methods", "*");
        httpContext.Response.Headers.Add("Access-Control-Expose-Headers", "*");
        // Browsers may cache a preflight result for 36000 seconds, which is ten hours.
        httpContext.Response.Headers.Add("Access-Control-Max-Age", "36000");
        if (httpContext.Request.Headers.ContainsKey(CorsConstants.Origin) &&
            httpContext.Request.Method.ToLower() == "options")
        {
            httpContext.Response.StatusCode = 204;
        }
        else
        {
            await _next(httpContext);
        }
    }
}

public static class CorsMiddlewareExtensions
{
    public static IApplicationBuilder UseAnyOriginCorsMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<CorsMiddleware>();
    }
}
