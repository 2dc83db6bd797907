/*
 * Location of one history item's detail, as a container URI and blob name.
 */
namespace WebApiCommon.Db
{
    public class DbHistoryDetail
    {
        public string ContainerUri { get; set; }

        public string BlobName { get; set; }
    }
}
