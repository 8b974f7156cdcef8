// Stand-in for the machine's own pattern manager (EquipAdapter.Instance.MachinePatternManager): this machine has no pattern types of its own.
using VisionCommon;

namespace MilPattern.Host
{
    public class MachinePatternManager : IMachinePatternManager
    {
        public IPatternFinder GetPattern(PatternInfo patternInfo)
        {
            return null;
        }
    }
}
