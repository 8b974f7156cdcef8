/*
 * Holds two pattern ids for a line-width run, both -1 by default. Clone copies both into a new
 * instance.
 */
using System;

namespace MilPattern
{
    public class LineWidthRunParam : VisionCommon.IRunParam, ICloneable
    {
        

        public int PatternId1 { get; set; } = -1;
        public int PatternId2 { get; set; } = -1;

        public object Clone()
        {
            return new LineWidthRunParam()
            {
                PatternId1 = this.PatternId1,
                PatternId2 = this.PatternId2,
            };
        }
    }
}
