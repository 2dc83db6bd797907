/*
 * Module entry point: Open takes all its inputs as one ContractModuleParam.
 */
namespace ContractIf
{
    public interface IContractModule
    {
        void Open(ContractModuleParam param);
    }
}
