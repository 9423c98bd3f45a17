using UnityEngine;

/// <summary>
/// Marker component; LevelButton destroys this GameObject when it is pushed.
/// </summary>
public class Blockade : MonoBehaviour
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
