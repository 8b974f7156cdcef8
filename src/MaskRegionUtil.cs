/*
 * Splits an image into a grid of cells described by layout strings such as "2 x 3" (rows by
 * columns) and fills one chosen cell, either in a mask image or, with a given colour, in a display
 * overlay. A cell is named either by row and column or by a row-major 1-D index, which is split
 * with modulo and division. GetMaskRectangle computes the cell bounds and gives the last row and
 * column any pixels left over by integer division.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Drawing;

using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

using Aurora.Api.DataType;

namespace MilPattern
{
    public static class MaskRegionUtil
    {
        public static List<string> GetMaskLayout()
        {
            return new List<string> { "1 x 2", "1 x 3", "2 x 1", "2 x 2", "2 x 3", "3 x 1", "3 x 2", "3 x 3" };
        }


        public static int GetRegionCount(string maskLayout)
        {
            return GetMaskLayoutRowCount(maskLayout) * GetMaskLayoutColCount(maskLayout);
        }

        public static int GetMaskLayoutRowCount(string maskLayout)
        {
            // Parsing depends on the fixed format: the row count is the first character and the
            // column count is the fifth, so only single-digit counts read correctly.
            return Convert.ToInt32(maskLayout.Substring(0, 1));
        }

        public static int GetMaskLayoutColCount(string maskLayout)
        {
            return Convert.ToInt32(maskLayout.Substring(4, 1));
        }

        public static List<string> GetMaskLayoutForSubPatternWithMask()
        {
            List<string> maskLayouts = GetMaskLayout();
            // Keeps the layouts with fewer than five cells: 1 x 2, 1 x 3, 2 x 1, 2 x 2 and 3 x 1.
            return maskLayouts.Where(layout => GetRegionCount(layout) < 5).ToList();
        }

        public static void SetMaskToImage(MIL_ID maskImage, int rowCount, int colCount, int index1d)
        {
            int colIndex = GetColIndexFromIndex1d(index1d, colCount);
            int rowIndex = GetRowIndexFromIndex1d(index1d, colIndex, colCount);

            SetMaskToImage(maskImage, rowCount, colCount, rowIndex, colIndex);
        }

        public static void SetMaskToImage(MIL_ID maskImage, int rowCount, int colCount, int rowIndex, int colIndex)
        {
            ImageSize imageSize = MilEnvironment.GetImageSize(maskImage);
            Rectangle maskRect = GetMaskRectangle(imageSize.Width, imageSize.Height, rowCount, colCount, rowIndex, colIndex);

            // MgraRectFill takes corner coordinates. Right and Bottom of the rectangle are the
            // last pixels inside the cell, because its size was reduced by one.
            MIL.MgraRectFill(MIL.M_DEFAULT, maskImage, maskRect.Left, maskRect.Top, maskRect.Right, maskRect.Bottom);
        }

        public static void SetMaskToOverlay(MIL_ID graphicContext, MIL_ID overlayId, MIL_ID color, int rowCount, int colCount, int index1d)
        {
            ImageSize imageSize = MilEnvironment.GetImageSize(overlayId);
            Rectangle maskRect = GetMaskRectangle(imageSize.Width, imageSize.Height, rowCount, colCount, index1d);

            // The colour is set on the supplied graphics context before the fill uses that same
            // context.
            MIL.MgraColor(graphicContext, color);
            MIL.MgraRectFill(graphicContext, overlayId, maskRect.Left, maskRect.Top, maskRect.Right, maskRect.Bottom);
        }

        public static Rectangle GetMaskRectangle(int imageWidth, int imageHeight, int rowCount, int colCount, int index1d)
        {
            int colIndex = GetColIndexFromIndex1d(index1d, colCount);
            int rowIndex = GetRowIndexFromIndex1d(index1d, colIndex, colCount);

            return GetMaskRectangle(imageWidth, imageHeight, rowCount, colCount, rowIndex, colIndex);
        }

        public static Rectangle GetMaskRectangle(int imageWidth, int imageHeight, int rowCount, int colCount, int rowIndex, int colIndex)
        {
            // Example: a 100 x 50 image, a 2 x 3 layout and index1d 5 give colIndex 2, rowIndex 1,
            // base cell 33 x 25, top 25 and left 66. Because this is the last column and the last
            // row, the cell widens to 34 x 25 and the result is Rectangle(66, 25, 33, 24), with
            // Right 99 and Bottom 49.
            int cellWidth = imageWidth / colCount;
            int cellHeight = imageHeight / rowCount;
            int top = cellHeight * rowIndex;
            int left = cellWidth * colIndex;

            if (colIndex == colCount - 1)
            {
                cellWidth = imageWidth - left;
            }

            if (rowIndex == rowCount - 1)
            {
                cellHeight = imageHeight - top;
            }

            // Rectangle(x, y, width, height)                   
            return new Rectangle(left, top, cellWidth - 1, cellHeight - 1);
        }

        private static int GetRowIndexFromIndex1d(int index1d, int colIndex, int colCount)
        {
            // For non-negative indices, subtracting colIndex first gives the same quotient as
            // plain integer division. For example, index 5 with 3 columns gives (5 - 2) / 3 = 1.
            return ((index1d - colIndex) / colCount);
        }

        private static int GetColIndexFromIndex1d(int index1d, int colCount)
        {
            return (index1d % colCount);
        }


    }

}
