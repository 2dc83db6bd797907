namespace Main
{
    /// <summary>
    /// The contract module (<see cref="ContractIf.ContractModuleParam.ContractModuleName"/>) comes from the licence
    /// server at run time; its DLLs must not ship beside the program.
    /// </summary>
    public static class ContractInfo
    {
        public static readonly string[] DllNames = {"ContractUi.dll"};
    }
}
