using UnityEngine;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// Placeholder component with no behaviour.
    /// </summary>
    public class LobbyManager : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            
        }

        // Update is called once per frame
        void Update()
        {
            
        }
    }
}
