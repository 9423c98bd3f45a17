using UnityEngine;
using UnityEngine.SceneManagement;

// ReSharper disable once CheckNamespace
public class LevelSelector : MonoBehaviour
{
    //hier soll SceneManagement Level laden
    public void SelectLevel1()
    {
        // Scene names must match scenes added to the build settings, or loading fails.
        SceneManager.LoadScene("Level3");
    }

    public void SelectLevel2()
    {
        SceneManager.LoadScene("LevelX3");
    }

    // Start is called before the first frame update
    void Start()
    {
        
        
    }
    

    // Update is called once per frame
    void Update()
    {
        
        
        
    }
}
