/*
 * Exception carrying an HTTP status code, which defaults to 400.
 */
namespace ValteTra.StatusAPI.Exception;

public class ApiException : System.Exception
{
    public int StatusCode { get; }

    public ApiException(string message, int statusCode = 400) : base(message)
    {
        StatusCode = statusCode;
    }
}
