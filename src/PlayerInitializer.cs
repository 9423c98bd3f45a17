using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MoreMountains.TopDownEngine;

public class PlayerInitializer : MonoBehaviour
{
    public CharacterSwap[] swappables;

    IEnumerator Init()
    {
        // Defers resets and swap a quarter second past Start.
        yield return new WaitForSeconds(0.25f);
        foreach (var swappable in swappables)
        {
            swappable.ResetCharacterSwap();
        }
        
        // Runs only after every swappable is reset, so the swap starts from default forms.
        FindObjectOfType<CharacterSwapManager>().SwapCharacter();
    }
    
    // Start is called before the first frame update
    void Start()
    {
        StartCoroutine(Init());
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
