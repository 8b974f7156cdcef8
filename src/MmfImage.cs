/*
 * Trains image-based models into a MIL model finder context and reads their settings and images
 * back. Train(ITrainParam) empties the context, DefineModel picks one of four Train overloads by
 * which of ROI and origin are given, and each overload fills in the missing part and passes it on.
 * TrainImpl makes color input gray, defines the model inside a possibly rotated rectangle, stores
 * the origin measured from the ROI's top-left corner and preprocesses. After a successful train, a
 * don't-care mask is built from the model's own edges. The image getters allocate new MIL buffers
 * that the caller must free, and return M_NULL when no model is defined.
 */
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using System;
using VisionCommon;

/// <summary>
/// 従来の位置決めを Mil で利用する際のクラスです。
/// </summary>
namespace MilPattern
{
    /// <summary>
    /// Image 版 Matrox Mil のライブラリ関数です。
    /// </summary>
    static class MmfImage
    {
        /// <summary>
        /// MIL モードコンテキストから学習パラメータを取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>学習パラメータ（学習画像は取得できません）</returns>
        public static ITrainParam GetTrainParam(MIL_ID contextId)
        {
            // A fresh parameter object is returned even when there is no model, so callers get
            // defaults rather than null; TrainImage is never filled here.
            ImageModelFinderTrainParam param = new ImageModelFinderTrainParam();

            // 学習済みの場合のみ取得
            if (MmfCommon.HasModel(contextId))
            {
                // 学習データを取得
                param.TrainRoi = GetTrainROI(contextId);
                // TrainOrigin comes from M_ORIGIN_POS_X/Y, not from the _ABS pair that
                // SetTrainOrigin writes, so the two origins read back here can differ.
                param.TrainOrigin = GetFixtureOrigin(contextId);
                param.TrainOriginInModel = GetTrainOriginInModel(contextId);
            }

            return param;
        }

        /// <summary>
        /// MIL モードコンテキストから学習領域を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>学習領域</returns>
        public static ROI GetTrainROI(MIL_ID contextId)
        {
            // Without a model, an empty default ROI is returned and MIL is not queried.
            if (MmfCommon.HasModel(contextId))
            {
                // 矩形を取得
                MIL_INT x = MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_SELECT_BOX_X, MIL.M_NULL);
                MIL_INT y = MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_SELECT_BOX_Y, MIL.M_NULL);
                MIL_INT width = MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_SELECT_BOX_SIZE_X, MIL.M_NULL);
                MIL_INT height = MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_SELECT_BOX_SIZE_Y, MIL.M_NULL);

                // MIL reports the select box by top-left corner and size, while this ROI is built
                // from its center, so half the size is added: x=100, y=50, width 40, height 20
                // gives center (120, 60). The angle is always set to zero here.
                return new ROI((double)x + width * 0.5, (double)y + height * 0.5, width, height, new Angle());
            }
            else
            {
                return new ROI();
            }
        }

        /// <summary>
        /// MIL モードコンテキストからフィクスチャ原点位置（モデル原点位置）を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>フィクスチャ原点位置（モデル原点位置）</returns>
        public static Cross GetFixtureOrigin(MIL_ID contextId)
        {
            if (MmfCommon.HasModel(contextId))
            {
                double xo = 0, yo = 0;
                MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_ORIGIN_POS_X, ref xo);
                MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_ORIGIN_POS_Y, ref yo);
                return new Cross(new ImagePoint(xo, yo));
            }
            else
            {
                // With no model, the origin is a default ImagePoint.
                return new Cross(new ImagePoint());
            }
        }

        /// <summary>
        /// 学習位置に対する、モデル中でのフィクスチャ原点位置を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>モデル中でのフィクスチャ原点位置</returns>
        public static Cross GetTrainOriginInModel(MIL_ID contextId)
        {
            if (MmfCommon.HasModel(contextId))
            {
                double xo = 0, yo = 0;
                // Reads the _ABS origin, the value SetTrainOrigin stores, which the Train
                // overloads express in coordinates relative to the training ROI's top-left corner.
                MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_ORIGIN_POS_X_ABS, ref xo);
                MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_ORIGIN_POS_Y_ABS, ref yo);
                return new Cross(new ImagePoint(xo, yo));
            }
            else
            {
                return new Cross(new ImagePoint());
            }
        }

        /// <summary>
        /// MIL モードコンテキスト識別子を学習します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="trainParam">学習パラメータ</param>
        /// <returns>処理結果</returns>
        public static int Train(MIL_ID contextId, ITrainParam trainParam)
        {
            // 登録済みモデルを削除
            MmfCommon.DeleteAllModels(contextId);

            // 学習
            if (trainParam is ImageModelFinderTrainParam)
            {
                // The `is` check above guarantees the cast succeeds, so mfParam is never null
                // here.
                var mfParam = trainParam as ImageModelFinderTrainParam;
                int res = DefineModel(contextId, mfParam);
                // Only a success from DefineModel leads to the mask step; any other result,
                // including -3000000 for a missing training image, is replaced by -1000000 below.
                if (res == Result.Succeeded)
                {
                    // 教示モデルマスクを作成
                    SetDefaultMask(contextId);
                    // Failures while building the mask are swallowed inside SetDefaultMask, so the
                    // result returned stays the training result.
                    return res;
                }
            }

            // 未対応または学習失敗
            return -1000000;
        }

        /// <summary>
        /// 登録済みのモデルから、教示マスクを作成し、MIL モードコンテキストに登録します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        private static void SetDefaultMask(MIL_ID contextId)
        {
            // Both handles start as M_NULL so that the finally block can hand both to FreeImage,
            // whatever point was reached.
            MIL_ID grayMask = MIL.M_NULL;
            MIL_ID maskBuff = MIL.M_NULL;

            // Any exception from the MIL calls is caught and dropped, so the already successful
            // training still reports success.
            try
            {
                // マスクイメージを取得
                grayMask = GetGrayMaskImage(contextId);
                // The mask is built in three steps. First the whole buffer is set to 255. Then the
                // model edges drawn into maskBuff are widened by two dilation passes. Last, every
                // pixel where maskBuff is 255 is set back to 0. The result is 0 along the
                // thickened edges and 255 elsewhere, and it is registered as the don't-care mask,
                // so matching relies on the area around the edges.
                if (grayMask != MIL.M_NULL)
                {
                    // 教示マスクを作成
                    MIL.MbufClear(grayMask, 255);
                    // maskBuff is a separate gray buffer matching grayMask; it receives the edges,
                    // while grayMask is the mask being built.
                    maskBuff = MilEnvironment.GetCompatibleGrayImageBuffer(grayMask);

                    // 登録済みモデルのエッジを描画
                    MIL.MmodDraw(MIL.M_DEFAULT, contextId, maskBuff, MIL.M_DRAW_EDGES, MIL.M_DEFAULT, MIL.M_DEFAULT);

                    // 少し大きめの膨張処理でエッジを太らせる。
                    MIL.MimDilate(maskBuff, maskBuff, 2, MIL.M_GRAYSCALE);

                    // エッジ部分を黒で塗り、それ以外を白のまま残す
                    MIL.MbufClearCond(grayMask, MIL.M_RGB888_R(0), MIL.M_RGB888_G(0), MIL.M_RGB888_B(0), maskBuff, MIL.M_EQUAL, 255);

                    // モードコンテキストにマスクを登録
                    SetMaskImage(contextId, grayMask);
                }
            }
            catch (Exception) { }
            finally
            {
                // 後始末
                MilEnvironment.FreeImage(grayMask);
                // Both buffers are owned by this method and released on every path, including
                // after an exception.
                MilEnvironment.FreeImage(maskBuff);
            }
        }

        /// <summary>
        /// パラメータ設定に従ってモデルを登録します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="param">学習パラメータ</param>
        /// <returns>処理結果</returns>
        private static int DefineModel(MIL_ID contextId, ImageModelFinderTrainParam param)
        {
            // 学習イメージのチェック 
            if ((MIL_ID)param.TrainImage == MIL.M_NULL)
            {
                // A training image must be present; through Train(ITrainParam) this code reaches
                // the caller only as -1000000.
                return -3000000; // 学習画像未登録
            }

            // 全画像を学習
            if (param.TrainRoi == null && param.TrainOrigin == null)
            {
                // Neither ROI nor origin is given: the whole image is trained, with the origin at
                // the image center.
                return Train(contextId, (MIL_ID)param.TrainImage);
            }

            // 画像全体を指定原点で学習
            else if (param.TrainRoi == null)
            {
                // An origin is given without a ROI: the whole image becomes the ROI, and the given
                // origin is kept.
                return Train(contextId, (MIL_ID)param.TrainImage, param.TrainOrigin);
            }

            // 指定 ROI で学習
            else if (param.TrainOrigin == null)
            {
                // A ROI is given without an origin: the origin defaults to the ROI center.
                return Train(contextId, (MIL_ID)param.TrainImage, param.TrainRoi);
            }

            // 指定 ROI と原点位置で学習
            else
            {
                // Both are given and are used as they are.
                return Train(contextId, (MIL_ID)param.TrainImage, param.TrainRoi, param.TrainOrigin);
            }
        }


        /// <summary>
        /// 画像全体を学習領域としてMIL モードコンテキストへモデル登録を行います。
        /// 学習原点は画像の中心位置です。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="trainImage">MIL のイメージバッファ識別子</param>
        /// <returns>処理結果</returns>
        public static int Train(MIL_ID contextId, MIL_ID trainImage)
        {
            // 学習原点を画像の中心に設定します。
            ImagePoint center = MilEnvironment.GetImageCenter(trainImage);

            // The next overload also centers the whole-image ROI on the image center, so ROI
            // center and origin coincide.
            return Train(contextId, trainImage, new Cross(center));
        }

        /// <summary>
        /// 画像全体を学習して、特定位置を学習原点として、 MIL モードコンテキストへモデル登録を行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="trainImage">MIL のイメージバッファ識別子</param>
        /// <param name="trainOrigin">学習原点</param>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, Cross trainOrigin)
        {
            // 学習領域を画像の全体に設定します。中心を求めるため ImagePoint 型 center は必要。
            ImagePoint center = MilEnvironment.GetImageCenter(trainImage);
            // The ROI covers the whole image: it is centered on the image center and uses the full
            // image width and height.
            ImageSize imageSize = MilEnvironment.GetImageSize(trainImage);

            return Train(contextId, trainImage, new ROI(center, imageSize.Width, imageSize.Height), trainOrigin);
        }

        /// <summary>
        /// 指定された学習領域をもとに、MIL モードコンテキストへモデル登録を行います。
        /// 学習原点は学習領域の中心位置で行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="trainImage">MIL のイメージバッファ識別子</param>
        /// <param name="trainRoi">学習領域</param>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi)
        {
            // The origin is the ROI center, which the next overload shifts into ROI top-left
            // coordinates. For example, a ROI with Left 100, Top 50 and center (120, 60) gives
            // origin (20, 10) inside the ROI.
            return Train(contextId, trainImage, trainRoi, new Cross(trainRoi.Center));
        }

        /// <summary>
        /// 指定された学習領域と学習原点をもとに、MIL モードコンテキストへモデル登録を行います。
        /// XY 指定の学習原点を、ROI 左上基準の原点に変換してから登録する。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="trainImage">MIL のイメージバッファ識別子</param>
        /// <param name="trainRoi">学習領域</param>
        /// <param name="trainOrigin">学習原点</param>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi, Cross trainOrigin)
        {
            // 学習原点を ROI 左上基準に変換する
            var originInTrainRoi = new Cross(
                new ImagePoint(trainOrigin.Origin.X - trainRoi.Left, trainOrigin.Origin.Y - trainRoi.Top));


            // 指定 ROI で学習
            return TrainImpl(contextId, trainImage, trainRoi, originInTrainRoi);
        }

        /// <summary>
        /// 指定された学習領域と学習原点をもとに、MIL モードコンテキストへモデル登録を行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="trainImage">MIL のイメージバッファ識別子（カラーも可）</param>
        /// <param name="trainRoi">学習領域</param>
        /// <param name="originInTrainRoi">学習原点（ROI 左上基準の原点座標）</param>
        private static int TrainImpl(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi, Cross originInTrainRoi)
        {
            // カラーならグレーに変換
            if (MilEnvironment.IsColorImage(trainImage))
            {
                // Color input is converted to a temporary gray buffer because training runs on
                // gray images. That buffer is freed right after training, while the caller's image
                // is not freed here.
                var grayTrainImage = MilEnvironment.ConvertToGray(trainImage);
                var res = TrainWithGrayImage(contextId, grayTrainImage, trainRoi, originInTrainRoi); // 処理結果
                MIL.MbufFree(grayTrainImage);
                return res;
            }

            // グレー画像ならそのまま
            else
            {
                // A gray image is used directly, so the region that is set and then deleted during
                // training is applied to the caller's own buffer.
                return TrainWithGrayImage(contextId, trainImage, trainRoi, originInTrainRoi);
            }
        }

        /// <summary>
        /// MIL モードコンテキストへモデル登録を行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="grayTrainImage">MIL のイメージバッファ識別子</param>
        /// <param name="trainRoi">学習領域</param>
        /// <param name="originInTrainRoi">学習原点</param>
        private static int TrainWithGrayImage(MIL_ID contextId, MIL_ID grayTrainImage, ROI trainRoi, Cross originInTrainRoi)
        {
            // 登録済みモデルを削除
            MmfCommon.DeleteAllModels(contextId);

            // 全体を対象に学習領域作成
            TrainWholeImageWithGraphicTrainROI(contextId, grayTrainImage, trainRoi);

            // 学習原点
            return SetTrainOrigin(contextId, originInTrainRoi);
        }

        /// <summary>
        /// モードコンテキストに特定位置を学習原点として設定し、プリプロセスを行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="originInTrainRoi">学習原点</param>
        public static int SetTrainOrigin(MIL_ID contextId, Cross originInTrainRoi)
        {
            // 学習原点
            if (MmfCommon.HasModel(contextId))
            {
                // The origin is applied to all models in the context (M_ALL) as an absolute
                // position, in the ROI top-left coordinates prepared by the Train overloads.
                // Without a model, this step is skipped but preprocessing still runs.
                MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_ORIGIN_POS_X_ABS, originInTrainRoi.Origin.X);
                MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_ORIGIN_POS_Y_ABS, originInTrainRoi.Origin.Y);
            }

            // プリプロセス
            MIL.MmodPreprocess(contextId, MIL.M_DEFAULT);

            // プリプロセス成否
            if (MmfCommon.IsPreprocessed(contextId))
            {
                // Success depends only on whether preprocessing took effect, as reported by
                // MmfCommon.IsPreprocessed.
                return Result.Succeeded;
            }
            else
            {
                return -1000000; // プリプロセス失敗
            }
        }

        /// <summary>
        /// 矩形情報から特定イメージ領域を学習領域としてモードコンテキストへモデル登録を行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="grayTrainImage">MIL のイメージバッファ識別子</param>
        /// <param name="trainRoi">学習領域</param>
        private static void TrainWholeImageWithTrainROI(MIL_ID contextId, MIL_ID grayTrainImage, ROI trainRoi)
        {
            // 学習コンテキストに対し、矩形領域を対象に学習領域を作成
            MIL.MmodDefine(contextId, MIL.M_IMAGE, grayTrainImage, trainRoi.Left, trainRoi.Top, trainRoi.Width, trainRoi.Height);
        }

        /// <summary>
        /// 指定図形情報から学習領域を作成して全体を対象にモードコンテキストへモデル登録を行います。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="grayTrainImage">MIL のイメージバッファ識別子</param>
        /// <param name="trainRoi">学習領域</param>
        private static void TrainWholeImageWithGraphicTrainROI(MIL_ID contextId, MIL_ID grayTrainImage, ROI trainRoi)
        {
            MIL_ID graphListId = MIL.M_NULL;
            MIL_ID graphContextId = MIL.M_NULL;
            // The graphics list and graphics context are allocated on the same MIL system as the
            // model context.
            MIL_ID system = MmfCommon.GetSystemOfContext(contextId);

            // リストとグラフィックコンテキストを作成
            MIL.MgraAllocList(system, MIL.M_DEFAULT, ref graphListId);
            // Order matters here. The rectangle, including its angle, is drawn into the list and
            // set as the image region. MmodDefine, given only M_DEFAULT offsets and sizes, then
            // takes its template from that region. The region is deleted right afterwards so the
            // buffer is left without one.
            MIL.MgraAlloc(system, ref graphContextId);

            // 矩形領域を作成
            MIL.MgraRectAngle(graphContextId, graphListId, trainRoi.CenterX, trainRoi.CenterY,
                trainRoi.Width, trainRoi.Height, trainRoi.Angle.Degree, MIL.M_CENTER_AND_DIMENSION);

            // 矩形領域内だけテンプレート画像とする
            MIL.MbufSetRegion(grayTrainImage, graphListId, MIL.M_DEFAULT, 525703, MIL.M_DEFAULT);

            // 全体を対象に学習領域を作成
            MIL.MmodDefine(contextId, MIL.M_IMAGE, grayTrainImage,
                MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT);

            // テンプレート画像の有効領域をクリアする
            MIL.MbufSetRegion(grayTrainImage, MIL.M_NULL, MIL.M_DEFAULT, MIL.M_DELETE, MIL.M_DEFAULT);

            // グラフィックリストとコンテキストは必要無いので解放
            MIL.MgraFree(graphContextId);
            // The list and graphics context are freed in reverse order of allocation, once the
            // region no longer refers to them.
            MIL.MgraFree(graphListId);
        }

        /// <summary>
        /// モードコンテキストからモデルイメージ（グレー画像）を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>モデルイメージのバッファ識別子</returns>
        public static MIL_ID GetGrayModelImage(MIL_ID contextId)
        {
            // Returns M_NULL without a model; otherwise it returns a new one-band buffer that the
            // caller must free.
            if (MmfCommon.HasModel(contextId))
            {
                // 表示用のバッファを作成してモデル画像描画
                return GetModelImageFromContext(contextId, 1); // チャンネル数1
            }
            else
            {
                return MIL.M_NULL;
            }
        }

        /// <summary>
        /// モードコンテキストからモデル（カラー画像、エッジ付）を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>モデル（エッジ描画）イメージのバッファ識別子</returns>
        public static MIL_ID GetColorModelEdgeImage(MIL_ID contextId)
        {
            // The returned three-band buffer holds the model image with its edges painted green;
            // the caller owns it and must free it.
            if (MmfCommon.HasModel(contextId))
            {
                // 表示用のバッファ（チャンネル数3）を作成してモデル画像描画
                MIL_ID colorImage = GetModelImageFromContext(contextId, 3);

                // エッジを描画
                DrawTrainEdge(contextId, colorImage);

                return colorImage;
            }
            else
            {
                return MIL.M_NULL;
            }
        }

        /// <summary>
        /// モードコンテキストからモデルイメージ（カラー画像）を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>モデルイメージのバッファ識別子</returns>
        public static MIL_ID GetColorModelImage(MIL_ID contextId)
        {
            // The same as GetColorModelEdgeImage, but without the green edges.
            if (MmfCommon.HasModel(contextId))
            {
                // 表示用のバッファ（チャンネル数3）を作成してモデル画像描画
                return GetModelImageFromContext(contextId, 3);
            }
            else
            {
                return MIL.M_NULL;
            }
        }

        /// <summary>
        /// MIL モードコンテキストからモードイメージを取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="channel">モデルイメージのチャンネル数</param>
        /// <returns>モデルイメージのバッファ識別子</returns>
        private static MIL_ID GetModelImageFromContext(MIL_ID contextId, int channel)
        {
            // The buffer is sized from model 0's dimensions; the model image is then drawn into it
            // with M_DRAW_IMAGE.
            MIL_INT width = MIL.MmodInquire(contextId, 0, MIL.M_MODEL_SIZE_X, MIL.M_NULL);
            MIL_INT height = MIL.MmodInquire(contextId, 0, MIL.M_MODEL_SIZE_Y, MIL.M_NULL);
            MIL_ID system = MmfCommon.GetSystemOfContext(contextId);

            // 表示用のバッファを作成
            MIL_ID modelImage = MIL.MbufAllocColor(system, channel,
                width, height, MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, MIL.M_NULL);

            // 学習領域を描画
            MIL.MmodDraw(MIL.M_DEFAULT, contextId, modelImage, MIL.M_DRAW_IMAGE, MIL.M_DEFAULT, MIL.M_DEFAULT);

            // カラーバッファを返す
            return modelImage;
        }

        /// <summary>
        /// MIL モードコンテキストの画像にテンプレートエッジを描画します。
        /// </summary>
        /// <param name="modContextId">MIL モードコンテキスト識別子</param>
        /// <param name="colorModelImage">モデル画像（カラー、エッジ描画済み）</param>
        private static void DrawTrainEdge(MIL_ID modContextId, MIL_ID colorModelImage)
        {
            // Edges are drawn into a separate gray buffer that matches the color image. Every
            // pixel where that buffer equals 255 is then set to green, split into R, G and B by
            // the M_RGB888 macros. All other pixels keep the model image.
            MIL_ID color = MIL.M_COLOR_GREEN;

            // グレー画像バッファの作成
            var grayModelImage = MilEnvironment.GetCompatibleGrayImageBuffer(colorModelImage);

            // 一旦モデルの領域を抽出するグレー画像を作りエッジを取得
            MIL.MmodDraw(MIL.M_DEFAULT, modContextId, grayModelImage, MIL.M_DRAW_EDGES, MIL.M_DEFAULT, MIL.M_DEFAULT);

            // 指定範囲をエッジを描画する色で染める。
            MIL.MbufClearCond(colorModelImage, MIL.M_RGB888_R((int)color), MIL.M_RGB888_G((int)color), MIL.M_RGB888_B((int)color),
                grayModelImage, MIL.M_EQUAL, 255);

            // メモリの後始末
            MilEnvironment.FreeImage(grayModelImage);
        }

        /// <summary>
        /// モードコンテキストからマスクイメージ（グレー画像）を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>マスクイメージのバッファ識別子</returns>
        public static MIL_ID GetMaskImage(MIL_ID contextId)
        {
            // Hands out the gray mask buffer as it is; it is M_NULL when no model exists, and
            // otherwise the caller owns it and must free it.
            return GetGrayMaskImage(contextId);
        }

        /// <summary>
        /// MIL モードコンテキストに登録されたマスク領域をオーバレイイメージに描画します
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="overlayId">パターンマッチングのオーバーレイイメージ</param>
        public static void DrawMaskImage(MIL_ID contextId, MIL_ID overlayId)
        {
            // グレーの画像を MIL モードコンテキストから取得
            MIL_ID grayMaskImage = GetGrayMaskImage(contextId);

            // 取得できたらカラー版に変換
            if (grayMaskImage != MIL.M_NULL)
            {
                // White is written into the overlay wherever the mask is 255, and the overlay
                // stays owned by the caller. The temporary gray mask is freed here.
                ConvertMaskGrayToColorImage(grayMaskImage, overlayId);
                MilEnvironment.FreeImage(grayMaskImage);
            }
        }

        /// <summary>
        /// モードコンテキストからマスクイメージ（グレー）を取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>マスクイメージのバッファ識別子（白＝マスク、黒＝非マスク）</returns>
        private static MIL_ID GetGrayMaskImage(MIL_ID contextId)
        {
            // Stays M_NULL when there is no model; callers test for this before use.
            MIL_ID grayMaskImage = MIL.M_NULL;
            if (MmfCommon.HasModel(contextId))
            {
                // Sized from model 0, like the model image, so that mask pixels line up with model
                // pixels.
                MIL_INT width = MIL.MmodInquire(contextId, 0, MIL.M_MODEL_SIZE_X, MIL.M_NULL);
                MIL_INT height = MIL.MmodInquire(contextId, 0, MIL.M_MODEL_SIZE_Y, MIL.M_NULL);

                // 表示用のバッファを作成（グレー画像）
                const int bandChannel = 1;
                MIL_ID system = MmfCommon.GetSystemOfContext(contextId);
                // The buffer is cleared to 0 first and the don't-care area is then drawn on top,
                // so every other pixel stays 0.
                grayMaskImage = MIL.MbufAllocColor(system, bandChannel,
                    width, height, MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, MIL.M_NULL);

                // 画像を黒で塗る
                MIL.MbufClear(grayMaskImage, 0);

                // マスク領域を描画
                MIL.MmodDraw(MIL.M_DEFAULT, contextId, grayMaskImage, MIL.M_DRAW_DONT_CARE, MIL.M_DEFAULT, MIL.M_DEFAULT);
            }

            return grayMaskImage;
        }
        /// <summary>
        /// マスク領域が白で塗られたグレー画像からカラー画像に変換します
        /// </summary>
        /// <param name="grayMaskImage">グレー画像</param>
        /// <param name="colorMaskImage">変換後のカラー画像</param>
        private static void ConvertMaskGrayToColorImage(MIL_ID grayMaskImage, MIL_ID colorMaskImage)
        {
            // オーバーレイ画像にマスクを描く。 グレーの画像の色から RGB へ変換して描画
            MIL_ID color = MIL.M_COLOR_WHITE;
            // MbufClearCond writes the color only where the gray mask equals 255; pixels of any
            // other value leave the overlay untouched.
            MIL.MbufClearCond(colorMaskImage, MIL.M_RGB888_R((int)color), MIL.M_RGB888_G((int)color), MIL.M_RGB888_B((int)color), grayMaskImage, MIL.M_EQUAL, 255);

        }

        /// <summary>
        /// MIL モードコンテキストに対しマスクイメージを登録します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="maskImage">MIL マスクイメージのバッファ識別子</param>
        public static int SetMaskImage(MIL_ID contextId, MIL_ID maskImage)
        {
            // 指定のマスクをドントケア領域として登録する
            MIL.MmodMask(contextId, 0, maskImage, MIL.M_DONT_CARE, MIL.M_DEFAULT);
            // Always reports success; the outcome of MmodMask is not checked.
            return MilPattern.Result.Succeeded;
        }
    }
}
