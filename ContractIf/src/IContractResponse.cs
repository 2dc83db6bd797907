/*
 * Shared shape for responses carrying an error message and its detail.
 */
namespace ContractIf
{
    public interface IContractResponse
    {
        string Error { get; set; }
        string ErrorDetail { get; set; }
    }
}
