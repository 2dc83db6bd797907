/*
 * Adds no fields to WebApiResponse, so an error report gets only the base response back.
 */
namespace WebApiCommon.Help
{
    public class ErrorInfoResponse : WebApiResponse
    {
    }
}
