using System.Reflection;

namespace Main.Tools
{
    /// <summary>
    /// 外部ライブラリ利用の初期化処理を提供します。
    /// </summary>
    public static class ExternalLibrary
    {
        #region Aspose.Cells

        private static bool _setAsposeCellsLicense;

        /// <summary>
        /// Aspose.Cells のライセンスを設定します。
        /// </summary>
        public static void SetAsposeCellsLicense()
        {
            // The flag is set before loading, so the license is applied at most once even if
            // loading fails.
            if (_setAsposeCellsLicense)
                return;

            _setAsposeCellsLicense = true;

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(Main)}.Aspose.Cells.lic"))
            {
                var license = new Aspose.Cells.License();
                license.SetLicense(stream);
                // The same resource stream feeds both licenses, so it is rewound before the second
                // read (the resource may be absent: no licence file ships).
                if (stream != null)
                    stream.Position = 0;

                var license2 = new Aspose.Cells.GridDesktop.License();
                license2.SetLicense(stream);
            }
        }

        #endregion
    }
}
