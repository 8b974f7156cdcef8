/*
 * Keeps one FovPatternAgent per subsystem in FovPatternAgentManager. Register prints the assembly
 * version, subscribes to recipe updates, then clears the manager and creates an agent for every
 * subsystem of every unit. Any exception is logged, not thrown. On a recipe update, agents whose
 * subsystems are no longer listed are deleted, and new agents are made only for new subsystems, so
 * existing agents keep their loaded patterns.
 */
using Aurora.Api;

using System;
using System.Reflection;

using VisionCommon;

namespace MilPattern
{
    public class FovPatternAgentFactory
    {
        private static Logger _logger = new Logger("PatternAgentFactory");
        private static IDisposable _EventDisposable;
        public static void Register()
        {
            try
            {
                VersionChecker.Print(Assembly.GetExecutingAssembly().GetName());
                SetObservable();
                SetPatternAgentManager();
            }
            catch (Exception ex)
            {
                _logger.FuncE(ex.Message, nameof(Register));
            }
        }

        private static void SetObservable()
        {
            // The null check stops repeated Register calls from adding more subscriptions.
            // SetPatternAgentManager still rebuilds every agent on each call.
            if (_EventDisposable == null)
            {
                _EventDisposable = VisionEventId.GetRecipeUpdateObservable().Subscribe(_ => UpdatePatternAgentManager());
            }
        }

        private static void SetPatternAgentManager()
        {
            FovPatternAgentManager.Clear();

            foreach (var unitId in VisionRecipeManager.GetUnitIds())
            {
                foreach (var subSysInfo in VisionRecipeManager.GetSubSysInfos(unitId))
                {
                    CreatePatternAgent(subSysInfo);
                }
            }
        }

        private static void UpdatePatternAgentManager()
        {
            FovPatternAgentManager.DeleteUnusedAgent(VisionRecipeManager.GetSubSysInfos());

            foreach (var unitId in VisionRecipeManager.GetUnitIds())
            {
                var subSysInfos = VisionRecipeManager.GetSubSysInfos(unitId);

                foreach (var subSysInfo in subSysInfos)
                {
                    if (FovPatternAgentManager.IsNewSubSysInfo(subSysInfo))
                    {
                        CreatePatternAgent(subSysInfo);
                    }
                }
            }
        }

        private static void CreatePatternAgent(SubSysInfo subSysInfo)
        {
            // Constructing the agent loads its patterns at once, before the manager stores it.
            FovPatternAgent patternAgent = new FovPatternAgent(subSysInfo);
            FovPatternAgentManager.SetAgent(subSysInfo, patternAgent);
        }
    }
}
