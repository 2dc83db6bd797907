/*
 * Defines the license server command names as string constants and a helper that returns the
 * current time in JST. Each constant's value is the same text as its name. These cover operations
 * on owners, licenses, options, pay spaces, terminals and admin mode protection. GetJstNow is the
 * clock PaySpaceResult.GetTodaySerial reads, so it decides which day counts as today for pay-space
 * limit checks.
 */
using UtilitiesLib.Basic;

namespace WebApiCommon.License
{
    public static class LicenseCommand
    {
        public const string GetOwners = "GetOwners";

        public const string OwnerInfo = "OwnerInfo";
        
        public const string NewOwner = "NewOwner";
        
        public const string DeleteOwner = "DeleteOwner";

        public const string ChangeOwnerEmail = "ChangeOwnerEmail";

        public const string AddLicense = "AddLicense";
        
        public const string AddOption = "AddOption";
        
        public const string DeleteLicense = "DeleteLicense";
        
        public const string DeleteOption = "DeleteOption";
        
        public const string UpdatePaySpace = "UpdatePaySpace";
        
        public const string DeletePaySpace = "DeletePaySpace";
        
        public const string IssueLicenseToken = "IssueLicenseToken";

        public const string GetDefaultShareSpaceDbUrl = "GetDefaultShareSpaceDbUrl";
        
        public const string IssueTerminalId = "IssueTerminalId";
        
        public const string InitializeTerminal = "InitializeTerminal";
        
        public const string ReCertifyTerminal = "ReCertifyTerminal";
        
        public const string TerminalInfo = "TerminalInfo";

        public const string RegisterTerminalLicense = "RegisterTerminalLicense";

        public const string ReleaseTerminalLicense = "ReleaseTerminalLicense";
        
        public const string ChangeOwnerName = "ChangeOwnerName";

        public const string ChangeTerminalName = "ChangeTerminalName";

        public const string AssignOption = "AssignOption";

        public const string ReleaseTerminalOption = "ReleaseTerminalOption";

        public const string ReissueNoAssignTokens = "ReissueNoAssignTokens";

        public const string EnableAdminModeProtection = "EnableAdminModeProtection";

        public const string DisableAdminModeProtection = "DisableAdminModeProtection";

        public const string ChangeToAdminMode = "ChangeToAdminMode";

        /// <summary>
        /// サーバアプリが実行されている環境の現在の日時を JST で取得する。
        /// </summary>
        /// <returns></returns>
        public static System.DateTime GetJstNow()
        {
            // Only forwards to TimeUtility. PaySpaceResult takes the date part of this value, so a
            // different time zone here would change which pay-space limits count as still valid.
            return TimeUtility.GetJstNow();
        }
    }
}
