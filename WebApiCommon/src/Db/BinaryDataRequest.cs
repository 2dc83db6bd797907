/*
 * Request for an operation on binary data, named by category, blob name and data id.
 */
namespace WebApiCommon.Db
{
    public class BinaryDataRequest : DbRequest
    {
        public BinaryDataOperation Operation { get; set; }

        public string CategoryName { get; set; }

        public string BlobName { get; set; }

        public long DataId { get; set; }
    }
}
