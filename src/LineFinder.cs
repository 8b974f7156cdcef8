/*
 * Wraps one MIL line-measurement context per pattern, saved as a context file plus a separate
 * MrkParamExt in the pattern's sub-directory. The constructor tries Load and falls back to Create
 * when the file is missing, so an instance holds a context once built. Load and Create free any
 * earlier context before replacing it, and Dispose frees it too. Run parameters travel as a
 * LineFinderRunParam that carries the MIL settings together with a copy of the extra parameters.
 * Find passes the image straight to the context.
 */
using Aurora.Api;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using System;
using System.Drawing;
using VisionCommon;
using System.IO;

namespace MilPattern
{

	public class LineFinder : PatternBase, IPatternFinder, IDisposable
	{
		private Logger _logger;
		private PatternInfo _patternInfo;
		public string FILE_EXT_PATTERN { get; set; } = ".mrk";

		private MrkParamExt _paramExt = null;
		/// <summary>
		/// Handle of the MIL measurement context; reset to M_NULL whenever it is freed.
		/// </summary>
		private MIL_ID _contextId = MIL.M_NULL;


		public LineFinder(PatternInfo patternInfo)
		{
			_patternInfo = patternInfo;
			_logger = new Logger($"LineFinder_{patternInfo.GetPatternIndex()}");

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
			var filePath = GetPatternFilePath();

			if (!File.Exists(filePath))
			{
				_logger.I("Pattern File does NOT exist : " + filePath);
				// Any result other than success makes InitContext call Create instead.
				return -14000;
			}

			// Releases the context from an earlier Load or Create before a new one is loaded.
			FreeContexts();
			_contextId = MilMeasureCommon.LoadContext((MIL_ID)_patternInfo.MilSystemId, filePath);

			_paramExt = LoadParamExt();

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public int Save()
		{
			var filePath = GetPatternFilePath();
			var patternDirPath = Path.GetDirectoryName(filePath);

			if (!Directory.Exists(patternDirPath))
			{
				Directory.CreateDirectory(patternDirPath);
			}

			// The extra parameters are written before the context file, and the returned code
			// comes only from the context save.
			SaveParamExt(_paramExt);

			return MilMeasureCommon.SaveContext(_contextId, filePath);
		}

		public int Create()
		{
			FreeContexts();

			_contextId = MilMeasureLine.CreateContext((MIL_ID)_patternInfo.MilSystemId);

			// A fresh context has no saved settings, but the extra parameters are still read from
			// the sub-directory, so an existing parameter file there is picked up.
			_paramExt = LoadParamExt();

			return VisionErrorCause.VisionErrorCause_Success;
		}

		public int Remove()
		{
			// Frees the context first, then deletes the whole sub-directory, which also removes
			// the extra-parameter file kept there.
			FreeContexts();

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
			return MilMeasureCommon.GetFindROI(_contextId);
		}

		public int SetFindROI(ROI findRoi)
		{
			return MilMeasureCommon.SetFindROI(_contextId, findRoi);
		}

		public IRunParam GetRunParam()
		{
			LineFinderRunParam runParam = MilMeasureLine.GetRunParam(_contextId) as LineFinderRunParam;

			// Attaches a clone so the caller can edit the returned parameters without changing the
			// stored ones until SetRunParam.
			runParam.MrkParamExt = _paramExt.Clone() as MrkParamExt;

			return runParam;
		}

		public int SetRunParam(IRunParam runParam)
		{
			// The direct cast throws InvalidCastException for any other run parameter type; a
			// clone is kept so later edits by the caller do not reach _paramExt.
			_paramExt = ((LineFinderRunParam)runParam).MrkParamExt.Clone() as MrkParamExt;

			return MilMeasureLine.SetRunParam(_contextId, runParam);
		}

		public PatternResult Find(object image)
		{
			return MilMeasureLine.Find(_contextId, (MIL_ID)image);
		}

		public PatternResult Find(object image, ROI findRoi)
		{
			return MilMeasureLine.Find(_contextId, (MIL_ID)image, findRoi);
		}

		public PatternResult GetNotFoundPatternResult()
		{
			return MilMeasureLine.GetNotFoundPatternResult();
		}

		public object GetTool()
		{
			return _contextId;
		}

		public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
		{
			MilMeasureLine.Draw(_contextId, patternResult, cameraDisplay as IMilCameraDisplay);
		}

		public Bitmap GetThumbnail()
		{
			MIL_ID imageBufferId = MIL.M_NULL;

			try
			{
				var size = ThumbnailUtil.GetImageSize();

				imageBufferId = MilEnvironment.GetCompatibleImageBuffer(size, (MIL_ID)_patternInfo.MilSystemId);
				MilEnvironment.ClearImage(imageBufferId);

				var findRoi = GetFindROI();

				var imageCenter = MilEnvironment.GetImageCenter(imageBufferId);
				// Draws a one-pixel bar through the centre at 1.2 times the image height so it
				// reaches both edges; a 100-pixel-high thumbnail gives a 120-pixel bar.
				MIL.MgraRectAngle(MIL.M_DEFAULT, imageBufferId, imageCenter.X, imageCenter.Y, 1, size.Height * 1.2, 0, 130);
				// Rotates the bar in place by the find ROI angle, so the thumbnail shows the
				// direction of the searched line.
				MIL.MimRotate(imageBufferId, imageBufferId, findRoi.Angle.Degree, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_NEAREST_NEIGHBOR);

				return MilEnvironment.ConvertToBitmap(imageBufferId);
			}
			catch (Exception ex)
			{
				_logger.FuncE(ex.Message);
			}
			finally
			{
				// Runs on every path, including the successful return; after a logged exception
				// the default image is returned.
				MilEnvironment.FreeImage(imageBufferId);
			}

			return ThumbnailUtil.GetDefaultImage();
		}

		#region IDisposable Support
		public void Dispose()
		{
			FreeContexts();
		}

		private void FreeContexts()
		{
			MilMeasureCommon.FreeContext(_contextId);
			// Resetting the handle means a later free, from Dispose, Load or Create, is not given
			// the handle that was just released.
			_contextId = MIL.M_NULL;
		}
		#endregion


		public bool IsParamExtExist()
		{
			return MrkParamExt.Exists(PatternConstants.GetSubPatternDirPath(_patternInfo));
		}

		internal MrkParamExt LoadParamExt()
		{
			return MrkParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
		}

		internal int SaveParamExt(MrkParamExt mrkParamExt)
		{
			return MrkParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), mrkParamExt);
		}
	}
}
