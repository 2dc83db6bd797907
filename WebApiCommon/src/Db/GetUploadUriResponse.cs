/*
 * Response giving the container URI a client uploads to.
 */
namespace WebApiCommon.Db
{
    public class GetUploadUriResponse : DbResponse
    {
        public string UploadContainerUri { get; set; }
    }
}
