/*
 * Middleware that wraps the rest of the pipeline and turns any exception escaping it into a JSON
 * error body. An ApiException supplies its own status code, and every other exception becomes 500.
 * The Reference-Number and TokenNumber request headers are echoed back so the error can be matched
 * to its request.
 */
using ValteTra.StatusAPI.Exception;
using ValteTra.StatusAPI.Model;

namespace ValteTra.StatusAPI.Middleware;

public class GlobalExceptionHandler(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (System.Exception ex)
        {
            int statusCode = StatusCodes.Status500InternalServerError;
            var status = "Failure";
            if (ex is ApiException apiEx)
            {
                statusCode = apiEx.StatusCode;
            }
            // These assignments throw if the response has already started sending headers.
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";

            var referenceNumber = context.Request.Headers["Reference-Number"].ToString();
            var tokenNumber = context.Request.Headers["TokenNumber"].ToString();
            // Blank headers become null. The message reads "Failure" or, for example, "Failure:
            // Not found", and the status goes out as a string such as "404".
            var response = new
            {
                ReferenceNumber = string.IsNullOrWhiteSpace(referenceNumber)?null: referenceNumber,
                Message = $"{status}" + (string.IsNullOrWhiteSpace(ex.Message) ? "" : $": {ex.Message}"),
                StatusCode = statusCode.ToString(),
                Timestamp = DateTimeOffset.UtcNow,
                TokenNumber = string.IsNullOrWhiteSpace(tokenNumber)?null: tokenNumber
            };
            await context.Response.WriteAsJsonAsync(response);
        }
    }
}
