using System.Collections.Generic;
using UnityEngine;


using UnityEngine.Events;

using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// This is a base class for all ToolInitializer Components that are initliazing Tools. The functionality is based on a registration principle, First any tool is registering to the InteractionSetupInitialzer. Then the ToolInitlizer gets called for all ToolInitlizers with the same name tag for each client in order that the user can pick the corresponding tool. There can be bascially no logic in the Initialzer besides Device type differention. This is done so that any setup is done locally on the client side.
    /// </summary>
    public class ToolInitializerBaseClass : MonoBehaviour
    {
        public List<ApplicationManager.SessionState> supportedSessionStatesList = new();

        private bool initializedFlag = false;
        public virtual void OnEnable()
        {
            // The flag prevents double registration when the component is disabled and enabled
            // again.
            if (!initializedFlag)
            {
                foreach (ApplicationManager.SessionState sessionState  in supportedSessionStatesList)
                    InteractionSetupInitializer.instance.RegisterTool(GetType().Name, InitTool, sessionState);
                initializedFlag = true;
            }
        }

        public virtual void InitTool(GameObject go, ViewingSetup viewingSetup)
        {
        }
    }
}
