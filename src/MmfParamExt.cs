/*
 * Holds the search region used for matching, kept relative to the center of the training region.
 * It stores that region as indented JSON in a fixed-name file inside a given directory. Load
 * returns defaults when the file is absent, and Save creates the directory first and overwrites
 * any existing file. Clone and the ROI constructor both copy the region through ROI.Clone, so
 * instances never share it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using VisionCommon;
using Formatting = Newtonsoft.Json.Formatting;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace MilPattern
{
    /// <summary>
    /// 拡張パラメータクラスです。
    /// テンプレートマッチング検査ダイアログ扱うダイアログパラメータ（マッチング領域）など
    /// </summary>
    public class MmfParamExt : ICloneable
    {
        /// <summary>
        /// Exists, Load and Save all build their path from this name, so each directory holds at
        /// most one such file.
        /// </summary>
        private const string FILE_NAME = "MmfParamExt.json";

        /// <summary>
        /// 元データ画像から位置決めを行う領域（相対位置。学習領域中心が原点）
        /// </summary>
        public ROI FindROI { get; set; } = new ROI();

        /// <summary>
        /// コンストラクター
        /// </summary>
        public MmfParamExt() { }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="findRoi">元データ画像から位置決めを行う領域（相対位置。学習領域中心が原点）</param>
        public MmfParamExt(ROI findRoi)
        {
            // The ROI is cloned, so later edits to the caller's instance do not reach this object;
            // a null argument throws NullReferenceException.
            FindROI = findRoi.Clone() as ROI;
        }

        #region ICloneable メンバ
        /// <summary>
        /// ディープコピーを行います。
        /// </summary>
        /// <returns>クローン</returns>
        public object Clone()
        {
            MmfParamExt clone = new MmfParamExt();
            // The ROI is cloned here as well, so the copy and the original can be changed
            // independently.
            clone.FindROI = this.FindROI.Clone() as ROI;
            return clone;
        }
        #endregion

        #region ファイル入出力
        /// <summary>
        /// 拡張パラメータファイルが存在するか確認します。
        /// </summary>
        /// <param name="dirPath">ディレクトリパス</param>
        /// <returns>true: ファイルあり、false: なし</returns>
        public static bool Exists(string dirPath)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            return File.Exists(filePath);
        }

        /// <summary>
        /// 指定ディレクトリに格納されたファイル名から拡張パラメータを読み込みます
        /// </summary>
        /// <param name="dirPath">ディレクトリパス</param>
        /// <returns>拡張パラメータ</returns>
        internal static MmfParamExt Load(string dirPath)
        {
            // 拡張パラメータファイル
            string filePath = Path.Combine(dirPath, FILE_NAME);

            // 作成されている場合は読み込む
            if (File.Exists(filePath))
            {
                // Json.NET fills FindROI from the file. Read and parse errors are not caught and
                // propagate to the caller.
                return JsonConvert.DeserializeObject(File.ReadAllText(filePath), typeof(MmfParamExt)) as MmfParamExt;
            }

            // 作成されていなければ初期状態の拡張パラメータを取得
            else
            {
                return new MmfParamExt();
            }
        }

        /// <summary>
        /// 拡張パラメータを指定ディレクトリに格納されたファイル名でファイル保存します。
        /// </summary>
        /// <param name="dirPath">ディレクトリパス</param>
        /// <param name="mmfParamExt">拡張パラメータ</param>
        /// <returns>保存結果</returns>
        internal static int Save(string dirPath, MmfParamExt mmfParamExt)
        {
            // ファイル
            string filePath = Path.Combine(dirPath, FILE_NAME);

            // ディレクトリがなければ作成
            if (!Directory.Exists(dirPath))
            {
                // CreateDirectory also creates any missing parent directories.
                Directory.CreateDirectory(dirPath);
            }

            // 書き込みストリームを作成
            using (FileStream fileStream = File.Create(filePath))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    // Output uses two-space indentation; disposing the nested writers flushes the
                    // text and closes the file.
                    using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter) { Formatting = Formatting.Indented, Indentation = 2 })
                    {
                        // シリアライザを作成して保存
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(jsonWriter, mmfParamExt);
                    }
                }
            }

            // Success is returned whenever no exception escapes; I/O errors propagate to the
            // caller.
            return Result.Succeeded;
        }
        #endregion

    }
}
