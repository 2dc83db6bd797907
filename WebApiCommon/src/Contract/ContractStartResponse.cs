/*
 * Response to a contract start request, carrying an error detail, optional replacement DLLs and an
 * initial parameter string. SetError fills the inherited Error message and the detail together.
 */
using ContractIf;

namespace WebApiCommon.Contract
{
    public class ContractStartResponse : WebApiResponse, IContractResponse
    {
        public long ReTicks { get; set; }
        public string ErrorDetail { get; set; }
        public ContractDllBody[] Dlls { get; set; } // dll の更新が必要な場合に返します。それが存在しないということは、dll 更新は必要無いです。
        public string ContentString { get; set; } // IDaemonIf を実装するコントラクトの初期パラメータを返します。ホストアプリは、起動が完了したら、このコントラクトをコールできます。

        public void SetError(string userMessage, string detail)
        {
            Error = userMessage;
            ErrorDetail = detail;
        }
    }
}
