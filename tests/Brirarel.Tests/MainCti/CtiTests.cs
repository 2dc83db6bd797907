using System;
using System.Linq;
using Brirarel.Tests.DataStructure;
using Cti;
using DataStructure;
using DataStructure.Config;
using Main.Cti;
using Main.Cti.Popup;
using UtilitiesLib.Basic;
using WebApiCommon.VerInfo;
using Xunit;

namespace Brirarel.Tests.MainCti
{
    public class CtiTests
    {
        /// <summary>
        /// A customer table searched by its telephone field, as CtiManager registers the index
        /// (SetRecordIndex) and CtiPopupManager looks the caller up (CtiTelSearchResult.Get).
        /// </summary>
        private static CtiSettingData SearchSetting(TestDb t, ITable table, bool isUsed = true)
        {
            var setting = new CtiSettingData { UseCti = true };
            setting.Popup.UseSearch = true;
            setting.Popup.Search = new[]
            {
                new SearchSetting { IsUsed = isUsed, SearchTableId = table.Id, SearchFieldId = table.FindRootField("電話番号").Id },
            };
            using (t.Db.BeginAccessLock())
            {
                t.Db.SetRecordIndex("Main.Cti.CtiManager", setting.GetSearchFieldDictionary());
            }
            return setting;
        }

        private static CtiTelSearchResult Search(TestDb t, CtiSettingData setting, TelInfo telInfo)
        {
            using (t.Db.BeginAccessLock())
            {
                // Only the valid settings are searched; the isUsed: false setting is not among
                // them.
                return CtiTelSearchResult.Get(setting.Popup.GetValidSearchSettings(), telInfo, t.Db);
            }
        }

        [Fact]
        public void CallerNumberFindsTheRecordThroughTheTelephoneIndex()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("電話番号", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前", "電話番号" },
                new object[] { "山田", "0311111111" }, new object[] { "佐藤", "0622222222" }, new object[] { "鈴木", "0311111111" });
            table = t.Db.FindTable("顧客");
            var setting = SearchSetting(t, table);

            var result = Search(t, setting, new TelInfo(CtiType.Simulator, "0311111111"));

            // There is one item per search setting, holding every matching record. 山田 and 鈴木 share
            // the number and appear in the order they were added.
            var item = Assert.Single(result.Items);
            var names = item.RecordIds.Select(id => table.GetRecord(id).GetCell(table.FindRootField("名前").Id)).ToArray();
            Assert.Equal(new object[] { "山田", "鈴木" }, names);
            Assert.False(Search(t, setting, new TelInfo(CtiType.Simulator, "0999999999")).HasItem);
        }

        [Fact]
        public void UnusedSearchAndAnonymousCallFindNothing()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("電話番号", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前", "電話番号" }, new object[] { "山田", "0311111111" });
            table = t.Db.FindTable("顧客");

            var unused = SearchSetting(t, table, isUsed: false);
            // An unused setting gives no field to index.
            Assert.Empty(unused.GetSearchFieldDictionary());
            Assert.False(Search(t, unused, new TelInfo(CtiType.Simulator, "0311111111")).HasItem);

            var used = SearchSetting(t, table);
            // A caller ID that is not a number finds nothing.
            Assert.False(Search(t, used, new TelInfo(CtiType.Simulator, "P")).HasItem);
        }

        [Fact]
        public void RepeatedCallEventIsDropped()
        {
            var controller = new CallEventController();
            var call = new TelInfo(CtiType.AlohaND5, "0311111111");

            // Events are dropped by port and number: the same number on the same port is dropped,
            // while a different number or port passes.
            Assert.True(controller.IsAvailableEvent("COM3", call));
            Assert.False(controller.IsAvailableEvent("COM3", new TelInfo(CtiType.AlohaND5, "0311111111")));
            Assert.True(controller.IsAvailableEvent("COM3", new TelInfo(CtiType.AlohaND5, "0622222222")));
            Assert.True(controller.IsAvailableEvent("COM4", new TelInfo(CtiType.AlohaND5, "0311111111")));
        }

        [Fact]
        public void CallReportedOnEveryRingGivesOnePopup()
        {
            // A mobile reports the caller (+CLIP) every 3 s while it rings.
            var controller = new CallEventController();
            // The event time is passed in, so the result does not depend on the clock.
            var start = DateTime.Now;
            var popups = new[] { 0, 3, 6, 9, 12 }.Count(s => controller.IsAvailableEvent("COM3", new TelInfo(CtiType.Keitai, "09011112222"), start.AddSeconds(s)));

            // Each ring comes 3 s after the last one, and all but the first are dropped.
            Assert.Equal(1, popups);
            // At 23 s the same number counts as a new call.
            Assert.True(controller.IsAvailableEvent("COM3", new TelInfo(CtiType.Keitai, "09011112222"), start.AddSeconds(23)));
        }

        [Fact]
        public void AddDeviceMenuOffersTheSimulator()
        {
            // As CtiDeviceSetting's add-device menu walks the types, skipping Other.
            var offered = SignAttribute.GetOrderdEnums<CtiType>().Where(t => t != CtiType.Other);

            Assert.Single(offered, t => t == CtiType.Simulator);
        }

        [Fact]
        public void StandardEditionRefusesThePopupPastItsMonthlyLimit()
        {
            // As CtiPopupManager.OpenCheck counts each pop-up against Db.Restriction.CtiPopupCount.
            var limit = Restriction.GetStandard().CtiPopupCount;
            var data = new SData();
            // Each of the first limit pop-ups passes the check before it is counted; the next one
            // fails.
            for (int i = 0; i < limit; i++)
            {
                Assert.True(data.CtiCheck(limit));
                data.CtiCountUp((int)CtiType.Simulator);
            }

            Assert.False(data.CtiCheck(limit));
            // The same count still passes against the Pro limit.
            Assert.True(data.CtiCheck(Restriction.GetPro().CtiPopupCount));
        }

        [Fact]
        public void SharedSettingCarriesTheSearchAndKeepsThisPcsDevices()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("電話番号", DataType.ShortText, null));
            var sent = SearchSetting(t, t.Db.FindTable("顧客"));
            sent.Devices = new[] { new DeviceSetting { ComInfo = new global::Cti.Com.ComInfo { CtiType = CtiType.AlohaND5, PortName = "COM3" } } };
            var ownDevices = new[] { new DeviceSetting { ComInfo = new global::Cti.Com.ComInfo { CtiType = CtiType.Keitai, PortName = "COM5" } } };
            var own = new CtiSettingData { Devices = ownDevices, AutoConnect = true };

            // As MainContainer sends "cti.setting" to the other users: serialised content.
            var received = UtilitiesLib.Basic.JsonUtility.SerializingClone(sent.GetShareSetting());
            // The search is taken from the received setting. The devices and AutoConnect stay this
            // PC's.
            var updated = own.UpdateShareSetting(received, t.Db);

            Assert.True(updated.UseCti);
            var search = Assert.Single(updated.Popup.GetValidSearchSettings());
            Assert.Equal(sent.Popup.Search[0].SearchFieldId, search.SearchFieldId);
            Assert.Equal(table.Id, search.SearchTableId);
            // The device array is this PC's own instance, not a copy.
            Assert.Same(ownDevices, updated.Devices);
            Assert.True(updated.AutoConnect);
        }

        [Fact]
        public void SavedSettingLoadsBackFromTheDataStore()
        {
            using var t = new TestDb();
            t.AddTable("顧客", ("名前", DataType.ShortText, null), ("電話番号", DataType.ShortText, null));
            var setting = SearchSetting(t, t.Db.FindTable("顧客"));
            setting.AutoConnect = true;
            setting.Devices = new[] { new DeviceSetting { ComInfo = new global::Cti.Com.ComInfo { CtiType = CtiType.AlohaND5, PortName = "COM3" } } };

            // As CtiManager.SaveSetting and the next start's LoadCtiSettingData do.
            setting.Save(t.Db.GetDataStore());
            var loaded = CtiSettingData.Load(t.Db.GetDataStore(), t.Db);

            Assert.True(loaded.AutoConnect);
            Assert.Equal("COM3", Assert.Single(loaded.Devices).ComInfo.PortName);
            Assert.Equal(setting.Popup.Search[0].SearchFieldId, Assert.Single(loaded.Popup.GetValidSearchSettings()).SearchFieldId);
        }
    }
}
