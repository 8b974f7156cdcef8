/*
 * Describes analytic shape models, such as circles, crosses, boxes and arcs, and trains or reads
 * them back in a MIL model finder context. ShapeModelFinderTrainParam carries the type, the
 * foreground color and every dimension any type might use. MmfShape.Train empties the context, and
 * DefineModel passes MmodDefine only the dimensions the chosen type needs, then preprocesses.
 * GetTrainParam reverses this: it inquires the type and the matching dimensions and leaves the
 * others at their defaults. The enum values are passed to MIL as plain numbers and read back from
 * it the same way, so they serve as MIL's own codes.
 */
using System;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

namespace MilPattern
{
    #region 形状モデル

    /// <summary>
    /// 形状モデルの学習パラメータを格納するためのクラスです。
    /// </summary>
    public class ShapeModelFinderTrainParam : ITrainParam, ICloneCopy<ShapeModelFinderTrainParam>, ICloneable
    {
        /// <summary>
        /// Copies the same nine properties as CopyTo, so a new property must be added to both. All
        /// of them are enums or doubles, so this copy shares nothing with the source.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ShapeModelFinderTrainParam()
            {
                ModelType = this.ModelType,
                ForegroundColor = this.ForegroundColor,
                Radius = this.Radius,
                Width = this.Width,
                Height = this.Height,
                HorizontalThickness = this.HorizontalThickness,
                VerticalThickness = this.VerticalThickness,
                InnerRadius = this.InnerRadius,
                OuterRadius = this.OuterRadius,
            };
        }

        /// <summary>
        /// 型式コピーを行います。
        /// </summary>
        /// <returns>クローン</returns>
        public ShapeModelFinderTrainParam Clone()
        {
            // A typed wrapper over the explicit ICloneable.Clone; the cast cannot fail because
            // that method always builds this type.
            return (this as ICloneable).Clone() as ShapeModelFinderTrainParam;
        }

        /// <summary>
        /// 指定先へ値をコピーします。
        /// </summary>
        /// <param name="target">コピー先</param>
        public void CopyTo(ShapeModelFinderTrainParam target)
        {
            // Overwrites every property of target; a null target throws NullReferenceException.
            target.ModelType = this.ModelType;
            target.ForegroundColor = this.ForegroundColor;
            target.Radius = this.Radius;
            target.Width = this.Width;
            target.Height = this.Height;
            target.HorizontalThickness = this.HorizontalThickness;
            target.VerticalThickness = this.VerticalThickness;
            target.InnerRadius = this.InnerRadius;
            target.OuterRadius = this.OuterRadius;
        }

        /// <summary>
        /// 学習対象の物体の種類を取得または設定します。
        /// </summary>
        public eModelType ModelType { get; set; } = eModelType.Circle;

        /// <summary>
        /// 前景とするモデル領域のレベルを取得または設定します。
        /// 0x11000000（ワード：M_BLACK）を指定すると黒の物体が探索対象、
        /// 0x10C08080（ワード：M_WHITE）を指定すると白の物体が探索対象になります
        /// </summary>
        public eMilForegroundColor ForegroundColor { get; set; } = eMilForegroundColor.Black;

        /// <summary>
        /// 円の半径を取得または設定します。 ModelType が eModelType.Circle の場合のみ使用されます。
        /// </summary>
        public double Radius { get; set; } = 10;

        /// <summary>
        /// 矩形や楕円や円弧の幅を取得または設定します。
        /// </summary>
        public double Width { get; set; } = 20;

        /// <summary>
        /// 矩形や楕円や円弧の高さを取得または設定します。
        /// </summary>
        public double Height { get; set; } = 20;

        /// <summary>
        /// 水平パターンの厚みを取得または設定します。 ModelType が eModelType.Cross の場合のみ使用されます。
        /// </summary>
        public double HorizontalThickness { get; set; } = 3;

        /// <summary>
        /// 垂直パターンの厚みを取得または設定します。 ModelType が eModelType.Cross の場合のみ使用されます。
        /// </summary>
        public double VerticalThickness { get; set; } = 3;

        /// <summary>
        /// 円弧の内側の半径を取得または設定します。 ModelType が eModelType.Arc の場合のみ使用されます。
        /// </summary>
        public double InnerRadius { get; set; } = 10;

        /// <summary>
        /// 円弧の外側の半径を取得または設定します。 ModelType が eModelType.Arc の場合のみ使用されます。
        /// </summary>
        public double OuterRadius { get; set; } = 15;
    }

    /// <summary>
    /// 形状モデルを利用する Matrox Mil のライブラリ関数です。
    /// </summary>
    static class MmfShape
    {
        /// <summary>
        /// MIL モードコンテキストから学習パラメータを取得します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <returns>学習パラメータ</returns>
        public static ITrainParam GetTrainParam(MIL_ID contextId)
        {
            // Anything not inquired keeps the value from the property initializers, including
            // every dimension when no model exists.
            ShapeModelFinderTrainParam param = new ShapeModelFinderTrainParam();

            // 学習済みの場合のみ取得
            if (MmfCommon.HasModel(contextId))
            {
                // The inquired MIL type is cast to the enum as it is. A value that no case lists
                // skips the switch and leaves all dimensions at their defaults.
                param.ModelType = (eModelType)(int)MIL.MmodInquire(contextId,
                    MIL.M_DEFAULT, MIL.M_TYPE, MIL.M_NULL);
                param.ForegroundColor = (eMilForegroundColor)(int)MIL.MmodInquire(contextId,
                    MIL.M_DEFAULT, MIL.M_FOREGROUND_COLOR, MIL.M_NULL);

                // Any inquiry that MIL does not fill leaves its value at 0.
                const double unread = 0;
                double circradius = unread;
                double circwidth = unread;
                double circheight = unread;
                double xthickness = unread;
                double ythickness = unread;
                double circinnerr = unread;
                double circouterr = unread;
                // Only the dimensions that DefineModel sends to MIL for each type are read back.
                // For example, a Rectangle reads only Width, so Height stays at its default of 20.
                switch (param.ModelType)
                {
                    case eModelType.Circle:
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_CIRCLE_RADIUS, ref circradius);
                        param.Radius = circradius;
                        break;
                    case eModelType.Cross:
                        // A cross reads width, height and both thicknesses, the four values
                        // DefineModel passes for it.
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_WIDTH, ref circwidth);
                        param.Width = circwidth;
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_HEIGHT, ref circheight);
                        param.Height = circheight;
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_X_THICKNESS, ref xthickness);
                        param.HorizontalThickness = xthickness;
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_Y_THICKNESS, ref ythickness);
                        param.VerticalThickness = ythickness;
                        break;
                    case eModelType.Ellipse:
                    case eModelType.Box:
                    case eModelType.Diamond:
                    case eModelType.Oval:
                        // Ellipse, box, diamond and oval share this branch because DefineModel
                        // passes each of them only width and height.
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_WIDTH, ref circwidth);
                        param.Width = circwidth;
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_HEIGHT, ref circheight);
                        param.Height = circheight;
                        break;
                    case eModelType.Rectangle:
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_WIDTH, ref circwidth);
                        param.Width = circwidth;
                        break;
                    case eModelType.Arc:
                        // M_RADIUS_1 maps to the inner radius and M_RADIUS_2 to the outer one, the
                        // same order DefineModel uses.
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_RADIUS_1, ref circinnerr);
                        param.InnerRadius = circinnerr;
                        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_RADIUS_2, ref circouterr);
                        param.OuterRadius = circouterr;
                        break;
                }

            }

            return param;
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
            if (trainParam is ShapeModelFinderTrainParam)
            {
                // Only shape parameters are accepted; for any other type the context has already
                // been emptied and -1000000 is returned below.
                var mfParam = trainParam as ShapeModelFinderTrainParam;
                // DefineModel's result is returned unchanged. Its NotImplementedException for an
                // unknown type propagates after the models have been deleted.
                return DefineModel(contextId, mfParam);
            }

            // 未対応
            return -1000000;
        }

        /// <summary>
        /// パラメータ設定に従ってモデルを登録します。
        /// </summary>
        /// <param name="contextId">MIL モードコンテキスト識別子</param>
        /// <param name="param">学習パラメータ</param>
        /// <returns>処理結果</returns>
        private static int DefineModel(MIL_ID contextId, ShapeModelFinderTrainParam param)
        {
            // Each case passes the enum value as MIL's model type and the foreground color as a
            // number, then the type's dimensions, with M_DEFAULT filling the unused slots.
            switch (param.ModelType)
            {
                case eModelType.Circle:
                    // A circle needs only its radius.
                    MIL.MmodDefine(contextId, (int)param.ModelType, (MIL_INT)(int)param.ForegroundColor, param.Radius,
                        MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT);
                    break;
                case eModelType.Cross:
                    MIL.MmodDefine(contextId, (int)param.ModelType, (MIL_INT)(int)param.ForegroundColor, param.Width, param.Height,
                        param.HorizontalThickness, param.VerticalThickness);
                    break;
                case eModelType.Ellipse:
                case eModelType.Box:
                case eModelType.Diamond:
                case eModelType.Oval:
                    MIL.MmodDefine(contextId, (int)param.ModelType, (MIL_INT)(int)param.ForegroundColor, param.Width, param.Height,
                        MIL.M_DEFAULT, MIL.M_DEFAULT);
                    break;
                case eModelType.Rectangle:
                    // A rectangle passes only Width; the Height property is not sent.
                    MIL.MmodDefine(contextId, (int)param.ModelType, (MIL_INT)(int)param.ForegroundColor, param.Width, MIL.M_DEFAULT,
                        MIL.M_DEFAULT, MIL.M_DEFAULT);
                    break;
                case eModelType.Arc:
                    // The inner radius goes first and the outer radius second.
                    MIL.MmodDefine(contextId, (int)param.ModelType, (MIL_INT)(int)param.ForegroundColor, param.InnerRadius, param.OuterRadius,
                        MIL.M_DEFAULT, MIL.M_DEFAULT);
                    break;
                default:
                    // An unknown type throws before preprocessing, so no model is defined and the
                    // emptied context stays empty.
                    throw new NotImplementedException();
            }

            // プリプロセス必要
            MIL.MmodPreprocess(contextId, MIL.M_DEFAULT);

            // プリプロセス成否
            if (MmfCommon.IsPreprocessed(contextId))
            {
                // Success depends only on the preprocessed state reported by
                // MmfCommon.IsPreprocessed.
                return Result.Succeeded;
            }
            else
            {
                return -1000000; // プリプロセス失敗
            }
        }
    }
    #endregion
}
