using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// This class is used to initialize the interaction setup of the local user.
    /// It registers tools and initializes them with the viewing setup.
    /// </summary>
    public class InteractionSetupInitializer : MonoBehaviour
    {
        public static InteractionSetupInitializer instance { get; private set; }

        /// <summary>
        /// The navigation dictionaries are declared but not read or written by the methods shown.
        /// </summary>
        private Dictionary<string, NavigationLibraryEntry> navigationLibraryPreparationStateDict = new Dictionary<string, NavigationLibraryEntry>();
        private Dictionary<string, NavigationLibraryEntry> navigationLibrarySceneStateDict = new Dictionary<string, NavigationLibraryEntry>();
        private Dictionary<string, ToolLibraryEntry> toolLibraryPreparationStateDict = new Dictionary<string, ToolLibraryEntry>();
        private Dictionary<string, ToolLibraryEntry> toolLibrarySceneStateDict = new Dictionary<string, ToolLibraryEntry>();


        /// <summary>
        /// Rebuilt on each InitToolSetup call, keyed by the GameObject that carries the tools.
        /// </summary>
        private Dictionary<GameObject, ToolController> toolControllersDict = new Dictionary<GameObject, ToolController>();


        /// <summary>
        /// This struct is used to store tool initialization functions and their corresponding names.
        /// </summary>
        public struct ToolLibraryEntry
        {
            public string name;
            public Action<GameObject, ViewingSetup> initFunc;

            public ToolLibraryEntry(string name, Action<GameObject, ViewingSetup> initFunc)
            {
                this.name = name;
                this.initFunc = initFunc;
            }
        }

        /// <summary>
        /// This struct is used to store navigation initialization functions and their corresponding names.
        /// </summary>
        public struct NavigationLibraryEntry
        {
            public string name;
            public Action<GameObject, ViewingSetup> initFunc;

            public NavigationLibraryEntry(string name, Action<GameObject, ViewingSetup> initFunc)
            {
                this.name = name;
                this.initFunc = initFunc;
            }
        }


        /// <summary>
        /// This is a struct, but its list is a reference, so copies returned by GetToolController
        /// share the same tool list.
        /// </summary>
        public struct ToolController
        {
            public GameObject owner;
            public List<ToolBaseClass> tools;
            
            public ToolController(GameObject owner)
            {
                this.owner = owner;
                this.tools = new List<ToolBaseClass>();
            }

            public void RegisterTool(ToolBaseClass tool)
            {
                // Duplicate registrations of the same tool are ignored.
                if (!tools.Contains(tool))
                {
                    tools.Add(tool);
                }
            }
        }


        private void OnEnable()
        {
            if (instance != null && instance != this)
            {
                // Only the duplicate component is destroyed; its GameObject stays.
                Destroy(this);
            }
            else
            {
                instance = this;
            }
        }

        /// <summary>
        /// Registers a tool in the tool library based on its scope.
        /// Tools during the preparation state are registered in the toolLibraryPreparationStateDict.
        /// Tools during the scene state are registered in the toolLibrarySceneStateDict.
        /// </summary>
        /// <param name="name">Name of the tool.</param>
        /// <param name="initFunc">Initialization function of the tool.</param>
        /// <param name="sessionState">Scope of the tool.</param>
        public void RegisterTool(string name, Action<GameObject, ViewingSetup> initFunc, ApplicationManager.SessionState sessionState)
        {
            // INIT and LOBBY share one library, so a tool registered for either runs in both
            // states.
            if (ApplicationManager.SessionState.INIT == sessionState || ApplicationManager.SessionState.LOBBY == sessionState)
            {
                // The first registration under a name wins; later ones with the same name are
                // silently dropped.
                if (!toolLibraryPreparationStateDict.ContainsKey(name))
                {
                    toolLibraryPreparationStateDict.Add(name, new ToolLibraryEntry(name, initFunc));
                }
            }
            else if (ApplicationManager.SessionState.SCENE == sessionState) {
                if (!toolLibrarySceneStateDict.ContainsKey(name))
                {
                    toolLibrarySceneStateDict.Add(name, new ToolLibraryEntry(name, initFunc));
                }
            }
        }


        /// <summary>
        /// Initializes the tool setup of the local user.
        /// For each interaction origin, the tools are initialized with the viewing setup.
        /// The tools are initialized based on their scope.
        /// Tools during the preparation state are initialized in the INIT and LOBBY states.
        /// Tools during the scene state are initialized in the SCENE state.
        /// </summary>
        /// <param name="viewingSetup">Viewing setup of the local user.</param>
        /// <param name="sessionState">Session state of the application.</param>
        public void InitToolSetup(ViewingSetup viewingSetup, ApplicationManager.SessionState sessionState)
        {
            // A null viewing setup leaves the existing controllers untouched.
            if (viewingSetup == null)
            {
                return;
            }

            // Clearing first drops tools registered in an earlier session state, so only tools
            // initialized from here on are listed.
            toolControllersDict.Clear();

            // Every init function runs once per interaction origin, e.g. 2 origins and 3 tools
            // give 6 calls.
            foreach (GameObject interactionOrigin in viewingSetup.interactionOriginList)
            {

                if (ApplicationManager.SessionState.INIT == sessionState || ApplicationManager.SessionState.LOBBY == sessionState)
                {
                    foreach (KeyValuePair<string, ToolLibraryEntry> entry in toolLibraryPreparationStateDict)
                    {
                        entry.Value.initFunc.Invoke(interactionOrigin, viewingSetup);
                        InfoDisplayManager.instance.Log(string.Format("Init <{0}>", entry.Key));
                    }
                }
                else if (sessionState == ApplicationManager.SessionState.SCENE)
                {
                    foreach (KeyValuePair<string, ToolLibraryEntry> entry in toolLibrarySceneStateDict)
                    {
                        entry.Value.initFunc.Invoke(interactionOrigin, viewingSetup);
                        InfoDisplayManager.instance.Log(string.Format("Init <{0}>", entry.Key));
                    }
                }

            }
        }


        /// <summary>
        /// Registers an initialized tool under its owner.
        /// </summary>
        /// <param name="tool">Tool to be registered.</param>
        public void RegisterInitilizedTool(ToolBaseClass tool)
        {
            // Uses the tool's own GameObject as owner, so tools must sit on the interaction origin
            // to be grouped with it.
            ToolController toolController = GetToolController(tool.gameObject);
            toolController.RegisterTool(tool);
        }


        public ToolController GetToolController(GameObject owner)
        {
            // Unknown owners get a new empty controller, so lookups never return null.
            if (toolControllersDict.ContainsKey(owner))
            {
                return toolControllersDict[owner];
            }
            else
            {
                ToolController toolController = new ToolController(owner);
                toolControllersDict.Add(owner, toolController);
                return toolController;
            }
        }


        /// <summary>
        /// Returns the initilzed tools of a specific owner.
        /// </summary>
        /// <param name="owner">Owner of the tools.</param>
        /// <returns>List of tools of the owner.</returns>
        public List<ToolBaseClass> GetInitializedTools(GameObject owner)
        {
            // For an owner with no tools this returns an empty list and also adds that owner to
            // the dictionary.
            return GetToolController(owner).tools;
        }
    }
}
