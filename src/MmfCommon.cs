/*
 * Wraps MIL model finder calls that allocate, restore, save and free contexts, that copy run
 * settings and the search region between a context and ModelFinderRunParam or ROI, and that run
 * searches. A search goes from Find to FindInternal, then to either a whole-image MmodFind or
 * FindWithCropImage. ExtractResults then turns the MIL occurrences into results, filtered by the
 * context's own angle tolerance and shifted back to image coordinates. The search region and run
 * setting methods check HasModel first, so a context without models is left unchanged and reads
 * return defaults.
 */
using System;
using System.Collections.Generic;

using VisionCommon;
using MilCommon;
using Matrox.MatroxImagingLibrary;
using System.Windows;
using Newtonsoft.Json;
using Aurora.Api;
using ImageSize = Aurora.Api.DataType.ImageSize;

namespace MilPattern
{
  /// <summary>
  /// MmfContext 메소드들이 공통으로 사용하는 것들
  /// </summary>
  static class MmfCommon
  {
    /// <summary>
    /// Used only by FindWithCropImage, to log an exception thrown while cropping or searching.
    /// </summary>
    static Logger _Logger = new Logger(typeof(MmfCommon).Name);

    /// <summary>
    /// Passed to MmodAlloc as the model type by CreateQuickFindContext.
    /// </summary>
    private const long QUICK_FIND_MODEL_TYPE = 32768;

    /// <summary>
    /// Used as control types by SetFindRoiToMmf and ClearFindRoi and as inquire types by
    /// GetFindRoiFromMmf. Each width or height pair is written with the same half size and read
    /// back as the sum of the two.
    /// </summary>
    private const long SEARCH_REGION_WIDTH = 128;
    private const long SEARCH_REGION_WIDTH_RADIUS = 127;
    private const long SEARCH_REGION_HEIGHT = 130;
    private const long SEARCH_REGION_HEIGHT_RADIUS = 129;

    /// <summary>
    /// Result types read for each kept occurrence by GetShapeResult to fill the width, height and
    /// radii of a ShapeModelFinderResult.
    /// </summary>
    private const long RESULT_WIDTH = 65536;
    private const long RESULT_HEIGHT = 317;
    private const long RESULT_RADIUS = 64;
    private const long RESULT_INNER_RADIUS = 234;
    private const long RESULT_OUTER_RADIUS = 235;

    /// <summary>
    /// Allocates a geometric context with no models; FindInternal reports not found for it until
    /// models are defined or restored into it.
    /// </summary>
    public static MIL_ID CreateContext(MIL_ID milSystem)
    {
      MIL_ID contextId = MIL.M_NULL;
      MIL.MmodAlloc(milSystem, MIL.M_GEOMETRIC, MIL.M_DEFAULT, ref contextId);
      return contextId;
    }

    public static MIL_ID CreateQuickFindContext(MIL_ID milSystem)
    {
      MIL_ID contextId = MIL.M_NULL;
      MIL.MmodAlloc(milSystem, QUICK_FIND_MODEL_TYPE, MIL.M_DEFAULT, ref contextId);
      return contextId;
    }

    /// <summary>
    /// Preprocesses the restored context only when it holds at least one model, so an empty saved
    /// context comes back unpreprocessed.
    /// </summary>
    public static MIL_ID LoadContext(MIL_ID milSystem, string filePath)
    {
      MIL_ID contextId = MIL.M_NULL;
      MIL.MmodRestore(filePath, milSystem, MIL.M_DEFAULT, ref contextId);

      if (MmfCommon.HasModel(contextId))
      {
        MIL.MmodPreprocess(contextId, MIL.M_DEFAULT);
      }

      return contextId;
    }

    /// <summary>
    /// Returns 0 after saving, or INVALID_PARAM without writing when the context id is M_NULL or
    /// the path is null.
    /// </summary>
    public static int SaveContext(MIL_ID contextId, string filePath)
    {
      if (MIL.M_NULL != contextId && null != filePath)
      {
        MIL.MmodSave(filePath, contextId, MIL.M_DEFAULT);
        return 0;
      }
      return (int)eErrorCode.INVALID_PARAM;
    }

    public static void FreeContext(MIL_ID contextId)
    {
      if (MIL.M_NULL != contextId)
      {
        MIL.MmodFree(contextId);
      }
    }

    /// <summary>
    /// The result buffer is allocated on the system that owns the context, which GetSystemOfContext
    /// looks up.
    /// </summary>
    public static MIL_ID CreateResultContext(MIL_ID contextId)
    {
      MIL_ID sys = GetSystemOfContext(contextId);
      return MIL.MmodAllocResult(sys, MIL.M_DEFAULT, MIL.M_NULL);
    }

    public static MIL_ID GetSystemOfContext(MIL_ID contextId)
    {
      return (MIL_ID)MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_OWNER_SYSTEM, MIL.M_NULL);
    }

    /// <summary>
    /// Returns false for M_NULL without calling MIL; otherwise returns true only when MIL reports
    /// the preprocessed flag as 1.
    /// </summary>
    public static bool IsPreprocessed(MIL_ID contextId)
    {
      if (contextId == MIL.M_NULL)
        return false;

      return (1 == MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_PREPROCESSED, MIL.M_NULL));
    }

    public static void DeleteAllModels(MIL_ID contextId)
    {
      if (HasModel(contextId))
      {
        MIL.MmodDefine(contextId, MIL.M_DELETE, MIL.M_ALL, MIL.M_DEFAULT, MIL.M_DEFAULT,
                       MIL.M_DEFAULT, MIL.M_DEFAULT);
      }
    }

    /// <summary>
    /// True when the context holds at least one model; the methods here use it as the guard before
    /// reading or writing per-model settings.
    /// </summary>
    public static bool HasModel(MIL_ID contextId)
    {
      return MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_NUMBER_MODELS, MIL.M_NULL) > 0;
    }

    /// <summary>
    /// The center comes from position X and Y, and the width and height are each the sum of their
    /// two stored halves. For example, SetFindRoiToMmf with a 200 by 100 ROI stores 100 and 100 for
    /// the width and 50 and 50 for the height, which read back as 200 by 100.
    /// </summary>
    public static ROI GetFindRoiFromMmf(MIL_ID contextId)
    {
      if (HasModel(contextId))
      {
        double resultX = 0;
        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_POSITION_X, ref resultX);
        double resultY = 0;
        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_POSITION_Y, ref resultY);

        // If both coordinates still equal M_DEFAULT, no region was set, so the empty ROI below is
        // returned, just as for a context without models.
        if (resultX != MIL.M_DEFAULT || resultY != MIL.M_DEFAULT)
        {
          double resultWidth = 0;
          MIL.MmodInquire(contextId, MIL.M_DEFAULT, SEARCH_REGION_WIDTH, ref resultWidth);
          double resultWidthRadius = 0;
          MIL.MmodInquire(contextId, MIL.M_DEFAULT, SEARCH_REGION_WIDTH_RADIUS, ref resultWidthRadius);

          double resultHeight = 0;
          MIL.MmodInquire(contextId, MIL.M_DEFAULT, SEARCH_REGION_HEIGHT, ref resultHeight);
          double resultHeightRadius = 0;
          MIL.MmodInquire(contextId, MIL.M_DEFAULT, SEARCH_REGION_HEIGHT_RADIUS, ref resultHeightRadius);

          return new ROI(new ImagePoint(resultX, resultY), resultWidth + resultWidthRadius, resultHeight + resultHeightRadius);
        }
      }

      return new ROI();
    }

    public static int SetFindRoiToMmf(MIL_ID contextId, ROI findRoi)
    {
      // A ROI with zero or negative width or height counts as no region and clears any region
      // already set.
      if (findRoi.Width > 0 && findRoi.Height > 0)
      {
        if (HasModel(contextId))
        {
          // Each half-size control gets half the ROI size, matching the sum that GetFindRoiFromMmf
          // reads back; the position is the ROI center.
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_POSITION_X, findRoi.CenterX);
          MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_WIDTH, findRoi.Width * 0.5);
          MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_WIDTH_RADIUS, findRoi.Width * 0.5);

          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_POSITION_Y, findRoi.CenterY);
          MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_HEIGHT, findRoi.Height * 0.5);
          MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_HEIGHT_RADIUS, findRoi.Height * 0.5);
        }
      }
      else
      {
        ClearFindRoi(contextId);
      }

      // Always returns ERROR_NONE, even when the context has no models and nothing was written.
      return (int)eErrorCode.ERROR_NONE;
    }

    /// <summary>
    /// Resets the position and all four region controls to M_DEFAULT, which GetFindRoiFromMmf takes
    /// to mean no region.
    /// </summary>
    public static int ClearFindRoi(MIL_ID contextId)
    {
      if (HasModel(contextId))
      {
        MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_POSITION_X, MIL.M_DEFAULT);
        MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_WIDTH, MIL.M_DEFAULT);
        MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_WIDTH_RADIUS, MIL.M_DEFAULT);

        MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_POSITION_Y, MIL.M_DEFAULT);
        MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_HEIGHT, MIL.M_DEFAULT);
        MIL.MmodControl(contextId, MIL.M_ALL, SEARCH_REGION_HEIGHT_RADIUS, MIL.M_DEFAULT);
      }

      return (int)eErrorCode.ERROR_NONE;
    }


    /// <summary>
    /// Without models, the returned object keeps the defaults of ModelFinderRunParam.
    /// </summary>
    public static ModelFinderRunParam GetRunParam(MIL_ID contextId)
    {
      ModelFinderRunParam runParam = new ModelFinderRunParam();

      if (HasModel(contextId))
      {
        double resultAcceptance = 0;
        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_ACCEPTANCE, ref resultAcceptance);
        // Acceptance, certainty and angle tolerance are copied only when MIL returns something
        // other than M_DEFAULT; otherwise the object's default stays.
        if (resultAcceptance != MIL.M_DEFAULT)
        {
          runParam.Acceptance = resultAcceptance;
        }

        double resultCertainty = 0;
        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_CERTAINTY, ref resultCertainty);
        if (resultCertainty != MIL.M_DEFAULT)
        {
          runParam.Certainty = resultCertainty;
        }

        double resultAngleTolerance = 0;
        // Only the negative delta is read; SetRunParam writes the same value to both the negative
        // and the positive delta.
        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_ANGLE_DELTA_NEG, ref resultAngleTolerance);
        if (resultAngleTolerance != MIL.M_DEFAULT)
        {
          runParam.AngleTolerance = Angle.CreateWithDegree(resultAngleTolerance);
        }

        double resultScaleTolerance = 0;
        MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_SCALE_MAX_FACTOR, ref resultScaleTolerance);
        // The scale is stored as a factor around 1, so the tolerance is the max factor minus 1; a
        // max factor of 1.1 gives 0.1.
        runParam.ScaleTolerance = resultScaleTolerance - 1.0;

        // Context-wide settings are read with M_CONTEXT and per-model ones with M_DEFAULT; the
        // enums are cast from the values MIL returns.
        runParam.Smoothness = Convert.ToDouble((long)MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_SMOOTHNESS, MIL.M_NULL));
        runParam.Accuracy = (eMilAccuracy)Convert.ToInt32((long)MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_ACCURACY, MIL.M_NULL));
        runParam.DetailLevel = (eMilDetailLevel)Convert.ToInt32((long)MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_DETAIL_LEVEL, MIL.M_NULL));
        runParam.Speed = (eMilSpeed)Convert.ToInt32((long)MIL.MmodInquire(contextId, MIL.M_CONTEXT, MIL.M_SPEED, MIL.M_NULL));
        runParam.FindNumber = Convert.ToInt32((long)MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_NUMBER, MIL.M_NULL));
        runParam.Polarity = (eMilPolarity)Convert.ToInt32((long)MIL.MmodInquire(contextId, MIL.M_DEFAULT, MIL.M_POLARITY, MIL.M_NULL));
      }
      return runParam;
    }

    /// <summary>
    /// Returns INVALID_PARAM for anything other than a ModelFinderRunParam; for a context without
    /// models it returns ERROR_NONE and writes nothing.
    /// </summary>
    public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
    {
      if (runParam is ModelFinderRunParam)
      {
        ModelFinderRunParam param = runParam as ModelFinderRunParam;

        if (HasModel(contextId))
        {
          // Accuracy, detail level, speed and smoothness apply to the whole context; the settings
          // below are set for every model through M_ALL.
          MIL.MmodControl(contextId, MIL.M_CONTEXT, MIL.M_ACCURACY, (double)param.Accuracy);
          MIL.MmodControl(contextId, MIL.M_CONTEXT, MIL.M_DETAIL_LEVEL, (double)param.DetailLevel);
          MIL.MmodControl(contextId, MIL.M_CONTEXT, MIL.M_SPEED, (double)param.Speed);
          MIL.MmodControl(contextId, MIL.M_CONTEXT, MIL.M_SMOOTHNESS, param.Smoothness);

          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_NUMBER, param.FindNumber);
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_ACCEPTANCE, param.Acceptance);
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_CERTAINTY, param.Certainty);
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_ANGLE_DELTA_NEG, param.AngleTolerance.Degree);
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_ANGLE_DELTA_POS, param.AngleTolerance.Degree);
          // A scale tolerance of 0.1 gives an allowed range of 0.9 to 1.1, which GetRunParam turns
          // back into 0.1.
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_SCALE_MIN_FACTOR, 1.0 - param.ScaleTolerance);
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_SCALE_MAX_FACTOR, 1.0 + param.ScaleTolerance);
          MIL.MmodControl(contextId, MIL.M_ALL, MIL.M_POLARITY, (double)param.Polarity);

          // Writing settings drops any search region set earlier, and the context is then
          // preprocessed again, as LoadContext does after a restore.
          ClearFindRoi(contextId);
          MIL.MmodPreprocess(contextId, MIL.M_DEFAULT);
        }

        return (int)eErrorCode.ERROR_NONE;
      }
      return (int)eErrorCode.INVALID_PARAM;
    }

    /// <summary>
    /// Color images are searched on a gray copy, which is freed after the search, also when it
    /// throws. Results keep the coordinates of the input image.
    /// </summary>
    public static PatternResult Find(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi, bool isShape = false)
    {
      if (MilEnvironment.IsColorImage(image))
      {
        MIL_ID grayImageId = MilEnvironment.ConvertToGray(image);
        try
        {
          return FindInternal(contextId, resultContextId, grayImageId, findRoi, isShape);
        }
        finally
        {
          MilEnvironment.FreeImage(grayImageId);
        }
      }
      else
      {
        return FindInternal(contextId, resultContextId, image, findRoi, isShape);
      }
    }

    private static PatternResult FindInternal(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi, bool isShape)
    {
      // The timer is reset before the model check, so TactTimeInMilliSec also covers not-found and
      // failed searches.
      MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET + MIL.M_SYNCHRONOUS, MIL.M_NULL);
      PatternResult result;
      if (HasModel(contextId))
      {
        if (ROI.IsNullOrEmpty(findRoi))
        {
          // With no ROI, the whole image is searched in place, with no crop.
          MIL.MmodFind(contextId, image, resultContextId);
          result = ExtractResults(contextId, resultContextId, image.GetImageCenter(), new ROI(), isShape: isShape);
        }
        else
        {
          // The ROI that was actually searched, possibly clipped to the image, is used as the
          // offset base for results, because positions from the crop are relative to that ROI.
          // It is null when the search failed.
          ROI intersectedFindRoi = FindWithCropImage(contextId, resultContextId, image, findRoi);
          result = intersectedFindRoi == null ? GetNotFoundPatternResult() : ExtractResults(contextId, resultContextId, image.GetImageCenter(), intersectedFindRoi, isShape: isShape);
        }
      }
      else
      {
        // Without models no search runs, but the result still gets a timing below.
        result = GetNotFoundPatternResult();
      }
      
      double time = 0;
      // MappTimer reads seconds, which are converted to milliseconds for TactTimeInMilliSec.
      MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ + MIL.M_SYNCHRONOUS, ref time);
      result.TactTimeInMilliSec = MathUtil.ConvertUnitSecToMilli(time);

      return result;      
    }

    /// <summary>
    /// The ROI is clipped to the image size before cropping. If cropping or searching throws, the
    /// error is logged and null is returned, as the result buffer then holds an earlier search.
    /// </summary>
    private static ROI FindWithCropImage(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi)
    {
      MIL_ID searchImageId = MIL.M_NULL;
      // Starts as a copy of the requested ROI and is replaced by the clipped one only when the ROI
      // reaches outside the image.
      ROI validFindRoi = findRoi.Clone() as ROI;

      try
      {
        ImageSize imageSize = image.GetImageSize();
        if (ROI.IsOutsideImage(findRoi, imageSize))
        {
          validFindRoi = ROI.FitRoiToImage(findRoi, imageSize);
        }

        searchImageId = MilEnvironment.CropImage(image, validFindRoi);
        
        MIL.MmodFind(contextId, searchImageId, resultContextId);
      }
      catch (Exception ex)
      {
        _Logger.E(ex.Message, "FindWithCropImage");
        return null;
      }
      finally
      {
        // Runs on both success and failure; searchImageId is still M_NULL if cropping threw before
        // it was assigned.
        MilEnvironment.FreeImage(searchImageId);
      }

      return validFindRoi;
    }

    /// <summary>
    /// The result list is empty but not null, so callers can iterate Results directly.
    /// </summary>
    public static PatternResult GetNotFoundPatternResult()
    {
      return new PatternResult{ Status = eFoundStatus.NotFound, Results = new List<ModelFinderResult>()};
    }

    /// <summary>
    /// isShape picks the result type; Status is Found only when at least one occurrence passed the
    /// angle filter.
    /// </summary>
    private static PatternResult ExtractResults(MIL_ID contextId, MIL_ID contextResult, ImagePoint imageCenter, ROI findRoi, bool isShape)
    {
      if (isShape)
      {
        List<ShapeModelFinderResult> shapeResults = GetShapeResult(contextId, contextResult, imageCenter, findRoi);
        return new PatternResult{ Status = shapeResults.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound, Results = shapeResults };
      }
      else
      {
        List<ModelFinderResult> modResults = GetModResult(contextId, contextResult, imageCenter, findRoi);
        return new PatternResult{ Status = modResults.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound, Results = modResults };
      }
    }

    /// <summary>
    /// Builds on GetModResult and reads each kept shape's sizes from its own MIL occurrence.
    /// </summary>
    private static List<ShapeModelFinderResult> GetShapeResult(MIL_ID contextId, MIL_ID contextResult, ImagePoint imageCenter, ROI findRoi)
    {
      List<ShapeModelFinderResult> shapes = new List<ShapeModelFinderResult>();

      List<int> occurrences = new List<int>();
      // occurrences is filled in step with mods, so occurrences[i] is the MIL index of mods[i]
      // even when earlier occurrences were dropped. Example: if MIL finds 3 and occurrence 1 fails
      // the angle check, mods has 2 entries and occurrences holds 0 and 2.
      List<ModelFinderResult> mods = GetModResult(contextId, contextResult, imageCenter, findRoi, occurrences);
      ModelFinderRunParam param = GetRunParam(contextId);

      for (int i = 0; i < mods.Count; i++)
      {
        double resultWidth = 0;
        double resultHeight = 0;
        double resultRadius = 0;
        double resultInnerRadius = 0;
        double resultOuterRadius = 0;

        MIL.MmodGetResult(contextResult, occurrences[i], RESULT_WIDTH, ref resultWidth);
        MIL.MmodGetResult(contextResult, occurrences[i], RESULT_HEIGHT, ref resultHeight);
        MIL.MmodGetResult(contextResult, occurrences[i], RESULT_RADIUS, ref resultRadius);
        MIL.MmodGetResult(contextResult, occurrences[i], RESULT_INNER_RADIUS, ref resultInnerRadius);
        MIL.MmodGetResult(contextResult, occurrences[i], RESULT_OUTER_RADIUS, ref resultOuterRadius);

        // A second angle check is made here, on the normalized angle stored in each
        // ModelFinderResult.
        if (Math.Abs(mods[i].Angle.Degree) < param.AngleTolerance.Degree || 360 - mods[i].Angle.Degree < param.AngleTolerance.Degree)
        {
          shapes.Add(new ShapeModelFinderResult(mods[i].ImagePosition, mods[i].Offset, mods[i].Angle, mods[i].Score,
                                                resultWidth, resultHeight, resultRadius, resultInnerRadius, resultOuterRadius));
        }
      }

      return shapes;
    }

    /// <summary>
    /// Reads every MIL occurrence, shifts its position by the ROI origin, and keeps only those
    /// whose angle lies within the context's angle tolerance of 0 or 360 degrees.
    /// </summary>
    private static List<ModelFinderResult> GetModResult(MIL_ID contextId, MIL_ID contextResult, ImagePoint imageCenter, ROI findRoi, List<int> occurrences = null)
    {
      List<ModelFinderResult> mods = new List<ModelFinderResult>();

      MIL_INT resultNbOccurences = 0;
      MIL.MmodGetResult(contextResult, MIL.M_DEFAULT, MIL.M_NUMBER + MIL.M_TYPE_MIL_INT, ref resultNbOccurences);
      ModelFinderRunParam param = GetRunParam(contextId);

      for (int i = 0; i < resultNbOccurences; i++)
      {
        double resultPositionX = 0;
        double resultPositionY = 0;
        double resultScore = 0;
        double resultAngle = 0;

        MIL.MmodGetResult(contextResult, i, MIL.M_POSITION_X, ref resultPositionX);
        MIL.MmodGetResult(contextResult, i, MIL.M_POSITION_Y, ref resultPositionY);
        MIL.MmodGetResult(contextResult, i, MIL.M_SCORE, ref resultScore);
        MIL.MmodGetResult(contextResult, i, MIL.M_ANGLE, ref resultAngle);

        // Positions from a crop are relative to the crop, so the ROI's top-left corner is added.
        // A search of the whole image passes an empty ROI, which adds nothing.
        resultPositionX += findRoi.Left;
        resultPositionY += findRoi.Top;

        // The bounds are strict: with a tolerance of 5, an angle of 358 is kept (360 - 358 = 2)
        // and 10 is dropped; a tolerance of 0 drops every occurrence.
        if (Math.Abs(resultAngle) < param.AngleTolerance.Degree || Math.Abs(360 - resultAngle) < param.AngleTolerance.Degree)
        {
          // The offset is the shifted position minus the center of the full image, not of the
          // crop.
          mods.Add(new ModelFinderResult(new ImagePoint(resultPositionX, resultPositionY),
                                        (new ImagePoint(resultPositionX, resultPositionY) - imageCenter) as ImagePoint,
                                        Angle.NormalizeAngle(Angle.CreateWithDegree(resultAngle)),
                                        resultScore));
          occurrences?.Add(i);
        }
      }

      return mods;
    }

    /// <summary>
    /// Draws a cross, the pattern edges and a text block for each result with a positive score,
    /// then passes all drawn crosses to DrawPatternTrackings at once. Returns without drawing when
    /// the result or its list is null.
    /// </summary>
    public static void Draw(PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern, MIL_ID resultContextId, ROI roi)
    {
      if (patternResult == null || patternResult.Results == null)
      {
        return;
      }

      List<Cross> addedCrosses = new List<Cross>();

      foreach (var result in patternResult.Results)
      {
        var modResult = result as ModelFinderResult;
        if (modResult.Score > 0)
        {
          // The color depends only on the overall status and on isFixturePattern, so all crosses
          // of one PatternResult share it.
          MIL_INT resultColor = GraphicColors.GetFindResultColor(patternResult.Status, isFixturePattern);

          var cross = new Cross(modResult.ImagePosition.Clone() as ImagePoint, -result.Angle);
          addedCrosses.Add(cross);

          milCameraDisplay.SetPatternTracking(cross);
          milCameraDisplay.AddCross(cross, resultColor);
          // AddPatternEdge gets the same result buffer and ROI for every result in the loop.
          milCameraDisplay.AddPatternEdge(resultContextId, roi);

          List<string> textList = new List<string>();

          textList.Add($"I({result.ImagePosition.X:0.0}, {result.ImagePosition.Y:0.0})");
          textList.Add(result.ConvertMaterialPosition());

          textList.Add($"Angle : {result.Angle.Degree:0.00}");

          // Shape sizes are listed only for shape patterns, and each one is skipped when it is 0;
          // width and height appear only together.
          if (patternResult.PatternType == ePatternType.Shape)
          {
            var shapeResult = result as ShapeModelFinderResult;
            if (shapeResult.Width != 0 && shapeResult.Height != 0)
            {
              textList.Add($"Width : {shapeResult.Width:0.00}");
              textList.Add($"Height : {shapeResult.Height:0.00}");
            }

            if (shapeResult.Radius != 0)
            {
              textList.Add($"Radius : {shapeResult.Radius:0.00}");
            }

            if (shapeResult.InnerRadius != 0)
            {
              textList.Add($"Inner Radius : {shapeResult.InnerRadius:0.00}");
            }

            if (shapeResult.OuterRadius != 0)
            {
              textList.Add($"Outer Radius : {shapeResult.OuterRadius:0.00}");
            }
          }

          textList.Add($"Score : {modResult.Score:0.00}");
          textList.Add($"TactTime : {Math.Round(patternResult.TactTimeInMilliSec)} ms");
          textList.Add($"ID : {patternResult.PatternIndex.PatternId}_{patternResult.PatternIndex.PatternSubId}");

          milCameraDisplay.AddTextList(resultColor, new ImagePoint(modResult.ImagePosition.X, modResult.ImagePosition.Y), textList);
        }
      }

      // Called once after the loop, even when nothing was drawn, with a list that may be empty.
      milCameraDisplay.DrawPatternTrackings(addedCrosses);
    }
  }
}
