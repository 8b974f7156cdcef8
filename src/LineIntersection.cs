/*
 * Combines the results of two other line patterns into their intersection point. It owns no MIL
 * context; its only persisted state is a PatternBlockParamExt holding the two pattern IDs, read
 * from the sub-directory at construction and written back by Save. GetPatternBlockIds exposes
 * those IDs, Find(List) takes one line result from each pattern and computes the crossing, and
 * Draw renders both input lines plus a cross at that point. The image-based Find, SetFindROI,
 * GetTool and the no-argument GetThumbnail throw NotSupportedException.
 */
using Aurora.Api;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using System;
using System.Drawing;
using VisionCommon;
using System.Collections.Generic;
using System.IO;

namespace MilPattern
{

	public class LineIntersectionRunParam : IRunParam, ICloneable
	{
		public int PatternId1 { get; set; } = -1;
		public int PatternId2 { get; set; } = -1;

		/// <summary>
		/// Copies both IDs into a new instance.
		/// </summary>
		public object Clone()
		{
			return new LineIntersectionRunParam()
			{
				PatternId1 = PatternId1,
				PatternId2 = PatternId2,
			};
		}
	}

	public class LineIntersection : PatternBase, IPatternFinder, IPatternBlock, IDisposable
	{
		private Logger _logger;
		private PatternInfo _patternInfo;
		public string FILE_EXT_PATTERN { get; set; } = ".json";

		private PatternBlockParamExt _paramExt = null;


		public LineIntersection(PatternInfo patternInfo)
		{
			_patternInfo = patternInfo;
			_logger = new Logger($"LineIntersection_{patternInfo.GetPatternIndex()}");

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
			// Returns success unconditionally, so InitContext keeps whatever LoadParamExt
			// produced.
			_paramExt = LoadParamExt();

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public int Save()
		{
			return SaveParamExt(_paramExt);
		}

		public int Create()
		{
			// Same as Load: there is no context to build, only the parameters to read.
			_paramExt = LoadParamExt();

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public int Remove()
		{
			// Deletes the whole sub-directory, including the parameter file Save writes there.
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
			// An empty ROI, since the block searches no image region of its own.
			return new ROI();
		}

		public int SetFindROI(ROI findRoi)
		{
			throw new NotSupportedException();
		}

		public IRunParam GetRunParam()
		{
			// Built from the stored IDs on each call, so edits to it reach _paramExt only through
			// SetRunParam.
			LineIntersectionRunParam runParam = new LineIntersectionRunParam();

			runParam.PatternId1 = _paramExt.PatternId1;
			runParam.PatternId2 = _paramExt.PatternId2;

			return runParam;
		}

		public int SetRunParam(IRunParam runParam)
		{
			LineIntersectionRunParam lineIntersectionRunParam = runParam as LineIntersectionRunParam;
			if (lineIntersectionRunParam == null)
			{
				// Any other run parameter type is rejected with an error code and leaves the
				// stored IDs untouched.
				return -1000000;
			}

			_paramExt.PatternId1 = lineIntersectionRunParam.PatternId1;
			_paramExt.PatternId2 = lineIntersectionRunParam.PatternId2;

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
			// Results is an empty list of LineIntersectionResult, so code that iterates it, such
			// as Draw, sees no items.
			return new PatternResult()
			{
				Status = eFoundStatus.PatternNotFound,
				Results = new List<LineIntersectionResult>()
			};
		}

		public object GetTool()
		{
			throw new NotSupportedException();
		}

		public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
		{
			// The MIL display draws the line graphics and crosses; the generic display handles
			// tracking and text.
			IMilCameraDisplay milCameraDisplay = cameraDisplay as IMilCameraDisplay;

			// Input lines are drawn for every result, including the not-found result from Find,
			// which still carries both line pattern results.
			foreach (var result in patternResult.Results)
			{
				var lineIntersectionResult = result as LineIntersectionResult;

				DrawLinePatternResult(lineIntersectionResult.Line1PatternResult, milCameraDisplay);
				DrawLinePatternResult(lineIntersectionResult.Line2PatternResult, milCameraDisplay);
			}

			// Any status other than PatternNotFound gets a cross and text, coloured by status and
			// by whether this is a fixture pattern.
			if (patternResult.Status != eFoundStatus.PatternNotFound)
			{
				List<Cross> crosses = new List<Cross>();

				foreach (var result in patternResult.Results)
				{
					var lineIntersectionResult = result as LineIntersectionResult;

					MIL_INT color = GraphicColors.GetFindResultColor(patternResult.Status, isFixturePattern);
					var cross = new Cross(lineIntersectionResult.ImagePosition.Clone() as ImagePoint, 50);
					crosses.Add(cross);
					cameraDisplay.SetPatternTracking(cross);
					milCameraDisplay.AddCross(cross, color);

					List<string> list = new List<string>();

					// Text lines: image coordinates to one decimal, material position, tact time
					// and the pattern ID pair.
					list.Add($"I({lineIntersectionResult.ImagePosition.X:0.0}, {lineIntersectionResult.ImagePosition.Y:0.0})");
					list.Add(lineIntersectionResult.ConvertMaterialPosition());
					list.Add($"TactTime : {patternResult.TactTimeInMilliSec:0.000}");
					list.Add($"ID : {patternResult.PatternIndex.PatternId}_{patternResult.PatternIndex.PatternSubId}");

					cameraDisplay.AddTextList(color, new ImagePoint(lineIntersectionResult.ImagePosition.X, lineIntersectionResult.ImagePosition.Y), list);
				}

				cameraDisplay.DrawPatternTrackings(crosses);
			}
		}

		private void DrawLinePatternResult(PatternResult linePatternResult, IMilCameraDisplay milCameraDisplay)
		{
			// The null-conditional skips both a missing line pattern result and a missing Results
			// list.
			if (linePatternResult?.Results != null)
			{
				foreach (var lineResult in linePatternResult.Results)
				{
					var lineFinderResult = lineResult as LineFinderResult;
					if (lineFinderResult != null)
					{
						// Each line is drawn with the context id stored in its own result, since
						// this block has no context.
						MilMeasureLine.Draw((MIL_ID)lineFinderResult.ContextId, linePatternResult, milCameraDisplay);
					}
				}
			}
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
			// Exactly two input results are required; otherwise a not-found result with no Results
			// list is returned.
			if (patternResults == null || patternResults.Count != 2)
			{
				return new PatternResult()
				{
					Status = eFoundStatus.PatternNotFound,
					TactTimeInMilliSec = 0.0,
				};
			}

			List<LineIntersectionResult> results = new List<LineIntersectionResult>();

			// The as-casts yield null unless Results is a List<LineFinderResult>, which sends the
			// input to the not-found branch below.
			var results1 = patternResults[0].Results as List<LineFinderResult>;
			var results2 = patternResults[1].Results as List<LineFinderResult>;

			if (results1 == null || results2 == null || results1.Count != 1 || results2.Count != 1)
			{
				// The not-found result still keeps both input pattern results so Draw can show the
				// lines that were found.
				results.Add(new LineIntersectionResult(new ImagePoint(), new ImagePoint(), patternResults[0], patternResults[1]));

				return new PatternResult()
				{
					Status = eFoundStatus.PatternNotFound,
					Results = results,
					TactTimeInMilliSec = 0.0,
				};
			}

			var result1 = results1[0];
			var result2 = results2[0];

			// The crossing of the two line equations becomes the image position and the second
			// point stays empty; lines x = 10 and y = 20 would give (10, 20).
			results.Add(new LineIntersectionResult(NativePattern.GetIntersectionPoint<ImagePoint>(result1.LineEquation, result2.LineEquation), new ImagePoint(), patternResults[0], patternResults[1]));

			return new PatternResult()
			{
				Status = patternResults.Count > 0 ? eFoundStatus.PatternFound : eFoundStatus.PatternNotFound,
				Results = results,
				TactTimeInMilliSec = 0.0,
			};
		}

		public Bitmap GetThumbnail(List<ROI> findRois)
		{
			// Exactly two ROIs are needed; any other count gives the default image.
			if (findRois == null || findRois.Count != 2)
			{
				return ThumbnailUtil.GetDefaultImage();
			}

			MIL_ID imageBufferId = MIL.M_NULL;

			try
			{
				var size = ThumbnailUtil.GetImageSize();

				imageBufferId = MilEnvironment.GetCompatibleImageBuffer(size, (MIL_ID)_patternInfo.MilSystemId);
				MilEnvironment.ClearImage(imageBufferId);

				var imageCenter = MilEnvironment.GetImageCenter(imageBufferId);

				foreach (var findRoi in findRois)
				{
					// Each ROI adds a one-pixel bar through the centre, 1.2 times the image height
					// and turned by that ROI's angle, so the two bars cross at the centre.
					MIL.MgraRectAngle(MIL.M_DEFAULT, imageBufferId, imageCenter.X, imageCenter.Y, 1, size.Height * 1.2, findRoi.Angle.Degree, 130);
				}

				return MilEnvironment.ConvertToBitmap(imageBufferId);
			}
			catch (Exception ex)
			{
				_logger.FuncE(ex.Message);
			}
			finally
			{
				// Freed on every path once the try block is entered; on an exception the error is
				// logged and the default image returned.
				MilEnvironment.FreeImage(imageBufferId);
			}

			return ThumbnailUtil.GetDefaultImage();
		}

		#region IDisposable Support
		/// <summary>
		/// Nothing to release, as the block owns no MIL context.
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
