/*
 * Holds connection options and tracks two values learned during a download: the maximum ages and
 * the unique properties. Each setter fills its value only while Downloading and only once, and
 * GetAgeCheckOption turns the current state into an AgeCheckOption.
 */
using System;

using WebApiCommon.Db;
using WebApiCommon.ShareSpace;

using DataStructure.Net;

namespace DataStructure
{
	public class DbConnectionParam
	{
		public Action<DbConnectionEvent>	EventHandler		{ get; }
		public AgesInfo						MaxAgesInfo			{ get; private set; }
		public bool							Downloading			{ get; }
		public UserLoginContent				UserLoginContent	{ get; }
		public DbUniquePropertiesContent	UniqueProperties	{ get; private set; }

		public DbConnectionParam( Action<DbConnectionEvent> eventHandler, AgesInfo maxAgesInfo = null, bool downloading = false, UserLoginContent userLoginContent = null )
		{
			EventHandler		= eventHandler;
			MaxAgesInfo			= maxAgesInfo;
			Downloading			= downloading;
			UserLoginContent	= userLoginContent;
		}

		public void SetUniqueProperties( DbUniquePropertiesContent uniqueProperties )
		{
			if( !Downloading || UniqueProperties != null ) return;
			// Null becomes an empty content, so RequestUniqueProperties turns false and the value
			// is not requested again.
			UniqueProperties = uniqueProperties ?? new DbUniquePropertiesContent();
		}

		public void SetDownloadedAges( long dbAge, long settingAge )
		{
			if( !Downloading || MaxAgesInfo != null ) return;
			MaxAgesInfo = new AgesInfo( dbAge, settingAge );
		}

		/// <summary>
		/// Returns null when no ages were given and no download runs; otherwise missing ages become
		/// long.MaxValue, e.g. downloading with no ages yields both maxima at long.MaxValue and
		/// RequestUniqueProperties true.
		/// </summary>
		public AgeCheckOption GetAgeCheckOption()
		{
			if( MaxAgesInfo == null && !Downloading ) return null;

			return new AgeCheckOption {
				DbAgeMax				= MaxAgesInfo?.DbAge      ?? long.MaxValue,
				SettingAgeMax			= MaxAgesInfo?.SettingAge ?? long.MaxValue,
				RequestUniqueProperties	= Downloading && UniqueProperties == null,
			};
		}
	}

	public class AgesInfo
	{
		public long DbAge		{ get; }
		public long SettingAge	{ get; }

		public AgesInfo( long dbAge, long settingAge )
		{
			DbAge		= dbAge;
			SettingAge	= settingAge;
		}
	}
}
