using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// diese Klasse ist ein Monobehavior
public class Menu : MonoBehaviour
{ 
  
    public Button btStart; // wenn man hier auf public setzt, sieht man referenz unten im Editor
    public Button btEnde; 

    // Start is called before the first frame update
    void Start()
    {
        // Both buttons must be assigned in the Inspector before Start runs.
        btStart.onClick.AddListener(ClickBtStart); // diese fügt Subscriber hinzu
        btEnde.onClick.AddListener(ClickBtEnde);
    }
    
    

    public void ClickBtStart()
    {
        SceneManager.LoadScene("Level2");
    }

    public void ClickBtEnde()
    {
        // Quit does nothing in the editor; only a built player closes.
        Application.Quit();
    }
}
