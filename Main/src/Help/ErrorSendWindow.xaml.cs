/*
 * Lets the user describe an error and send it, with the error log text and PC information, to the
 * help API. PC information can be saved to error_pc.info by PrepareErrorPcInfo; on a later run
 * CheckSavedInfo loads it, marks it as a resend, deletes the file and offers to send it, passing
 * the loaded info into a new window. Closing the window deletes that file whether or not anything
 * was sent. PC data that fails to collect becomes null, or error strings inside the drive and
 * security lists, rather than an exception.
 */
using Main.Data;
using Main.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UtilitiesLib;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using VcDic = System.Collections.Generic.Dictionary<int,int>;
using ErrorPcInfoA = WebApiCommon.Help.ErrorPcInfo;

namespace Main.Help
{
	/// <summary>
	/// ErrorSendWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class ErrorSendWindow : Window
	{
		readonly UiGlobal  _uiGlobal;
		readonly bool	   _isUnexpectedError;
		readonly ErrorPcInfoA _errorPcInfo;

		public ErrorSendWindow( UiGlobal uiGlobal, bool isUnexpectedError, ErrorPcInfoA errorPcInfo = null )
		{
			InitializeComponent();

			_uiGlobal          = uiGlobal;
			_isUnexpectedError = isUnexpectedError;
			_errorPcInfo = errorPcInfo;

			// For unexpected errors the phenomenon text is prefilled.
			if ( isUnexpectedError )
				PhenomenonTextBox.Text = "「予期せぬエラーです。」のメッセージが出て、プログラムが終了する。";


			SendButton		.Click	+= SendButtonClick;
			CancelButton	.Click	+= (a,b) => Close();
			// Any close, by send or cancel, deletes the saved PC info file so it is not offered
			// again.
			Closed			+= (a,b) => DeleteErrorInfo();
		}

		async void SendButtonClick( object sender, RoutedEventArgs args )
		{
			if ( !HasText(OperationTextBox) )		{ MessageBox.Show( this, "操作内容を記入して下さい。" );	return; }
			// The phenomenon is required only while its text box is visible.
			if ( PhenomenonTextBox.IsVisible && !HasText(PhenomenonTextBox) )	{ MessageBox.Show( this, "現象を記入して下さい。" );	return; }

			// Disabling the window blocks a second send while the request is awaited.
			IsEnabled = false;

			try
			{
				// A false result and an exception get different messages; either way the window is
				// re-enabled and closed afterwards.
				bool success = await Send( OperationTextBox.Text, PhenomenonTextBox.Text, _isUnexpectedError );
				MessageBox.Show( this, success ? "送信しました。ご協力ありがとうございます。" : "送信出来ませんでした。しばらくしてからやり直してください。" );
			}
			catch ( Exception exc ) when (exc.CanCatch())
			{
				MessageBox.Show( this, "送信に失敗しました。" );
			}

			IsEnabled = true;
			Close();
		}

		async Task<bool> Send( string operationText, string phenomenonText, bool isUnexpectedError )
		{
			var send = new WebApiCommon.Help.ErrorInfoRequest
			{
				DateTime = DateTime.Now.ToString("yyyy/MM/dd H:mm:ss"),
				OperationText = operationText, 
				PhenomenonText = phenomenonText, 
				IsUnexpectedError = isUnexpectedError,
				ErrorText = GetErrorText(),
				PcInfo = _errorPcInfo ?? GetPcInfo(_uiGlobal)
			};

			var helper = new NetHelper();
			var uri = new Uri(AppData.AppSetting.GetHelpApiUrl() + "SendErrorInfo");
			var rsp = await helper.ApiPostAsync<WebApiCommon.Help.ErrorInfoResponse,WebApiCommon.Help.ErrorInfoRequest>( uri, send );

			// Success needs a response whose HasError is false; a null response counts as failure.
			return rsp?.HasError == false;
		}
		
		static string GetErrorText()
		{
			var path = App.GetErrorTextPath();

			// A missing error log is sent as a placeholder string instead of failing.
			return File.Exists( path ) ? File.ReadAllText(path) : "-- not exist --";
		}

		static string GetErrorPcInfoPath()
		{
			return Path.Combine( AppData.UserDataDir, "error_pc.info" );
		}

		public static ErrorPcInfoA PrepareErrorPcInfo( UiGlobal uiGlobal )
		{
			var errorPcInfo = GetPcInfo(uiGlobal);
			// Collection failure returns null, and then no file is written.
			if ( errorPcInfo != null )
			{
				var path = GetErrorPcInfoPath();
				JsonUtility.SaveObject( errorPcInfo, path );
			}

			return errorPcInfo;
		}

		static void DeleteErrorInfo()
		{
			var path = GetErrorPcInfoPath();
			FileUtility.SafeDeleteFile( path );
		}

		public static void CheckSavedInfo( UiGlobal uiGlobal, System.Action startedAction )
		{
			var path = GetErrorPcInfoPath();
			var errorPcInfo = JsonUtility.LoadObject<WebApiCommon.Help.ErrorPcInfo>( path );
			if ( errorPcInfo == null )
				return;

			// The file is deleted before asking, so answering No drops the saved info for good.
			errorPcInfo.Resend = true;
			DeleteErrorInfo();
			startedAction();

			var rslt = uiGlobal.ShowMessage( "以前の実行で送信できなかったエラー情報があります。送信しますか？", "エラー送信の確認", MessageBoxButton.YesNo );
			if ( rslt != MessageBoxResult.Yes )
				return;

			var win = new ErrorSendWindow(uiGlobal, false, errorPcInfo)
			{
				WindowStartupLocation = WindowStartupLocation.CenterScreen
			};
			win.ShowDialog();
		}

		static ErrorPcInfoA GetPcInfo( UiGlobal uiGlobal )
		{
			try
			{
				// Without a container the type is "not open"; an empty ShareDbId means a
				// standalone DB.
				var dbType		= uiGlobal?.HasContainer == true ? uiGlobal.Db.ShareDbId.IsEmpty ? "Standalone DB" : "Share DB" : "not open";
				var shareDb		= uiGlobal?.HasContainer == true ? (long?)uiGlobal.Db.ShareDbId.Value : (long?)null;
				var dbVer = uiGlobal?.HasContainer == true ? uiGlobal.Db.AppVersion?.ToString() : "-";
				var computer   = new Microsoft.VisualBasic.Devices.ComputerInfo();
				var sdata = AppData.GetSData();
				var errorPcInfo = new ErrorPcInfoA
				{
					TotalPhysicalMemory = GetMbString(computer.TotalPhysicalMemory),
					ProcessorCount      = Environment.ProcessorCount,
					DriveFreeGB         = GetDriveFreeGBytes(),
					Is64Bit             = Environment.Is64BitProcess,
					OsVersion           = Environment.OSVersion.VersionString,
					CultureName         = System.Globalization.CultureInfo.CurrentCulture.Name,
					IsPro               = uiGlobal?.Restriction.IsPro,
					Terminal            = AppData.GetTermData().Terminal.Id,
					PcIdCode            = AppData.PcId.Code,
					HasVc				= AppData.HasVcOfPcId(),
					DbType              = dbType,
					ShareDb				= shareDb,
					DbVer               = dbVer,
					SdataCc				= GetDictionaryString( sdata.Cc ),
					SecuritySoftware	= GetSecuritySoftware(),
				};
				return errorPcInfo;
			}
			catch ( Exception exc ) when (exc.CanCatch())
			{
				// Any catchable failure while collecting gives null instead of partial info.
				return null;
			}
		}

		static string[] GetDriveFreeGBytes()
		{
			string[] result;
			try
			{
				var list   = new List<string>();
				var drives = Directory.GetLogicalDrives();
				for ( int n = 0; n < drives.Length; n++ )
				{
					var name = drives[n];
					var info = new DriveInfo(name);
					if ( info.IsReady )
						list.Add( name + " " + GByte(info.TotalFreeSpace) + " / " + GByte(info.TotalSize) );
				}
			
				result = list.ToArray();
			}
			catch ( Exception exc )
			{
				// A failure is returned as a one-item array describing the exception.
				result = new[] { "Error: " + exc.GetType().Name + ": " + exc.Message };
			}

			return result;
		} 

		/// <summary>
		/// Bytes are cut to whole MB by integer division, then divided by 1024.0; 5,368,709,120
		/// bytes gives 5120 MB, then "5.0".
		/// </summary>
		static string GByte( long size ) { return (size / 1024 / 1024 / 1024.0).ToString("#,###.0"); }

		static string GetDictionaryString( VcDic dic )
		{
			// Pairs are sorted by key and written as key:value joined by commas; null or empty
			// gives "-".
			return dic == null || dic.Count == 0 ? "-" : string.Join( ", ", dic.OrderBy(pair => pair.Key).Select(pair=>$"{pair.Key}:{pair.Value}") );
		}
		
		static string GetMbString( ulong size )
		{
			// 8,589,934,592 bytes gives 8192, formatted "8,192MB".
			return string.Format( "{0:#,###}MB", size / 1024 / 1024 );
		}

		static bool HasText( TextBox textBox )
		{
			return (textBox.Text ?? "").Trim().Length > 0;
		}

		static string[] GetSecuritySoftware()
		{
			try
			{
				var computerName   = Environment.MachineName;
				var wmiNameSpace   = @"\\" + computerName + @"\root\SecurityCenter2";
				var wmiQuery       = @"SELECT * FROM AntivirusProduct";
				var searcher       = new ManagementObjectSearcher(wmiNameSpace, wmiQuery);
				// Queries the WMI SecurityCenter2 AntivirusProduct class on this machine and keeps
				// only displayName values that are strings.
				return searcher.Get().OfType<ManagementObject>().Select( obj => obj["displayName"] ).OfType<string>().ToArray();
			}
			catch ( Exception exc )
			{
				return new[] { "Error: " + exc.GetType().Name + ": " + exc.Message };
			}
		}
	}
}
