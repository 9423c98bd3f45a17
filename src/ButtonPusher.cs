using UnityEngine;

/// <summary>
/// Marker only; LevelButton reacts to colliders that carry this component.
/// </summary>
public class ButtonPusher : MonoBehaviour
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
