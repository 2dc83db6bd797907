/*
 * Holds an application version that never changes and a function version that Update can only
 * raise.
 */
using CommonData;

namespace DataStructure.Util
{
	public class VersionContext
	{
		public VersionInfo FunctionVer { get; private set; }
		public VersionInfo AppVer { get; }

		public VersionContext(VersionInfo functionVer, VersionInfo appVer)
		{
			FunctionVer = functionVer;
			AppVer = appVer;
		}

		public VersionContext(string functionVerStr, string appVerStr) : this(VersionInfo.Parse(functionVerStr), VersionInfo.Parse(appVerStr))
		{
		}

		public VersionContext Duplicate()
		{
			return new VersionContext(FunctionVer, AppVer);
		}

		public string GetFunctionVerString()
		{
			return FunctionVer?.ToString();
		}

		/// <summary>
		/// Takes ver when no function version is set or when the current one is lower; an equal or
		/// lower ver leaves it unchanged.
		/// </summary>
		public void Update(VersionInfo ver)
		{
			if (FunctionVer == null)
				FunctionVer = ver;
			else if (FunctionVer.IsLessThan(ver))
				FunctionVer = ver;
		}
	}
}
