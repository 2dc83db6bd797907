/*
 * Carries the outcome of a database web API call: either an error message or a result object, plus
 * flags copied from the response. Instances come only from the Success, Fail and FromResponse
 * factories. HasError depends only on Error being non-null, and Result is set only on success.
 */
using WebApiCommon.Db;

namespace DataStructure.Net
{
    public class DbApiResult
    {
        public string Error { get; }

        public bool HasError => Error != null;

        public string OrgErrorMsg { get; set; }

        public bool IsFatal { get; set; }

        public bool IsDbDeleted { get; set; }

        public bool IsRestoration { get; set; }

        public DbResponseOption ResponseOption { get; set; }

        public object Result { get; }

        public object ErrorState { get; }

        private DbApiResult(string error, object result, object errorState)
        {
            Error = error;
            Result = result;
            ErrorState = errorState;
        }

        /// <summary>
        /// Casts the stored object. A mismatched T throws InvalidCastException, and a null Result
        /// with a non-nullable value type T also throws.
        /// </summary>
        public T GetResult<T>()
        {
            return (T)Result;
        }

        public T GetErrorState<T>()
        {
            return (T)ErrorState;
        }

        /// <summary>
        /// 通信結果と（任意の）アプリ独自の結果から通信結果を作成します。
        /// </summary>
        /// <returns>
        /// response が null もしくはエラーだった場合は Fail を返します。
        /// そうでなければ Success を返します。
        /// </returns>
        public static DbApiResult FromResponse(DbResponse response, object result = null, object errorState = null)
        {
            if (response == null)
            {
                // A missing response is treated as a non-fatal communication error.
                return Fail("通信エラーです。しばらくしてから再度実行して下さい。", false, false, false);
            }
            else if (response.HasError)
            {
                // The displayed message gets a prefix, while OrgErrorMsg keeps the server's raw
                // text and ResponseOption is carried over. The result argument is dropped on
                // failure.
                var fail = Fail($"エラーです。{response.Error}", response.IsFatal, response.IsDbDeleted, response.IsRestoration, errorState);
                fail.OrgErrorMsg = response.Error;
                fail.ResponseOption = response.Option;
                return fail;
            }
            else
            {
                return Success(result);
            }
        }

        public static DbApiResult Success(object result = null)
        {
            return new DbApiResult(null, result, null);
        }

        public static DbApiResult Fail(string msg, bool isFatal, bool isDbDeleted = false, bool isRestoration = false, object errorState = null)
        {
            return new DbApiResult(msg, null, errorState)
            {
                IsFatal = isFatal,
                IsDbDeleted = isDbDeleted,
                IsRestoration = isRestoration
            };
        }
    }
}
