/*
 * Contract for a result holding a token string and UTC ticks.
 */
namespace WebApiCommon.ShareSpace
{
    public interface ITokenResult
    {
        string Token { get; set; }
        long UtcTicks { get; set; }
    }
}
