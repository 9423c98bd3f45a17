using MoreMountains.TopDownEngine;
using UnityEngine;

public class PlayerFinder : MonoBehaviour
{
    private LevelManager lvlMgr; // private sieht man im Unity-Editor nicht, daher wird die Zuordnung in Start geholt
    // Start is called before the first frame update
    void Start()
    {
        lvlMgr = FindObjectOfType<LevelManager>(); // FIND Objekte im Level, hier wird Instanz des Levelmanagers in der Szene wird geholt
    }
    public GameObject GetPlayer() //Methode, die Player zurückgibt (daher auch Gameobject)
    {
        // Always the first entry of Players, even when several characters exist.
        return lvlMgr.Players[0].gameObject; // bekomme den Spieler
        
       
        
    }
    // Update is called once per frame
    void Update()
    {
        var player = GetPlayer(); // holt das GameObject des Spielers
        // GetPlayer needs lvlMgr, so this must not run before Start has set it.
        if (player != null)
        {
            var distVec = transform.position - player.transform.position;
            // Logs every frame while a player is found.
            Debug.Log("Distanz zum Spieler: " + distVec.magnitude);
        }
    }
}
