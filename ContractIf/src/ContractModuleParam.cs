/*
 * Bundles the inputs a contract module's Open receives, including host window, strings, HTTP
 * helper, URLs and a message callback.
 */
using System;

namespace ContractIf
{
    public class ContractModuleParam
    {
        public const string ContractModuleName = "ContractUi.ContractModule";

        /// <summary>
        /// Typed as Object, so any window type fits and users must cast it.
        /// </summary>
        public Object ParentWindow { get; set; }
        public string ContentString { get; set; }
        public string DllInfosString { get; set; }
        public IContractHttpHelper HttpHelper { get; set; }
        public string ApiUrl { get; set; }
        public string WebRootUrl { get; set; }
        public Action<string> MessageAction { get; set; }
    }
}
