/*
 * Response giving a binary data item's id, its container URI and blob name.
 */
namespace WebApiCommon.Db
{
    public class BinaryDataResponse : DbResponse
    {
        public long DataId { get; set; }

        public string DataContainerUri { get; set; }

        public string BlobName { get; set; }
    }
}
