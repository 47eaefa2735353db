using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

/// <summary>
/// Loads scenes by name in response to UI events.
/// </summary>
public class Scene_Control : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void swipescenes(string name)
    {
        // Single-mode load: the current scene and this component are unloaded.
        SceneManager.LoadScene(name);
    }
}
