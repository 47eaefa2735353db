// Stand-in for the Unity engine: the event system's namespace, which Scene_Control imports.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
    }
}
