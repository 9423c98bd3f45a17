using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Removes the linked blockade the first time a ButtonPusher enters the trigger.
/// </summary>
public class LevelButton : MonoBehaviour
{
    public Blockade blockade;
    public MMFeedbacks pushFeedbacks; // hier wird Referenzvariable von Type MM Feedback deklariert
    bool pushed;
    
    // Start is called before the first frame update
    void Start()
    {
        
    }
    void OnTriggerEnter(Collider other)
    {
        if (!pushed && other.GetComponent<ButtonPusher>() != null)
        {
            Destroy(blockade.gameObject);
            // Blocks a second entry, which would try to destroy the blockade again.
            pushed = true;
            pushFeedbacks?.PlayFeedbacks(); //Fragezeichen: nur abspielen, wenn es ein Objekt gibt
            
        }
        
        
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
