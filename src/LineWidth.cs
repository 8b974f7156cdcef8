/*
 * Measures the distance between the results of two other line patterns and reports it as a caliper
 * width. It owns no MIL context, stores only the two pattern IDs in a PatternBlockParamExt, and
 * throws NotSupportedException for the image-based find, ROI setting, tool and plain thumbnail
 * calls. Find(List) takes one line result from each referenced pattern and builds a CaliperResult
 * holding both line positions, a point computed from both line equations and the point-to-line
 * distance. Draw shows both lines and, when found, the width segment with pixel and converted-unit
 * values.
 */
using System.Drawing;
using MilCommon;
using Matrox.MatroxImagingLibrary;
using Aurora.Api;
using VisionCommon;
using System;
using System.Collections.Generic;
using System.IO;

namespace MilPattern
{
	public class LineWidth : PatternBase, IPatternFinder, IPatternBlock, IDisposable
	{
		private Logger _logger;
		private PatternInfo _patternInfo;
		public string FILE_EXT_PATTERN { get; set; } = ".json";

		private PatternBlockParamExt _paramExt = null;


		public LineWidth(PatternInfo patternInfo)
		{
			_patternInfo = patternInfo;
			_logger = new Logger($"LineWidth_{patternInfo.GetPatternIndex()}");

			InitContext();
		}

		private void InitContext()
		{
			int nRet = Load();

			if (nRet != VisionErrorCause.VisionErrorCause_Success)
			{
				Create();
			}
		}

		public string GetPatternFilePath()
		{
			return Path.Combine(PatternConstants.GetSubPatternDirPath(_patternInfo), "Pattern" + FILE_EXT_PATTERN);
		}

		public int Load()
		{
			// Returns success unconditionally, so construction keeps whatever LoadParamExt
			// returned.
			_paramExt = LoadParamExt();

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public int Save()
		{
			return SaveParamExt(_paramExt);
		}

		public int Create()
		{
			_paramExt = LoadParamExt();

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public int Remove()
		{
			// Deletes the whole sub-directory, parameter file included.
			var filePath = GetPatternFilePath();
			var patternDirPath = Path.GetDirectoryName(filePath);

			if (Directory.Exists(patternDirPath))
			{
				Directory.Delete(patternDirPath, true);
			}

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public ROI GetFindROI()
		{
			// An empty ROI, since this block searches no image region itself.
			return new ROI();
		}

		public int SetFindROI(ROI findRoi)
		{
			throw new NotSupportedException();
		}

		public IRunParam GetRunParam()
		{
			// Built from the stored IDs each time; changes reach _paramExt only through
			// SetRunParam.
			LineWidthRunParam runParam = new LineWidthRunParam();

			runParam.PatternId1 = _paramExt.PatternId1;
			runParam.PatternId2 = _paramExt.PatternId2;

			return runParam;
		}

		public int SetRunParam(IRunParam runParam)
		{
			LineWidthRunParam lineWidthRunParam = runParam as LineWidthRunParam;
			if (lineWidthRunParam == null)
			{
				// Rejects any other run parameter type with an error code, leaving the stored IDs
				// as they were.
				return -1000000;
			}

			_paramExt.PatternId1 = lineWidthRunParam.PatternId1;
			_paramExt.PatternId2 = lineWidthRunParam.PatternId2;

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public PatternResult Find(object image)
		{
			throw new NotSupportedException();
		}

		public PatternResult Find(object image, ROI findRoi)
		{
			throw new NotSupportedException();
		}

		public PatternResult GetNotFoundPatternResult()
		{
			// An empty CaliperResult list, so iterating Results finds nothing to draw.
			return new PatternResult()
			{
				Status = eFoundStatus.PatternNotFound,
				Results = new List<CaliperResult>()
			};
		}

		public object GetTool()
		{
			throw new NotSupportedException();
		}

		public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
		{
			IMilCameraDisplay milCameraDisplay = cameraDisplay as IMilCameraDisplay;


			// Both input lines are drawn for every result, which includes the not-found result
			// Find builds when a line is missing.
			foreach (var result in patternResult.Results)
			{
				var caliperResult = result as CaliperResult;

				DrawLinePatternResult(caliperResult.PatternResultFirst, milCameraDisplay);
				DrawLinePatternResult(caliperResult.PatternResultSecond, milCameraDisplay);
			}

			// Only PatternFound draws the cross, width segment and text; every other status shows
			// just the input lines.
			if (patternResult.Status == eFoundStatus.PatternFound)
			{
				List<Cross> crosses = new List<Cross>();

				foreach (var result in patternResult.Results)
				{
					var caliperResult = result as CaliperResult;

					// A fixed colour regardless of the fixture flag, with a cross size of 5.
					MIL_INT color = GraphicColors.PatternFoundOK;
					var cross = new Cross(caliperResult.ImagePosition.Clone() as ImagePoint, 5);
					crosses.Add(cross);
					cameraDisplay.SetPatternTracking(cross);
					milCameraDisplay.AddCross(cross, color);

					// The segment runs from the first line's position to the second point stored
					// in the result, showing what was measured.
					DrawLineWidth(caliperResult, milCameraDisplay);

					List<string> list = new List<string>();

					list.Add($"I({caliperResult.ImagePosition.X:0.0}, {caliperResult.ImagePosition.Y:0.0})");
					list.Add(caliperResult.ConvertMaterialPosition());
					// Pixel width as measured, then WidthMm passed through the unit converter for
					// display.
					list.Add($"Width[Px] : {caliperResult.WidthPx:0.000}");
					list.Add($"Width : {CoordUnitValueConverter.GetCoordUnitValue(caliperResult.WidthMm):0.000}");
					list.Add($"TactTime : {patternResult.TactTimeInMilliSec:0.000}");
					list.Add($"ID : {patternResult.PatternIndex.PatternId}_{patternResult.PatternIndex.PatternSubId}");

					// Text is placed 15 pixels right and down from the measured point, so it sits
					// beside the cross.
					cameraDisplay.AddTextList(GraphicColors.Orange, new ImagePoint(caliperResult.ImagePosition.X + 15, caliperResult.ImagePosition.Y + 15), list);
				}

				cameraDisplay.DrawPatternTrackings(crosses);
			}
		}

		private void DrawLinePatternResult(PatternResult linePatternResult, IMilCameraDisplay milCameraDisplay)
		{
			if (linePatternResult.Results != null)
			{
				foreach (var lineResult in linePatternResult.Results)
				{
					var lineFinderResult = lineResult as LineFinderResult;
					// Entries that are not LineFinderResult are skipped; each line is drawn with
					// the context id stored in its own result.
					if (lineFinderResult != null)
					{
						MilMeasureLine.Draw((MIL_ID)lineFinderResult.ContextId, linePatternResult, milCameraDisplay);
					}
				}
			}
		}

		private void DrawLineWidth(CaliperResult caliperResult, IMilCameraDisplay milCameraDisplay)
		{
			// With ImagePosition (3, 4) and a second point (10, 4), the drawn segment is 7 pixels
			// long.
			Line<ImagePoint> line = new Line<ImagePoint>(caliperResult.ImagePosition, caliperResult.ImagePositionSecond_VI);
			milCameraDisplay.AddLine(GraphicColors.Orange, line, false);
		}

		public Bitmap GetThumbnail()
		{
			throw new NotSupportedException();
		}

		public List<int> GetPatternBlockIds()
		{
			return new List<int> { _paramExt.PatternId1, _paramExt.PatternId2 };
		}

		public PatternResult Find(List<PatternResult> patternResults)
		{
			// Requires exactly two inputs; otherwise the result is not-found with no Results list.
			if (patternResults == null || patternResults.Count != 2)
			{
				return new PatternResult()
				{
					Status = eFoundStatus.PatternNotFound,
					TactTimeInMilliSec = 0.0,
				};
			}

			List<CaliperResult> results = new List<CaliperResult>();

			// The as-casts give null unless each Results is a List<LineFinderResult>, which routes
			// the input to the not-found branch.
			var results1 = patternResults[0].Results as List<LineFinderResult>;
			var results2 = patternResults[1].Results as List<LineFinderResult>;

			if (results1 == null || results2 == null || results1.Count != 1 || results2.Count != 1)
			{
				// Zero width, empty points and fixed line equations fill the result, while both
				// input pattern results are kept so Draw can still show the lines.
				results.Add(new CaliperResult(new ImagePoint(), new ImagePoint(), new ImagePoint(), new LineEquation(1, 1, 1), new LineEquation(1, 1, 1), patternResults[0], patternResults[1], 0));

				return new PatternResult()
				{
					Status = eFoundStatus.PatternNotFound,
					Results = results,
					TactTimeInMilliSec = 0.0,
				};
			}

			var result1 = results1[0];
			var result2 = results2[0];

			// Width is the distance from the first line's position to the second line: a point at
			// (3, 4) and a second line x = 10 give 7 pixels. The third point comes from the first
			// position and both line equations.
			results.Add(new CaliperResult(result1.ImagePosition, result2.ImagePosition, NativePattern.GetVerticalIntersectionPoint(result1.ImagePosition, result1.LineEquation, result2.LineEquation), result1.LineEquation, result2.LineEquation, patternResults[0], patternResults[1], NativePattern.GetDistancePointToLine(result1.ImagePosition, result2.LineEquation)));

			return new PatternResult()
			{
				Status = patternResults.Count > 0 ? eFoundStatus.PatternFound : eFoundStatus.PatternNotFound,
				Results = results,
				TactTimeInMilliSec = 0.0,
			};
		}

		public Bitmap GetThumbnail(List<ROI> findRois)
		{
			if (findRois == null || findRois.Count != 2)
			{
				return ThumbnailUtil.GetDefaultImage();
			}

			MIL_ID imageBufferId = MIL.M_NULL;

			try
			{
				// Shifts the two bars 5 pixels right and left of centre so that parallel lines
				// stay apart; they are indexed by ROI position, which the count check limits to
				// two.
				List<ImagePoint> offsets = new List<ImagePoint>()
				{
					new ImagePoint(5, 0),
					new ImagePoint(-5, 0)
				};

				var size = ThumbnailUtil.GetImageSize();

				imageBufferId = MilEnvironment.GetCompatibleImageBuffer(size, (MIL_ID)_patternInfo.MilSystemId);
				MilEnvironment.ClearImage(imageBufferId);

				var imageCenter = MilEnvironment.GetImageCenter(imageBufferId);

				for (int i = 0; i < findRois.Count; i++)
				{
					var findRoi = findRois[i];

					// Each bar is one pixel wide, the full image height, and turned by its ROI's
					// angle.
					MIL.MgraRectAngle(MIL.M_DEFAULT, imageBufferId, imageCenter.X + offsets[i].X, imageCenter.Y + offsets[i].Y, 1, size.Height, findRoi.Angle.Degree, 130);
				}

				return MilEnvironment.ConvertToBitmap(imageBufferId);
			}
			catch (Exception ex)
			{
				_logger.FuncE(ex.Message);
			}
			finally
			{
				// Freed on every path once the try block starts; on an exception the error is
				// logged and the default image returned.
				MilEnvironment.FreeImage(imageBufferId);
			}

			return ThumbnailUtil.GetDefaultImage();
		}

		#region IDisposable Support
		/// <summary>
		/// Nothing to release, as the block holds no MIL context.
		/// </summary>
		public void Dispose()
		{
		}
		#endregion


		public bool IsParamExtExist()
		{
			return PatternBlockParamExt.Exists(PatternConstants.GetSubPatternDirPath(_patternInfo));
		}

		public PatternBlockParamExt LoadParamExt()
		{
			return PatternBlockParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
		}

		public int SaveParamExt(PatternBlockParamExt patternBlockParam)
		{
			return PatternBlockParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), patternBlockParam);
		}
	}
}
