/*
 * Maps band ids to BandSetting objects for a schema, built either for all bands or for the root
 * band alone.
 */
using System.Collections.Generic;

namespace DataStructure.Settings
{
    /// <summary>
    /// データベーススキーマに関する設定。
    /// </summary>
    public class SchemaSetting
    {
        /// <summary>
        /// バンド設定一覧を取得する。
        /// </summary>
        public Dictionary<BandId, BandSetting> BandDictionary { get; private set; }

        public SchemaSetting()
        {
            this.BandDictionary = new Dictionary<BandId, BandSetting>();
        }

        public SchemaSetting(ISchema schema, bool isAllBands = true) : this()
        {
            // False records only the root band, and builds its setting without child band ids.
            if (isAllBands)
            {
                foreach (var bandId in schema.GetAllBandIds())
                {
                    var band = schema.GetBand(bandId);
                    this.BandDictionary[bandId] = new BandSetting(band);
                }
            }
            else
            {
                var band = schema.RootBand;
                this.BandDictionary[band.Id] = new BandSetting(band, false);
            }
        }

        public BandSetting GetBandSetting(BandId bandId)
        {
            // A band id that is not present gives null rather than throwing.
            this.BandDictionary.TryGetValue(bandId, out BandSetting bandSetting);
            return bandSetting;
        }
    }
}
