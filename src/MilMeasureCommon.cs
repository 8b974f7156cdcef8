/*
 * Wraps Matrox MIL measurement-marker calls: allocating, loading, saving and freeing a marker
 * context, reading and writing its search region, running a search and drawing the found
 * positions. Find converts a color image to a gray copy when needed, times MmeasFindMarker, and
 * hands the context and the elapsed time to a caller-supplied extractor that builds the
 * PatternResult. The ROI overload swaps a search region in for one call and restores the stored
 * one afterwards. The drawing methods read the results that the last search left in the context.
 */
using System;
using System.Collections.Generic;

using Matrox.MatroxImagingLibrary;
using VisionCommon;
using MilCommon;
using Aurora.Api.DataType;

namespace MilPattern
{
	internal static class MilMeasureCommon
	{
		static Aurora.Api.Logger _Logger = new Aurora.Api.Logger(nameof(MilMeasureCommon));

		#region Create Context
		public static MIL_ID CreateContext(MIL_ID milSystem, MIL_ID markerType)
		{
			MIL_ID ret = MIL.M_NULL;
			// Allocates a marker of the requested type, then applies one fixed numeric setting
			// with the value 10 before returning; the caller owns the returned id and releases it
			// through FreeContext.
			MIL.MmeasAllocMarker(milSystem, markerType, MIL.M_DEFAULT, ref ret);

			MIL.MmeasSetMarker(ret, 218, (MIL_INT)10, (MIL_INT)MIL.M_NULL);

			return ret;
		}

		public static MIL_ID LoadContext(MIL_ID milSystem, string filePath)
		{
			MIL_ID ret = MIL.M_NULL;
			MIL.MmeasRestoreMarker(filePath, milSystem, MIL.M_DEFAULT, ref ret);
			return ret;
		}

		public static int SaveContext(MIL_ID contextId, string filePath)
		{
			// Returns -1000000 without calling MIL when the context is M_NULL or the path is null,
			// and 0 once the save call returns; that 0 does not reflect the outcome of
			// MmeasSaveMarker itself.
			if (contextId == MIL.M_NULL) return -1000000;
			if (filePath == null) return -1000000;

			MIL.MmeasSaveMarker(filePath, contextId, MIL.M_DEFAULT);
			return 0;
		}

		public static void FreeContext(MIL_ID contextId)
		{
			if (contextId != MIL.M_NULL)
			{
				MIL.MmeasFree(contextId);
			}
		}

		private static MIL_ID CreateResultContext(MIL_ID contextId)
		{
			MIL_ID milSystem = GetSystemOfContext(contextId);
			return MIL.MmeasAllocResult(milSystem, MIL.M_DEFAULT, (IntPtr)MIL.M_NULL);
		}
		#endregion

		private static MIL_ID GetSystemOfContext(MIL_ID contextId)
		{
			return (MIL_ID)MIL.MmeasInquire(contextId, MIL.M_OWNER_SYSTEM, (IntPtr)MIL.M_NULL, (IntPtr)MIL.M_NULL);
		}
		public static ROI GetFindROI(MIL_ID contextId)
		{
			double posX = 0.0;
			double posY = 0.0;
			double sizeX = 0.0;
			double sizeY = 0.0;
			double angle = 0.0;

			// Reads back the same three settings that SetFindROI writes (center, size, angle in
			// degrees), so the ROI built here can be passed to SetFindROI to restore a region.
			MIL.MmeasInquire(contextId, 46080, ref posX, ref posY);
			MIL.MmeasInquire(contextId, 41984, ref sizeX, ref sizeY);
			MIL.MmeasInquire(contextId, 62464, ref angle, (IntPtr)MIL.M_NULL);

			return new ROI(new ImagePoint(posX, posY), sizeX, sizeY, Angle.CreateWithDegree(angle));
		}

		public static int SetFindROI(MIL_ID contextId, ROI findRoi)
		{
			// A fixed setting is applied first, then the region is written in center, size and
			// angle order, with 0 as the second angle value; the method returns 0 in every case.
			MIL.MmeasSetMarker(contextId, 152576, (MIL_INT)46080, (MIL_INT)MIL.M_NULL);
			MIL.MmeasSetMarker(contextId, 46080, findRoi.CenterX, findRoi.CenterY);
			MIL.MmeasSetMarker(contextId, 41984, findRoi.Width, findRoi.Height);
			MIL.MmeasSetMarker(contextId, 62464, findRoi.Angle.Degree, 0.0);
			return 0;
		}

		public static PatternResult Find(MIL_ID contextId,MIL_ID image , Func<MIL_ID, double, PatternResult> funcExtractResults, ROI findRoi)
		{
			PatternResult patternResult = new PatternResult();
			// The current region is captured before anything changes, so the finally block
			// restores it whether the search succeeds or throws. An exception is logged, and the
			// empty PatternResult is returned.
			ROI originFindRoi = GetFindROI(contextId);

			try
			{
				SetFindROI(contextId, findRoi);
				patternResult = Find(contextId, image, funcExtractResults);
			}
			catch (Exception ex)
			{
				_Logger.FuncE(ex.Message);
			}
			finally
			{
				SetFindROI(contextId, originFindRoi);
			}
			return patternResult;
		}

		public static PatternResult Find(MIL_ID contextId, MIL_ID image, Func<MIL_ID, double, PatternResult> funcExtractResults)
		{
			// The timer is reset before any gray conversion, so the time passed on covers the
			// conversion, the search and the freeing of the gray copy.
			MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET, (IntPtr)MIL.M_NULL);
			if (MilCommon.MilEnvironment.IsColorImage(image))
			{
				// The marker search runs on a gray copy of a color image. The copy is freed right
				// after the search, also when it throws, and results stay in the context.
				MIL_ID imgGray = MilEnvironment.ConvertToGray(image);
				try
				{
					MIL.MmeasFindMarker(MIL.M_DEFAULT, imgGray, contextId, MIL.M_DEFAULT);
				}
				finally
				{
					MilEnvironment.FreeImage(imgGray);
				}
			}
			else
			{
				MIL.MmeasFindMarker(MIL.M_DEFAULT, image, contextId, MIL.M_DEFAULT);
			}

			// Inquire the find time.
			double processingTime = 0.0;
			MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ, ref processingTime);
			return funcExtractResults(contextId, processingTime);
		}

		/// <summary>
		/// 보강 패턴 위치 표시
		/// </summary>
		/// <param name="contextId">보강패턴Context Id</param>
		/// <param name="milCameraDisplay">디스플레이</param>
		public static void DrawSubPositions(MIL_ID contextId, IMilCameraDisplay milCameraDisplay)
		{
			// 결과표시 추가
			MIL_INT originNbResult = 0;
			// Reads a result count, then fills two pairs of coordinate arrays of that length. Each
			// index adds two size-3 crosses, so N results give 2N crosses drawn in one color; a
			// count of zero draws nothing.
			MIL.MmeasInquire(contextId, 549755814106L, ref originNbResult, (IntPtr)MIL.M_NULL);
			if (0 < originNbResult)
			{
				double[] originPosA = new double[originNbResult];
				double[] originPosB = new double[originNbResult];
				double[] posA = new double[originNbResult];
				double[] posB = new double[originNbResult];

				MIL.MmeasGetResult(contextId, 536871132L, originPosA, originPosB);
				MIL.MmeasGetResult(contextId, 1073742044L, posA, posB);
				int drawSize = 3;

				List<Cross> patternCrosses = new List<Cross>();
				for (int i = 0; i < originPosA.Length; i++)
				{

					patternCrosses.Add(new Cross(new ImagePoint(originPosA[i], originPosB[i]), drawSize));
					patternCrosses.Add(new Cross(new ImagePoint(posA[i], posB[i]), drawSize));
				}

				milCameraDisplay.AddCrosses(patternCrosses, GraphicColors.PatternAdditionInfo);
			}
		}

		/// <summary>
		/// 기본 패턴 위치 표시
		/// </summary>
		/// <param name="contextId">기본패턴Context Id</param>
		/// <param name="milCameraDisplay">디스플레이</param>
		public static void DrawPosition(MIL_ID contextId, IMilCameraDisplay milCameraDisplay)
		{
			MIL_INT numFindPos = 0;
			MIL.MmeasGetResult(contextId, 549755814897L, ref numFindPos);

			// Draw center of founded marker
			if (0 < numFindPos)
			{
				double posX = 0.0;
				double posY = 0.0;
				List<Cross> searchCrosses = new List<Cross>();


				// Only result index 0 is drawn, even when several markers were found; that cross
				// becomes the display's tracking position and is drawn both as a plain cross and
				// as a tracking mark.
				MIL.MmeasGetResultSingle(contextId, MIL.M_POSITION, ref posX, ref posY, (MIL_INT)0);
				MIL_INT markColor = GraphicColors.PatternFoundOK;
				int drawSize = 5;

				Cross searchPos = new Cross(new ImagePoint(posX, posY), drawSize);
				searchCrosses.Add(searchPos);

				milCameraDisplay.SetPatternTracking(searchPos);
				milCameraDisplay.AddCross(searchPos, markColor);
				milCameraDisplay.DrawPatternTrackings(searchCrosses);
			}
		}

		public static Line<ImagePoint> GetMinLengthLine(LineEquation lineEquation, ImageSize imageSize)
		{
			// Builds one segment spanning x from 0 to the image width and one spanning y from 0 to
			// the height, then returns the shorter. For example, if GetY(x)=x and GetX(y)=y on a
			// 100x50 image, the segments run (0,0)-(100,100), about 141 long, and (0,0)-(50,50),
			// about 71, so the second is returned.
			Line<ImagePoint> lineEdgeByXAxis = new Line<ImagePoint>(new ImagePoint(0, lineEquation.GetY(0)), new ImagePoint(imageSize.Width, lineEquation.GetY(imageSize.Width)));
			Line<ImagePoint> lineEdgeByYAxis = new Line<ImagePoint>(new ImagePoint(lineEquation.GetX(0), 0), new ImagePoint(lineEquation.GetX(imageSize.Height), imageSize.Height));

			return lineEdgeByXAxis.Length < lineEdgeByYAxis.Length ? lineEdgeByXAxis : lineEdgeByYAxis;
		}
	}
}
