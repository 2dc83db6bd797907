using Microsoft.WindowsAzure.Storage;

namespace WebApiCommon.Azure.Storage
{
    /// <summary>
    /// Status checks on the HTTP code of a storage error. Callers use these to turn expected
    /// failures into return values.
    /// </summary>
    public static class StorageExceptionExtensions
    	{
			public static bool IsNotFound(this StorageException e)
			{
                return e.RequestInformation.HttpStatusCode == 404;
            }

			/// <summary>
			/// 409 and 412 both mean the precondition or lease did not match, so callers treat them
			/// alike as a lost race.
			/// </summary>
			public static bool IsConflict(this StorageException e)
			{
                switch (e.RequestInformation.HttpStatusCode)
                {
                    case 409: // (a lease ID was specified, but the lease for the blob has expired.)
                    case 412: // (The condition specified using HTTP conditional header(s) is not met)
                        return true;
                }
                return false;
            }

            public static bool IsForbidden(this StorageException e)
            {
				// ストレージアカウントから認証キーを無効にしたことをシミュレートしている場合に発生します。
                return e.RequestInformation.HttpStatusCode == 403;
            }
    	}
}
