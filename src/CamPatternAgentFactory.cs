/*
 * Keeps CamPatternAgentManager holding one CamPatternAgent for each camera id in the current
 * recipe. Register builds the agents and subscribes to recipe updates. Each update drops agents
 * for cameras no longer listed and creates agents only for new ids, so existing agents keep their
 * loaded patterns. Exceptions raised during Register are logged, not rethrown.
 */
using System;
using System.Reactive.Linq;
using Aurora.Api;
using VisionCommon;

namespace MilPattern
{
    /// <summary>
    /// PatternAgent 관리를 위한 factory
    /// </summary>
    public class CamPatternAgentFactory
    {
        static Logger _logger = new Logger("CamPatternAgentFactory");
        /// <summary>
        /// Non-null once subscribed, so repeated Register calls do not add a second subscription.
        /// </summary>
        static IDisposable _EventDisposable;

        public static void Register()
        {
            try
            {
                // Subscribing comes first. An exception there skips building the agents, while an
                // exception during the build leaves the subscription in place.
                SetObservable();
                SetPatternAgentManager();

            }
            catch (Exception e)
            {
                _logger.FuncE(e.Message, nameof(Register));
            }
        }

        private static void SetObservable()
        {
            if (_EventDisposable == null)
            {
                var observable = VisionEventId.GetRecipeUpdateObservable();
                _EventDisposable = observable.Subscribe(_ => UpdatePatternAgentManager());
            }
        }

        /// <summary>
        /// CamPatternAgentManager 초기화
        /// </summary>
        private static void SetPatternAgentManager()
        {
            // Clearing first means every call rebuilds all agents, and with them reloads all
            // patterns.
            CamPatternAgentManager.Clear();

            var camIds = VisionRecipeManager.GetCamIds();
            foreach (var camId in camIds)
            {
                CreatePatternAgent(camId);
            }
        }

        /// <summary>
        /// 레시피 정보 변경(ex. Cam 추가)에 따른 CamPatternAgentManager 업데이트
        /// </summary>
        private static void UpdatePatternAgentManager()
        {
            var camIds = VisionRecipeManager.GetCamIds();

            //미사용된 agent 제거
            CamPatternAgentManager.DeleteUnusedAgent(camIds);
            foreach (var camId in camIds)
            {
                if (CamPatternAgentManager.IsNewCamId(camId))
                {
                    //새로생긴 agent 생성
                    CreatePatternAgent(camId);
                }
            }
        }

        /// <summary>
        /// Construction loads the camera's patterns before the agent is registered with the
        /// manager.
        /// </summary>
        private static void CreatePatternAgent(eCamId camId)
        {
            var agent = new CamPatternAgent(camId);
            CamPatternAgentManager.SetAgent(camId, agent);
        }
    }
}
