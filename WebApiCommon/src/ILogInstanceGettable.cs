/*
 * Lets a type return its log data as a WebApiResponse.
 */
namespace WebApiCommon
{
    public interface ILogInstanceGettable
    {
        WebApiResponse GetLogInstance();
    }

}
