using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Chases the nearest character from the CharacterSwapManager and can start one delayed
/// self-explosion.
/// </summary>
public class Enemy : MonoBehaviour
{
    protected bool spottedPlayer;

    public NavMeshAgent agent;

    /// <summary>
    /// Seconds until self-explosion; zero or negative turns the delayed explosion off.
    /// </summary>
    public float autoExplodeAfter = -1f;
    
    public MMFeedbacks autoExplodeFeedbacks; // Referenz zu MM Feedback Explode

    /// <summary>
    /// The chase only starts inside this range; outside it the agent keeps its last state.
    /// </summary>
    public float minDistance = 20f;

    public bool chasePlayer = true; // Enemy jagt etwas, in diesem Fall soll der Enemy den Spieler jagen

    private GameObject player; //ist GameObject, um z.B. zusätzliche Komponenten auszulesen. Wenn man z.B. 'Transform' als Typ auswählt, erlaubt das nur Zugriff = > transform.position

    private CharacterSwapManager charSwapManager; // Referenz auf den CharacterSwapManager

    // Start is called before the first frame update
    void Start()
    {
        charSwapManager = FindObjectOfType<CharacterSwapManager>(); // holt sich die Instanz des CharacterSwapManager in der Szene
    }
    protected void FindClosestPlayer()
    {
        // Characters farther than this are never chosen, and the previous target stays set.
        float minDist = 1000000f;

        foreach (var player in charSwapManager._characterSwapList) // nimmt Position aller Spieler, die sich im charSwapManager befinden
        {
            var distVec = transform.position - player.transform.position;
            float distToPlayer = distVec.magnitude; // berechnet wie weit Spieler vom Gegner entfernt ist

            if (distToPlayer < minDist) //ist Distanz zum aktuellen Spieler näher, als distanz zum letzten Spieler
            {
                minDist = distToPlayer; //dann wird die aktuelle Distanz die kürzesteste Distanz
                this.player = player.gameObject; //aktueller Spieler mit niedrigerer Distanz wird gemerkt
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (chasePlayer) // wenn Gegner den Spieler jagen soll
        {
            FindClosestPlayer();

            if (player != null)
            {
                var distVec = transform.position - player.transform.position;
                var distToPlayer = distVec.magnitude;

                if (distToPlayer < minDistance) // wenn Spieler näher ist als minDistanz soll Explosionsfeedback spielen
                {
                    // spottedPlayer is never reset, so the coroutine starts at most once per
                    // enemy.
                    if (!spottedPlayer && autoExplodeAfter > 0f) // nur beim ersten Entdecken, falls Selbstexplosion aktiv
                    {
                        StartCoroutine(ExplodeDelayed()); // Corroutine

                    }
                    spottedPlayer = true;
                    // Within 2 units the agent stops instead of pressing into the character.
                    if (distToPlayer > 2f)
                    {
                        agent.isStopped = false; //NavMeshAgent fährt weiter
                        MoveTo(player.transform.position); //Gegner zur player Position
                    }
                    else
                    {
                        agent.isStopped = true; //hält am Punkt an
                    }
                }
            }
        }
    }
    IEnumerator ExplodeDelayed()
    {
        // The wait is not cancelled if the character later leaves range.
        yield return new WaitForSeconds(autoExplodeAfter); // selbstexplodieren eines Gegner nach Sekunden
        // Nothing plays when no feedbacks are assigned.
        autoExplodeFeedbacks?.PlayFeedbacks();
        
    }
    
    
    public void MoveTo(Vector3 position)
    {
        agent.SetDestination(position);
    }

    public void Die()
    {
        Destroy(gameObject); //obejct, auf demdas Skript liegt wird gelöscht
    }
}
