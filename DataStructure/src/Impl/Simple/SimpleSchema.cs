/*
 * Keeps a table's band definitions in a list indexed by band id, where slot 0 is always null and
 * the root band sits at slot 1. New schemas start with one root band, and opened schemas place
 * each stored band at its own id. Bands and fields are looked up by that index. Edit makes a
 * working copy, and UpdateFrom merges it back slot by slot. Every age change is passed to the
 * owning table, which passes it on to the database.
 */
using System.Linq;
using UtilitiesLib;
using DataStructure.Serialization;
using DataStructure.Util;
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace DataStructure.Impl.Simple
{
   /// <summary>
   /// テーブル用のスキーマ情報
   /// </summary>
   internal class SimpleSchema : IImplSchema
   {
      /// <summary>
      /// Root band slot: slot 0 is reserved, so the first band added always lands at index 1.
      /// </summary>
      private const int RootBandIndex = 1;

      /// <summary>
      /// 本スキーマのテーブルを返す。
      /// </summary>
      public ITable Table { get { return _table; } }

      /// <summary>
      /// 本スキーマの年齢。
      /// </summary>
      public long Age { get; private set; }

      #region 構成

      readonly SimpleTable _table;

      /// <summary>
      /// Index equals BandId.Value, and slots of removed bands stay null so that ids are never
      /// reused.
      /// </summary>
      private readonly List<SimpleBand> _bandList = new List<SimpleBand>();

      readonly SimpleBand _rootBand;
      public IBand RootBand { get { return _rootBand; } }
      FieldId _captionFieldId;

      #endregion

      #region accessors

      internal SimpleTable RealTable { get { return _table; } }
      internal SimpleBand RealRootBand { get { return _rootBand; } }

      #endregion

      #region init

      /// <summary> シャローコピー用 Copy コンストラクタ </summary>
      private SimpleSchema(SimpleSchema other)
      {
         _table = other._table;
         _bandList = other._bandList.DuplicateList(this); // これを最初にしないと、後で（_captionFieldIdの設定とか）DebugでVrtfyEditで例外がでる。
         // Looks the root up by id in this schema's own list, so the root refers to the same entry
         // that list holds.
         _rootBand = this.GetBand(other._rootBand.Id) as SimpleBand; // 注意: _bandList の後
         _captionFieldId = other._captionFieldId;
         Age = other.Age;
      }

      /// <summary>
      /// With null content, the root band is created and appended at index 1. Otherwise the stored
      /// bands are placed by id, and the content's caption and age are applied.
      /// </summary>
      public SimpleSchema(SimpleTable table, SchemaContent content = null)
      {
         _table = table;
         // for 互換性
         _bandList.Add(null); // index = 0 の場所は、BandID.EmptyId用のもので 未使用
         if (content == null)
         {
            // New用
            _rootBand = (SimpleBand)table.CreateBand();
            AddBandCore(_rootBand);
         }
         else
         {
            // Open時用
            // フィールド、バンド
            _bandList.Set(content.MaxBandId, null);
            foreach (var c in content.Bands)
            {
               var newBand = new SimpleBand(table, c);
               // Places the band at the index given by its own id, not in enumeration order, so
               // gaps left by deleted bands remain null.
               SetBand(newBand);
            }
            SerializingException.Check(_bandList.Count > 1, "band の定義がない。");
            _rootBand = _bandList[RootBandIndex];
            SerializingException.Check(_rootBand != null, "root band がない。");


            CaptionFieldId = content.GetCaptionId(table);
            SetAge(content.Age);
         }
      }

      public FieldId CaptionFieldId
      {
         get { return _captionFieldId; }
         set { _captionFieldId = value; }
      }
      #endregion

      /// <summary>
      /// A zero age on a schema still at age 0 is ignored, so a schema that was just created or
      /// left unchanged does not touch the table's age. Any other value is stored and passed to the
      /// table.
      /// </summary>
      internal void SetAge(long age)
      {
         if (Age == 0 && age == 0)
            return; // 作成・変更なしの直後
         Age = age;
         _table.UpdateSchemaAge(age);
      }

      /// <summary>
      /// Nulls every slot except the root and empties the root, but keeps the list length, so
      /// GetMaxBandId is unchanged and later bands get fresh ids.
      /// </summary>
      internal void Clear(long age)
      {
         var rootBand = RealRootBand;
         for (int i = 0, len = _bandList.Count; i < len; ++i)
         {
            if (_bandList[i] != rootBand)
               _bandList[i] = null;
         }
         rootBand.Clear();
         SetAge(age);
      }

      #region Band

      /// <summary>
      /// Counts null slots too; for example [null, root, removed, b3] gives 3.
      /// </summary>
      public int GetMaxBandId()
      {
         return _bandList.Count - 1;
      }

      public BandId[] GetAllBandIds()
      {
         return GetBandIds(_bandList);
      }

      private static BandId[] GetBandIds(IEnumerable<SimpleBand> bandList)
      {
         return bandList.Where(band => band != null && !band.Id.IsEmpty)
                            .Select(band => band.Id)
                            .ToArray();
      }

      public IBand GetBand(BandId bandId)
      {
         return GetRealBand(bandId);
      }

      /// <summary>
      /// Ids of 0 or less, or beyond the list, give null instead of throwing; the empty id 0
      /// therefore always maps to null.
      /// </summary>
      internal SimpleBand GetRealBand(BandId bandId)
      {
         var index = bandId.Value;
         if (index <= 0 || index >= _bandList.Count )
            return null;
         return _bandList[index];
      }

      public void AddBand(IBand band)
      {
         AddBandCore(band);
      }

      /// <summary>
      /// Does nothing while the schema is bound; otherwise the band gets id = current Count, for
      /// example 3 when slots 0 to 2 exist.
      /// </summary>
      private void AddBandCore(IBand band)
      {
         if (this.IsBound())
            return;

         var realBand = band as SimpleBand;
         realBand.SetIdSchema(_bandList.Count, this);
         _bandList.Add(realBand);
      }

      private void SetBand(SimpleBand realBand)
      {
         if (this.IsBound())
            return;
         realBand.SetSchema(this);
         var bandIndex = realBand.Id.Value;
         _bandList.Set(bandIndex, realBand);
      }

      /// <summary>
      /// Marks every band reachable from the root through ChildIds and nulls the rest. For example,
      /// with root 1 having child 3, band 2 is dropped.
      /// </summary>
      public void ReconfigureBands()
      {
         var used = new bool[_bandList.Count];

         CheckUsed(used, _rootBand);
         for (int i = 1; i < used.Length; ++i)
         {
            if (!used[i])
            {
               _bandList[i] = null;
            }
         }
      }

      private void CheckUsed(bool[] used, IBand band)
      {
         var bandIndex = band.Id.Value;
         used[bandIndex] = true;
         foreach (var childId in band.ChildIds)
         {
            var childBand = GetBand(childId);
            CheckUsed(used, childBand);
         }
      }

      #endregion

      #region Field
      /// <summary>
      /// The field id carries its band's index, so the band is found first and then asked for the
      /// field; an out-of-range or removed band gives null.
      /// </summary>
      public IField GetField(FieldId fieldId)
      {
         var index = fieldId.BandIndex;
         var band = index > 0 && index < _bandList.Count ? _bandList[index] : null;
         if (band == null)
            return null;
         else
            return band.GetField(fieldId);
      }
      #endregion

      public ISchema Edit()
      {
         var edit = new SimpleSchema(this);
         edit.SetCalculationProperty(null); // 計算式対応では、参照が残らないようにするための保険。
         return edit;
      }

      /// <summary>
      /// Merges an edited copy into this schema, growing the list with nulls first. Bands new in a
      /// slot are adopted and rebound to this schema. Bands in both keep the old instance and
      /// update it, and bands gone from the copy are nulled.
      /// </summary>
      internal void UpdateFrom(SimpleSchema newSchema)
      {
         _captionFieldId = newSchema.CaptionFieldId;

         var newBandList = newSchema._bandList;
         var bandDiff = newBandList.Count - _bandList.Count;
         if (bandDiff > 0)
            _bandList.AddRange(Enumerable.Repeat((SimpleBand)null, bandDiff));

         for (int i = 0, len = newBandList.Count; i < len; ++i)
         {
            var oldBand = _bandList[i];
            var newBand = newBandList[i];
            if (oldBand == null)
            {
               if (newBand != null)
               {
                  newBand.SetSchema(this);
                  _bandList[i] = newBand;
               }
            }
            else
            {
               if (newBand != null)
                  oldBand.UpdateFrom(newBand);
               else
                  _bandList[i] = null;
            }
         }

         SetAge(newSchema.Age);
      }

      internal void FixReference()
      {
         foreach (var band in _bandList)
         {
            // Slot 0 and removed bands are null; the FixReference extension returns on null.
            band.FixReference();
         }
      }

      [Conditional("DEBUG")]
      private void VerifyEdit()
      {
         if (DebugSetting.SuppressVerifyEdit)
            return;
      }
   }
}
