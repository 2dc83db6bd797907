using System;
using System.IO;
using Main.Data;
using Main.DbShare.UserControl;
using UtilitiesLib.Threading;
using WebApiCommon.ShareSpace;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    /// <summary>
    /// user_login.json, the share spaces' logins that AppData.SetAppSetting's UserLoginManager keeps for auto-login.
    /// </summary>
    public class UserLoginManagerTests : IDisposable
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "brirarel-userlogin-" + Guid.NewGuid().ToString("N"));
        private static readonly UserLoginManager Manager;

        static UserLoginManagerTests()
        {
            Directory.CreateDirectory(Dir);
            Manager = UserLoginManager.GetInstance(Dir, new MutexHelper("Brirarel.Tests.UserLogin-mutex"), new AppSetting());
        }

        public void Dispose() => File.Delete(Path.Combine(Dir, "user_login.json"));

        [Fact]
        public void AutoLoginIsReadBackAndItsPasswordIsNotPlainOnDisk()
        {
            Manager.UpdateAndSaveContent(new UserLoginDataContent
            {
                AutoLogin = true, Content = new UserLoginContent {Space = 7, Id = "user7", Pass = "kept-pass-7"}
            });

            var login = Assert.Single(Manager.GetUserLoginContent());
            Assert.Equal("user7", login.Id);
            Assert.Equal("kept-pass-7", login.Pass);
            Assert.DoesNotContain("kept-pass-7", File.ReadAllText(Path.Combine(Dir, "user_login.json")));
        }
    }
}
