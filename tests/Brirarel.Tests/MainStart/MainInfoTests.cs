using Brirarel;
using Main;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    public class MainInfoTests
    {
        /// <summary>
        /// The launcher's splash reads pc_property.json under its own mutex and folder: Main must use the same.
        /// </summary>
        [Fact]
        public void MainAgreesWithTheLauncherOnFoldersAndMutexes()
        {
            Assert.True(MainInfo.IsBrirarel);
            Assert.Equal(AppInfo.GetProgramDataDir("/pd"), MainInfo.GetProgramDataDir("/pd"));
            Assert.Equal(AppInfo.GetUserDataDir("/ud"), MainInfo.GetUserDataDir("/ud"));
            Assert.Equal(AppInfo.ProgramDataMutexName, MainInfo.ProgramDataMutexName);
            Assert.Equal(AppInfo.UserDataMutexName, MainInfo.UserDataMutexName);
            Assert.Equal(AppInfo.CtiConnectMutexName, MainInfo.CtiConnectMutexName);
        }
    }
}
