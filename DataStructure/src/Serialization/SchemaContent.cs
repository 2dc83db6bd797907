#nullable enable
using System.Linq;
using CommonData;
using DataStructure.Impl;
using DataStructure.Util;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class SchemaContent : ActionContent
	{
		#region フィールド

		/// <summary>
		/// Ageを取得／設定します。
		/// </summary>
		public long Age { get; set; }

		/// <summary>
		/// キャプション項目のField ID（InternalName）を取得／設定します。
		/// </summary>
		public int CaptionId { get; set; }

		/// <summary>
		/// BandContentの配列を取得／設定します。
		/// </summary>
		public BandContent[] Bands { get; set; }

		/// <summary>
		/// Bandsのパーツと合わせた最大バンドIDを取得／設定します。
		/// </summary>
		public int MaxBandId { get; set; }

		/// <summary>
		/// SchemaContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public SchemaContent()
		{
		}

		/// <summary>
		///     SchemaContentクラスの新しいインスタンスを初期化します。
		///     SchemaContentが使用する各プロパティは、引数で渡されたImplSchemaの値で初期化されます。
		/// </summary>
		/// <param name="schema">値を格納するImplSchemaを指定してください。</param>
		internal SchemaContent(IImplSchema schema)
		{
			// Age is copied as is so the receiving side can compare it with its own schema age.
			Age = schema.Age;
			CaptionId = schema.CaptionFieldId.Value;

			// Bands follow the order returned by GetAllBandIds; each entry is built from the band
			// of that ID.
			Bands = schema.GetAllBandIds().Select(id => new BandContent(schema.GetImplBand(id))).ToArray();

			// Kept apart from Bands because the maximum also counts band parts, so it can exceed
			// every ID listed here.
			MaxBandId = schema.GetMaxBandId();
		}

		/// <summary>
		/// キャプション項目のフィールドを指すFieldIdを返します。
		/// </summary>
		/// <remarks>
		/// スキーマは DB やテーブルに依存しないので、状況に応じて本メソッドを使用します。
		/// </remarks>
		/// <param name="table">対象のTableを指定してください。</param>
		/// <seealso cref="FieldId.Get(ITable,int)"/>
		public FieldId GetCaptionId(ITable table)
		{
			return FieldId.Get(table, CaptionId);
		}

		#endregion フィールド

		#region ActionContent の実装

		/// <summary>
		///     コンテキスト情報を API リクエスト内で共有するための拡張ポイントのメソッドです。
		///     本メソッドによって各種コンテンツで SharedContext を共有するように再帰的な走査を行います。
		/// </summary>
		/// <param name="context">コンテキスト共有オブジェクトのSharedContextを指定してください。</param>
		protected override void TraverseSettingContext(SharedContext context)
		{
			// Bands is null on a content built with the parameterless constructor and never
			// filled, so the walk stops here.
			if (Bands == null)
			{
				return;
			}
			foreach (var band in Bands)
			{
				band?.SetContext(context);
			}
		}

		#endregion ActionContent の実装

		#region バージョン情報管理

		/// <summary>
		/// Schemaの機能に基づいた、最小バージョンを取得する、コンテキストを使用する拡張ポイントのメソッドです。
		/// </summary>
		/// <param name="context">versionContextを指定してください。</param>
		/// <param name="tableId">作業中のTableIdを指定してください。</param>
		public void GetFunctionVersion(VersionContext context, int tableId)
		{
			if (Bands == null)
			{
				return;
			}
			// Only the highest of these three versions that the app already meets is applied: an
			// app at 3.2.0 or above gets 3.2.0, one between 3.0.0 and 3.2.0 gets 3.0.0.
			if (!VersionInfo.Ver3_2_0.IsGreaterThan(context.AppVer))
			{
				context.Update(VersionInfo.Ver3_2_0);
			}
			else if (!VersionInfo.Ver3_0_0.IsGreaterThan(context.AppVer))
			{
				context.Update(VersionInfo.Ver3_0_0);
			}
			else if (!VersionInfo.Ver2_3_0.IsGreaterThan(context.AppVer))
			{
				context.Update(VersionInfo.Ver2_3_0);
			}

			// Each band can raise the version further; a null entry is skipped.
			foreach (var band in Bands)
			{
				// Nullの場合がある。
				band?.GetFunctionVersion(context, tableId);
			}
		}

		#endregion バージョン情報管理
	}
}
