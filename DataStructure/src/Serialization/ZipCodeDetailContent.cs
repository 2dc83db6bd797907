/*
 * Serializable form of a ZipCodeDetail: the address field id as an int plus the IsKenOmission
 * flag. GetInstance maps null to null, and GetZipCodeDetail resolves the int back to a FieldId of
 * the given table.
 */
namespace DataStructure.Serialization
{
	/// <summary>郵便番号詳細情報のシリアライズ内容</summary>
	public class ZipCodeDetailContent
	{
		public int AddressField { get; set; }

		/// <summary>都道府県省略かどうか</summary>
		public bool IsKenOmission { get; set; }

		public static ZipCodeDetailContent GetInstance(ZipCodeDetail zipCodeDetail)
		{
			if (zipCodeDetail == null) return null;
			return new ZipCodeDetailContent()
			{
				AddressField = zipCodeDetail.AddressFieldId.Value,
				IsKenOmission = zipCodeDetail.IsKenOmission
			};
		}

		public ZipCodeDetail GetZipCodeDetail(ITable table)
		{
			return new ZipCodeDetail()
			{
				AddressFieldId=FieldId.Get(table,AddressField),
				IsKenOmission=IsKenOmission,
			};
		}

	}
}
