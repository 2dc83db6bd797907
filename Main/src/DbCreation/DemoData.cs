using DataStructure;
using DataStructure.Aggregate;
using DataStructure.EditLock;
using DataStructure.Filter;
using DataStructure.Serialization;
using InfoBase;
using Main.Data;
using Main.Parts.Aggregate;
using Main.Parts.Filter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Main.DbCreation
{
	public class DemoData
	{
		#region Fields

		private const int CustomerCount = 30;
		private const int CallHistoryCount = 300;
		private const int ReservationCount = 150;
		private const int OrderCount = 150;
		private const int OrderCommodityDetailDivide = 2;
		private const int OrderCommodityMax = 15;
		private const int ProjectCount = 120;
		private const int InquiryCcount = 30;

		private readonly List<string> m_telList = new List<string>();
		private readonly IDatabase m_db;
		private readonly Func<string, ZipAddress> m_lookupZipAddressFunc;
		private List<CustomerInfo> m_customerInfoList;

		#endregion

		#region Properties, Indexers

		public DbCreationData Data { get; }

		#endregion

		#region Constructor

		private DemoData(DbCreationData data, IDatabase db, Func<string, ZipAddress> lookupZipAddressFunc)
		{
			Data = data;
			m_db = db;
			m_lookupZipAddressFunc = lookupZipAddressFunc;
		}

		#endregion

		#region Methods

		private string AddTel(string tel)
		{
			m_telList.Add(tel);
			return tel;
		}

		public static CreationTable GetDefaultTableType(DemoType demoType)
		{
			switch (demoType)
			{
				case DemoType.Project:
					return CreationTable.Project;
				default:
					return CreationTable.Customer;
			}
		}

		public static DbCreationData GetCreationData(DemoType demoType, bool isMultiShop)
		{
			var result = new DbCreationData();
			SetupData(result, demoType, isMultiShop);
			return result;
		}

		public static void SetupData(DbCreationData data, DemoType demoType, bool isMultiShop)
		{
			// 初期化
			data.SaveCallHistory = data.UseCti
				= data.UseDefinedTables = data.ShopTable = data.InquiryTable = data.ProjectTable
				= data.ReservationTable = data.ReservationCourse = data.ReservationPlace
				= data.OrderTable = data.OrderCommodityStock = data.OrderDriver = false;
			// デフォルトのデータは空
			if (demoType == DemoType.None) return;
			// 設定
			data.UseImeAutoMode = true;
			data.UseDefinedTables = true;
			if (isMultiShop) data.ShopTable = true;
			switch (demoType)
			{
				case DemoType.CustomerList:
					data.SaveCallHistory = data.UseCti = true;
					break;
				case DemoType.Inquiry:
					data.SaveCallHistory = data.UseCti = true;
					data.InquiryTable = true;
					break;
				case DemoType.Project:
					data.ProjectTable = true;
					break;
				case DemoType.Reservation:
					data.SaveCallHistory = data.UseCti = true;
					data.ReservationTable = true;
					data.ReservationCourse = true;
					break;
				case DemoType.Order:
					data.SaveCallHistory = data.UseCti = true;
					data.OrderTable = true;
					data.OrderCommodityStock = true;
					data.OrderDriver = true;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(demoType));
			}
		}

		// デモデータを作成
		public static DemoData CreateData(MainContainer mainContainer, DemoType demoType, bool isMultiShop, Func<string, ZipAddress> lookupZipAddressFunc)
		{
			var dbCreationData = GetCreationData(demoType, isMultiShop);
			var setting = DbCreator.CreateDbData(mainContainer, dbCreationData, saveToDataStore: false, isDemo: true);
			var db = mainContainer.Db;
			var result = new DemoData(dbCreationData, db, lookupZipAddressFunc);
			result.CreateDataInternal(dbCreationData, setting, db);
			return result;
		}

		private void CreateDataInternal(DbCreationData data, CreationSetting setting, IDatabase db)
		{
			foreach (var item in setting.GetTableItems())
			{
				// トランザクションの作成
				var transaction = DbCreator.CreateTransaction(db);
				using (db.BeginAccessLock())
				{
					var tableCreator = new RecordCreator(setting.GetTable(db, item), transaction);
					switch (item.Creation)
					{
						case CreationTable.Shop:
							CreateShop(tableCreator);
							break;
						case CreationTable.Customer:
							CreateCustomer(tableCreator);
							break;
						case CreationTable.CallHistory:
							CreateCallHistory(tableCreator);
							break;
						case CreationTable.Reservation:
							CreateReservation(tableCreator, setting.UseCti);
							break;
						case CreationTable.ReservationCourse:
							CreateReservationCourse(tableCreator);
							break;
						case CreationTable.ReservationRoom:
							CreateReservationPlace(tableCreator);
							break;
						case CreationTable.Order:
							CreateOrder(tableCreator, setting.UseCti, setting.HasOrderDriver);
							break;
						case CreationTable.OrderCommodity:
							CreateOrderCommodity(tableCreator);
							break;
						case CreationTable.CommodityStock:
							CreateCommodityStock(tableCreator);
							break;
						case CreationTable.Project:
							CreateProject(tableCreator);
							break;
						case CreationTable.ProjectProgress:
							CreateProjectProgress(tableCreator);
							break;
						case CreationTable.Inquiry:
							CreateInquiry(tableCreator, setting.UseCti);
							break;
						case CreationTable.Staff:
							CreateStaff(tableCreator);
							break;
					}
					if (transaction.HasContents == false)
					{
						// ロックを解除して続ける
						foreach (var lockNo in transaction.GetLockNos())
						{
							db.EditUnlockAsync(lockNo);
						}
						continue;
					}
#if DEBUG
					VerifyTransaction(transaction);
#endif
				}

				// 実行
				db.Commit(transaction);
				if (item.Creation == CreationTable.Customer)
				{
					using (db.BeginAccessLock())
					{
						CreateCustomerInfo(db);
					}
				}
			}
		}

		// トランザクション内容の確認
		[Conditional("DEBUG")]
		private static void VerifyTransaction(ITransaction transaction)
		{
			// 正しいトランザクションができるのではないか確認する
			try
			{
				transaction.Check(TransactionCheckType.RealRewriteAndCheck);
			}
			catch (DataStructureException)
			{
			}
		}

		private static object GetValue<T>(IList<T> values, Random rand)
		{
			int index = rand.Next(values.Count);
			return values[index];
		}

		private static object GetValue<T>(IList<T> values, Random rand, Func<double, double> func)
		{
			int index = (int)(func.Invoke(rand.NextDouble()) * values.Count);
			index = Math.Max(0, index);
			index = Math.Min(values.Count - 1, index);
			return values[index];
		}

		private static T[] GetValues<T>(IList<T> values, int count, Random rand)
		{
			var emptyCount = values.Count - count;
			var list = new List<T>(values);
			for (var counter = 0; counter < emptyCount; counter++)
			{
				var index = rand.Next(list.Count);
				list.RemoveAt(index);
			}
			return list.ToArray();
		}

		private static DateTime CreateDate(Random random, int period = 30)
		{
			return DateTime.Today.AddDays(-random.Next(period));
		}

		private static DateTime[] CreateDates(int count, Random random, int max = 30)
		{
			var list = new List<DateTime>();
			var now = DateTime.Today;
			for (var i = 0; i < count; i++)
			{
				now = now.AddDays(-random.Next(max));
				list.Add(now.Date);
			}
			list.Reverse();
			return list.ToArray();
		}

		private static DateTime[] CreateDateTimes(int count, Random random, int unit = 1, int startHour = 9, int endHour = 21, DateTime? endDate = null)
		{
			var list = new List<DateTime>();
			var now = endDate ?? DateTime.Today;
			while (list.Count < count)
			{
				var add = random.Next(60, 36000);
				add /= unit;
				add *= unit;
				now = now.AddSeconds(-add);
				var hour = now.Hour;
				if (hour >= startHour && hour < endHour) list.Add(now);
			}
			list.Reverse();
			return list.ToArray();
		}

		private void CreateShop(RecordCreator creator)
		{
			var nameField = creator.FindRootField("店舗名");
			foreach (var name in DemoValues.GetShopNames())
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(nameField, name);
			}
		}

		private void CreateStaff(RecordCreator creator)
		{
			var nameField = creator.FindRootField("名前");
			var kindField = creator.FindRootField("スタッフ種別");
			var telField = creator.FindRootField("電話番号");
			var memoField = creator.FindRootField("メモ");
			// 登録
			const string memo = "スタッフに関する\nメモ。";
			var names = new[] { "山田", "佐藤", "田中", "佐々木", "林" };
			var kinds = creator.GetValues(CreationValueList.StaffKind);
			for (var counter = 0; counter < names.Length; counter++)
			{
				var name = names[counter];
				var record = creator.CreateRecord();
				record.AddValueAuto(nameField, name);
				var kindIndex = counter * kinds.Length / names.Length;
				record.AddValueAuto(kindField, kinds[kindIndex]);
				var tel = 10001000 + (counter + 1) * 10001;
				record.AddValueAuto(telField, AddTel($"080{tel:d8}"));
				if (counter == 0) record.AddValueAuto(memoField, memo);
			}
		}

		private void CreateCustomer(RecordCreator creator)
		{
			var nameField = creator.FindRootField("名前");
			var kanaField = creator.FindRootField("フリガナ");
			var classField = creator.FindRootField("分類");
			var shopField = creator.FindRootField("登録店舗");
			var telField = creator.FindRootField("電話番号");
			var zipField = creator.FindRootField("郵便番号");
			var addressField = creator.FindRootField("住所");
			var buildingField = creator.FindRootField("建物など");
			var birthdayField = creator.FindRootField("生年月日");
			var genderField = creator.FindRootField("性別");
			var bloodField = creator.FindRootField("血液型");
			var mailField = creator.FindRootField("Eメール");
			var urlField = creator.FindRootField("URL");
			var fileField = creator.FindRootField("ファイル");
			var memoField = creator.FindRootField("メモ");
			var shopList = creator.GetRecordIds(CreationTable.Shop);
			var classValues = creator.GetValues(CreationValueList.CustomerClass);
			var genderValues = creator.GetValues(CreationValueList.Gender);
			var bloodValues = creator.GetValues(CreationValueList.BloodType);
			var memo = "お客様に関する\nメモ。";
			var fileUri = Path.Combine(AppData.ContentsDir, "file.png");
			var random = new Random(0);
			var today = DateTime.Today;
			for (var counter = 0; counter < CustomerCount; counter++)
			{
				var record = creator.CreateRecord();
				var values = DemoValues.GetCustomer(random, genderValues);
				// 名前
				record.AddValueAuto(nameField, values[0]);
				record.SetCalculationAutoInputValue(kanaField, CalculationAutoInputTiming.NewRecordEditing);
				// 分類
				if (classValues != null)
				{
					var rate = 1d / classValues.Length;
					var end = 1 - rate;
					record.AddValueAuto(classField, GetValue(classValues, random, d => d < end ? d : end / 2));
				}
				// 登録店舗
				if (shopList != null) record.AddValueAuto(shopField, GetValue(shopList, random));
				// 電話番号
				var values2 = 12340001 + counter;
				record.AddValueAuto(telField, AddTel($"090{values2:d8}"));
				var isTel2 = random.Next(3) == 0;
				if (isTel2) record.AddValueAuto(telField, AddTel($"03{values2:d8}"));
				// 郵便番号
				var zipCode = DemoValues.GetZipCode(random);
				record.AddValueAuto(zipField, zipCode);
				var zipAddress = m_lookupZipAddressFunc.Invoke(zipCode);
				if (!string.IsNullOrEmpty(zipAddress.Detail))
				{
					record.AddValueAuto(addressField, zipAddress.Detail + "１－２－３");
					record.AddValueAuto(buildingField, DemoValues.GetBuildingAndRoom(random));
				}
				// 生年月
				var age = random.Next(40) + 20;
				var birthday = today.AddYears(-age).AddDays(-random.Next(365));
				record.AddValueAuto(birthdayField, birthday);
				// 性別
				if (genderValues != null)
				{
					record.AddValueAuto(genderField, values[2]);
				}
				// 血液型
				if (bloodValues != null)
				{
					record.AddValueAuto(bloodField, GetValue(bloodValues, random));
				}
				// メール
				if (!string.IsNullOrEmpty(values[1])) record.AddValueAuto(mailField, string.Format(values[1], counter + 1));
				// URL
				record.AddValueAuto(urlField, "https://www.sample-site.example/url_sample/");
				// ファイル
				record.AddValueAuto(fileField, fileUri);
				// メモ
				if (counter == 0) record.AddValueAuto(memoField, memo);
			}
		}

		private void CreateCustomerInfo(IDatabase db)
		{
			// 検索でよく使うので取得しておく
			var table = db.FindTable(CreationTable.Customer.Name());
			var telField = table.FindRootField("電話番号");
			var shopField = table.FindRootField("登録店舗")?.Id ?? FieldId.Empty;
			m_customerInfoList = new List<CustomerInfo>();
			foreach (var recordId in table.GetAllRecordIdList())
			{
				var record = table.GetRecord(recordId);
				var tel = record.GetCellFirstValue(telField) as string;
				var shopId = record.GetCell(shopField, false) as RecordId? ?? RecordId.Empty;
				m_customerInfoList.Add(new CustomerInfo { Id = recordId, Tel = tel, ShopId = shopId });
			}
		}

		private void CreateCallHistory(RecordCreator creator)
		{
			var dateField = creator.FindRootField("着信日時");
			var telField = creator.FindRootField("電話番号");
			var shopField = creator.FindRootField("店舗");
			var shopList = creator.GetRecordIds(CreationTable.Shop);
			var random = new Random(0);
			var dates = CreateDateTimes(CallHistoryCount, random);
			for (var counter = 0; counter < CallHistoryCount; counter++)
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(dateField, dates[counter]);
				record.AddValueAuto(telField, GetValue(m_telList, random));
				if (shopList != null) record.AddValueAuto(shopField, GetValue(shopList, random));
			}
		}

		private void CreateReservation(RecordCreator creator, bool useCti)
		{
			var dateField = creator.FindRootField("予約日時");
			var telField = creator.FindRootField("電話番号");
			var customerField = creator.FindRootField("顧客");
			var staffField = creator.FindRootField("スタッフ");
			var courseField = creator.FindRootField("コース");
			var placeField = creator.FindRootField("部屋");
			var shopField = creator.FindRootField("店舗");
			var staffList = creator.GetRecordIds(CreationTable.Staff);
			var courseList = creator.GetRecordIds(CreationTable.ReservationCourse);
			var placeList = creator.GetRecordIds(CreationTable.ReservationRoom);
			var shopList = creator.GetRecordIds(CreationTable.Shop);
			var random = new Random(0);
			var today = DateTime.Today.AddDays(2);
			var dates = CreateDateTimes(ReservationCount, random, 1800, endDate: today);
			for (var counter = 0; counter < ReservationCount; counter++)
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(dateField, dates[counter]);
				var info = (CustomerInfo)GetValue(m_customerInfoList, random);
				record.AddValueAuto(telField, info.Tel);
				record.AddValueAuto(customerField, info.Id);
				if (staffList != null) record.AddValueAuto(staffField, GetValue(staffList, random));
				if (courseList != null) record.AddValueAuto(courseField, GetValue(courseList, random));
				if (placeList != null) record.AddValueAuto(placeField, GetValue(placeList, random));
				if (shopList != null) record.AddValueAuto(shopField, GetValue(shopList, random));
			}
		}

		private void CreateReservationCourse(RecordCreator creator)
		{
			var nameField = creator.FindRootField("コース名");
			var minField = creator.FindRootField("時間(分)");
			var priceField = creator.FindRootField("料金");
			var memoField = creator.FindRootField("メモ");
			Action<string, double, double, string> add = (name, min, price, memo) =>
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(nameField, name);
				record.AddValueAuto(minField, min);
				record.AddValueAuto(priceField, price);
				if (!string.IsNullOrEmpty(memo)) record.AddValueAuto(memoField, memo);
			};
			add("指圧", 30, 2000, null);
			add("指圧", 60, 4000, null);
			add("フットケア", 30, 3000, null);
			add("アロママッサージ", 60, 7000, null);
			add("アロママッサージ", 90, 10000, null);
			add("タイ古式マッサージ", 60, 8000, null);
			add("タイ古式マッサージ", 120, 16000, null);
		}

		private void CreateReservationPlace(RecordCreator creator)
		{
		}

		private void CreateOrder(RecordCreator creator, bool useCti, bool hasOrderDriver)
		{
			var dateField = creator.FindRootField("注文日");
			var telField = creator.FindRootField("電話番号");
			var customerField = creator.FindRootField("顧客");
			var driverField = creator.FindRootField("ドライバー");
			var memoField = creator.FindRootField("メモ");
			var shopField = creator.FindRootField("店舗");
			var bandTable = creator.FindBand("明細");
			var commodityField = bandTable.FindField("商品");
			var countField = bandTable.FindField("数量");
			var noteField = bandTable.FindField("備考");
			var staffList = creator.GetRecordIds(CreationTable.Staff);
			var commodityList = creator.GetRecordIds(CreationTable.OrderCommodity);
			var shopList = creator.GetRecordIds(CreationTable.Shop);
			var random = new Random(0);
			var dates = CreateDates(OrderCount, random, 5);
			for (var counter = 0; counter < OrderCount; counter++)
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(dateField, dates[counter]);
				var info = (CustomerInfo)GetValue(m_customerInfoList, random);
				record.AddValueAuto(telField, info.Tel);
				record.AddValueAuto(customerField, info.Id);
				if (staffList != null) record.AddValueAuto(driverField, GetValue(staffList, random));
				if (shopList != null) record.AddValueAuto(shopField, GetValue(shopList, random));
				if (commodityList != null)
				{
					var childTable = record.GetChildTable(bandTable.Id);
					using (DebugSetting.BeginToSuppressVerifyEdit())
					{
						var index = -1;
						while ((index += random.Next(1, commodityList.Count / OrderCommodityDetailDivide)) < commodityList.Count)
						{
							var rnd = random.NextDouble();
							var count = (int)Math.Max(1, rnd * rnd * OrderCommodityMax);
							var r = bandTable.CreateRecord();
							r.AddValueAuto(commodityField, commodityList[index]);
							r.AddValueAuto(countField, (double)count);
							childTable.AddRecord(r, true);
						}
					}
				}
			}
		}

		private void CreateOrderCommodity(RecordCreator creator)
		{
			var nameField = creator.FindRootField("商品名");
			var priceField = creator.FindRootField("単価");
			var memoField = creator.FindRootField("メモ");
			Action<string, double, string> add = (name, price, memo) =>
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(nameField, name);
				record.AddValueAuto(priceField, price);
				if (!string.IsNullOrEmpty(memo)) record.AddValueAuto(memoField, memo);
			};
			add("シャケ弁当", 390, null);
			add("チキン南蛮弁当", 480, null);
			add("豚キムチ弁当", 520, null);
			add("ハンバーグ弁当", 550, null);
			add("カツカレー", 780, null);
			add("焼き肉弁当", 900, null);
			add("幕の内弁当", 1000, null);
			add("サラダ", 250, null);
			add("フライドポテト", 150, null);
			add("ドリンク", 100, null);
		}

		private void CreateCommodityStock(RecordCreator creator)
		{
			var dateField = creator.FindRootField("仕入日");
			var commodityField = creator.FindRootField("商品");
			var countField = creator.FindRootField("数量");
			var commodityList = creator.GetRecordIds(CreationTable.OrderCommodity);
			if (commodityList == null || commodityList.Count == 0) return;

			var count = Round10(1125d / (commodityList.Count / 2d / 2d)) + 30;
			var now = DateTime.Today.AddMonths(-10);
			var date = new DateTime(now.Year, now.Month, 1);
			foreach (var commodity in commodityList)
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(dateField, date);
				record.AddValueAuto(commodityField, commodity);
				record.AddValueAuto(countField, count);
			}

			var random = new Random(0);
			var dateList = date.AddMonths(1);
			for (var counter = 0; counter < 5; counter++)
			{
				var index = random.Next(commodityList.Count);
				var commodity = commodityList[index];
				var record = creator.CreateRecord();
				record.AddValueAuto(dateField, dateList);
				record.AddValueAuto(commodityField, commodity);
				record.AddValueAuto(countField, 10d * (random.Next(2) + 1));
				if (random.Next() % 2 == 0) dateList = dateList.AddMonths(1);
			}
		}

		private static double Round10(double d)
		{
			return Math.Round(d / 10) * 10;
		}

		private void CreateProject(RecordCreator creator)
		{
			var nameField = creator.FindRootField("案件名");
			var progressField = creator.FindRootField("進捗");
			var probabilityField = creator.FindRootField("確度");
			var amountField = creator.FindRootField("金額");
			var dateField = creator.FindRootField("日付");
			var customerField = creator.FindRootField("顧客");
			var managerField = creator.FindRootField("担当者");
			var memoField = creator.FindRootField("メモ");
			var shopField = creator.FindRootField("店舗");
			var bandTable = creator.FindBand("コメント");
			var bandDateField = bandTable.FindField("日付");
			var bandCommentField = bandTable.FindField("コメント");
			var accuracyValues = creator.GetValues(CreationValueList.ProjectAccuracy);
			var progressList = creator.GetRecordIds(CreationTable.ProjectProgress);
			var managerList = creator.GetRecordIds(CreationTable.Staff);
			var shopList = creator.GetRecordIds(CreationTable.Shop);
			var random = new Random(0);
			var commentCount = Math.Min(5, DemoValues.ProjectComments.Length);
			for (var counter = 0; counter < ProjectCount; counter++)
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(nameField, GetValue(DemoValues.ProjectNames, random));
				record.AddValueAuto(progressField, GetValue(progressList, random));
				if (accuracyValues != null) record.AddValueAuto(probabilityField, GetValue(accuracyValues, random));
				var amount = (random.Next(1, 100) + 30) * 1000d;
				record.AddValueAuto(amountField, amount);
				record.AddValueAuto(dateField, CreateDate(random, 90));
				var customerInfo = (CustomerInfo)GetValue(m_customerInfoList, random);
				record.AddValueAuto(customerField, customerInfo.Id);
				if (managerList != null) record.AddValueAuto(managerField, GetValue(managerList, random));
				if (shopList != null) record.AddValueAuto(shopField, GetValue(shopList, random));
				// コメント
				var childTable = record.GetChildTable(bandTable.Id);
				var commentDates = CreateDates(random.Next(1, commentCount), random, OrderCommodityMax);
				var comments = GetValues(DemoValues.ProjectComments, commentDates.Length, random);
				for (var i = 0; i < commentDates.Length; i++)
				{
					var commentRecord = bandTable.CreateRecord();
					childTable.AddRecord(commentRecord, true);
					commentRecord.AddValueAuto(bandDateField, commentDates[i]);
					commentRecord.AddValueAuto(bandCommentField, comments[i]);
				}
			}
		}

		private void CreateProjectProgress(RecordCreator creator)
		{
			var noField = creator.FindRootField("No.");
			var nameField = creator.FindRootField("進捗名");
			var saledField = creator.FindRootField("売上対象");

			AddProjectProgress((no, name, yesNo) =>
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(noField, no);
				record.AddValueAuto(nameField, name);
				if (yesNo != null) record.AddValueAuto(saledField, yesNo);
			});
		}

		public static string[] GetProjectProgressNames()
		{
			var result = new List<string>();
			AddProjectProgress((_, name, __) => result.Add(name));
			return result.ToArray();
		}

		private static void AddProjectProgress(Action<double, string, string> addAction)
		{
			addAction(1, "営業中", null);
			addAction(2, "受注", "Yes");
			addAction(3, "入金済", "Yes");
			addAction(99, "失注", null);
		}

		private void CreateInquiry(RecordCreator creator, bool useCti)
		{
			var dateField = creator.FindRootField("受付日");
			var telField = creator.FindRootField("電話番号");
			var customerField = creator.FindRootField("顧客");
			var typeField = creator.FindRootField("種類");
			var contentField = creator.FindRootField("内容");
			var shopField = creator.FindRootField("店舗");
			var typeValues = creator.GetValues(CreationValueList.InquiryType);
			var shopList = creator.GetRecordIds(CreationTable.Shop);
			var random = new Random(0);
			var dates = CreateDateTimes(InquiryCcount, random, 3600);
			for (var counter = 0; counter < InquiryCcount; counter++)
			{
				var record = creator.CreateRecord();
				record.AddValueAuto(dateField, dates[counter]);
				var info = (CustomerInfo)GetValue(m_customerInfoList, random);
				record.AddValueAuto(telField, info.Tel);
				record.AddValueAuto(customerField, info.Id);
				var type = GetValue(typeValues, random);
				record.AddValueAuto(typeField, type);
				var content = GetInquiryContent(type as string, random);
				record.AddValueAuto(contentField, content);
				if (shopList != null) record.AddValueAuto(shopField, GetValue(shopList, random));
			}
		}

		private static readonly string[] InquiryTargets = new[] { "食洗機", "ロボット掃除機", "パソコン", "液晶テレビ", "ネットワークコンポ" };
		private static readonly string[] InquiryAsk = new[] { "使い方が分からない", "電源の入れ方がわからない", "保証期間を教えて欲しい" };
		private static readonly string[] InquiryReq = new[] { "もっと軽くして欲しい", "もっと小さくして欲しい", "もっと使いやすくして欲しい" };
		private static readonly string[] InquiryClaim = new[] { "３日で壊れた", "初期不良のようだ", "電源が入らなくなった", "全く動かなくなった" };

		private static string GetInquiryContent(string inquiryType, Random rand)
		{
			var target = GetValue(InquiryTargets, rand);
			switch (inquiryType)
			{
				case "質問":
					return $"{target}の{GetValue(InquiryAsk, rand)}。";
				case "要望":
					return $"{target}を{GetValue(InquiryReq, rand)}。";
				case "クレーム":
					return $"{target}が{GetValue(InquiryClaim, rand)}。";
				default:
					return null;
			}
		}

		public FilterContent GetFilterContent(CreationTable creationTable)
		{
			var db = m_db;
			var conditionList = new List<ConditionContent>();
			GetShopFilter(conditionList, db, creationTable.Name());
			if (creationTable == CreationTable.Reservation) GetReservationDateFilter(conditionList, db);
			if (conditionList.Count == 0) return null;
			var group = new ConditionGroupContent { GroupType = GroupType.Root, Conditions = conditionList.ToArray() };
			return new FilterContent { IsFilterOpened = true, Root = group };
		}

		private static void GetShopFilter(List<ConditionContent> conditionList, IDatabase db, string tableName)
		{
			var table = db.FindTable(tableName);
			var shopField = table?.FindRootField("店舗");
			if (shopField == null) return;
			var condition = ConditionContent.Create(table.Id, shopField.Id, FilterOperator.NotEquals);
			conditionList.Add(condition);
		}

		private static void GetReservationDateFilter(List<ConditionContent> conditionList, IDatabase db)
		{
			var table = db.FindTable(CreationTable.Reservation.Name());
			var dateField = table?.FindRootField("予約日時");
			if (dateField == null) return;
			var condition = ConditionContent.Create(table.Id, dateField.Id, FilterOperator.NotEquals);
			condition.DateTimeTicks = DateTime.Today.Ticks;
			conditionList.Add(condition);
		}

		public AggregateContent GetAggregateContent(CreationTable creationTable)
		{
			return GetAggregateContent(creationTable, m_db);
		}

		public static AggregateContent GetAggregateContent(CreationTable creationTable, IDatabase db)
		{
			var list = new List<AggregateItemContent>();
			switch (creationTable)
			{
				case CreationTable.Project:
					GetProjectAggregateContent(list, db);
					break;
				case CreationTable.Reservation:
					GetReservationAggregateContent(list, db);
					break;
				case CreationTable.Order:
					GetOrderAggregateContent(list, db);
					break;
			}
			if (list.Count <= 0) return null;
			return new AggregateContent { Items = list.ToArray() };
		}

		private static void GetProjectAggregateContent(List<AggregateItemContent> itemList, IDatabase db)
		{
			// 集計
			var amountField = db.FindTable(CreationTable.Project.Name())?.FindRootField("金額");
			if (amountField != null)
			{
				itemList.Add(GetYenFormatAggregateItemContent(amountField, AggregateType.Avg));
				itemList.Add(GetYenFormatAggregateItemContent(amountField, AggregateType.Sum));
			}
		}

		private static void GetReservationAggregateContent(List<AggregateItemContent> itemList, IDatabase db)
		{
			// 集計
			var table = db.FindTable(CreationTable.Reservation.Name());
			var minField = table?.FindRootField("時間(分)");
			if (minField != null)
			{
				itemList.Add(new AggregateItemContent
				{
					Field = minField.Id.Value,
					AggregateType = AggregateType.Avg,
					DataFormat = DataFormat.CustomNumber,
					CustomNumberFormat = CustomNumberFormatContent.GetInstance(new CustomNumberFormat())
				});
			}
			var priceField = table?.FindRootField("料金");
			if (priceField != null) itemList.Add(GetYenFormatAggregateItemContent(priceField, AggregateType.Sum));
		}

		private static void GetOrderAggregateContent(List<AggregateItemContent> itemList, IDatabase db)
		{
			// 集計
			var amountField = db.FindTable(CreationTable.Order.Name())?.FindRootField("合計");
			if (amountField != null)
			{
				itemList.Add(GetYenFormatAggregateItemContent(amountField, AggregateType.Avg));
				itemList.Add(GetYenFormatAggregateItemContent(amountField, AggregateType.Sum));
			}
		}

		internal static AggregateItemContent GetYenFormatAggregateItemContent(IField field, AggregateType aggregateType)
		{
			return new AggregateItemContent
			{
				Field = field.Id.Value,
				AggregateType = aggregateType,
				DataFormat = DataFormat.CustomNumber,
				CustomNumberFormat = CustomNumberFormatContent.GetInstance(CustomNumberFormat.GetYenFormat())
			};
		}

		internal static AggregateItemContent GetAvgAggregateItemContent(IField field, int floatingPoint = 1)
		{
			return new AggregateItemContent
			{
				Field = field.Id.Value,
				AggregateType = AggregateType.Avg,
				DataFormat = DataFormat.CustomNumber,
				CustomNumberFormat = CustomNumberFormatContent.GetInstance(new CustomNumberFormat(floatingPoint, null, true, false, false))
			};
		}

		private class CustomerInfo
		{
			public RecordId Id { get; set; }
			public string Tel { get; set; }
			public RecordId ShopId { get; set; }
		}
		#endregion
	}
}
