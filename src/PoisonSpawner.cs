using UnityEngine;

public class PoisonSpawner : MonoBehaviour
{
    public int poisonCount = 5;

    public float radius = 5f;
    public GameObject poisonPrefab; //wird eine Referenz für die Poison Prefabs

    // Start is called before the first frame update
    void Start()
    {
        
    }

    /// <summary>
    /// Spawns poisonCount pickups at this object's position, each pushed in a random upward
    /// direction.
    /// </summary>
    public void SpawnPoison()

    {

        for (int i = 0; i < poisonCount; i++)
        {
            var poison = GameObject.Instantiate(poisonPrefab); //hier wird das GameObject instanziiert
            poison.transform.position = transform.position; // gibt neue instanz das jetzige Kiste einspawned
            var rb = poison.GetComponent<Rigidbody>();

            Vector3 vec = Random.insideUnitSphere;
            // Setting y to 1 before normalising keeps every throw upward: (0.5, -0.3, 0) becomes
            // about (0.45, 0.89, 0).
            vec.y = 1f;
            vec.Normalize();
            // The prefab needs a Rigidbody; radius is force strength, not distance.
            rb.AddForce(vec * radius); // Vector3 * radius
        
        }
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
  
}
