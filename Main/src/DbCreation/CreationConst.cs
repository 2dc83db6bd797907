/*
 * Enums for creating a sample database: the tables that can be created, the value lists they use,
 * and the demo kinds, all with Japanese display names and explicit values.
 */
using CommonData;
using DataStructure;

namespace Main.DbCreation
{
    public enum CreationTable
    {
        /// <summary>
        /// Values follow a pattern: 1 and 10 for shared tables, 100 to 105 for main tables, and
        /// two-digit codes whose tens digit matches the last digit of their main table, such as 21
        /// and 22 after Reservation 102.
        /// </summary>
        [Name("店舗")] Shop = 1,
        [Name("スタッフ")] Staff = 10,

        [Name("顧客")] Customer = 100,
        [Name("着信履歴")] CallHistory = 101,

        [Name("予約")] Reservation =102,
        [Name("コース")] ReservationCourse = 21,
        [Name("部屋")] ReservationRoom = 22,

        [Name("注文")] Order = 103,
        [Name("商品")] OrderCommodity = 31,
        [Name("仕入")] CommodityStock = 32,

        [Name("案件")] Project = 104,
        [Name("進捗")] ProjectProgress = 41,

        [Name("問い合わせ")] Inquiry = 105,
    }

    public enum CreationValueList
    {
        [Name("性別")] Gender = 1,
        [Name("血液型")] BloodType = 2,
        [Name("顧客分類")] CustomerClass = 3,
        [Name("案件の状態")] ProjectStatus = 4,
        [Name("問い合わせ種類")] InquiryType = 5,
        [Name("スタッフ種別")] StaffKind = 6,
        [Name("注文の数量")] OrderCount = 7,
        [Name("案件の確度")] ProjectAccuracy = 8,
        [Name("Yes/No")] YesNo = 9,
    }

    public enum DemoType
    {
        /// <summary>
        /// None is 0, so an unset DemoType field means no demo.
        /// </summary>
        [Name("")] None = 0,
        [Name("顧客名簿")] CustomerList = 1,
        [Name("問い合わせ管理")] Inquiry = 2,
        [Name("案件管理")] Project = 3,
        [Name("予約管理")] Reservation = 4,
        [Name("注文管理")] Order = 5,
    }

}
