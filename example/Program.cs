// The start. Unity is the host that loads these scripts and no registry serves it, so this program
// does the host's part: it builds the level scene in code, wired as the Inspector would, and runs
// the stand-in engine's frame loop with typed lines as the keyboard, mouse, physics and game events.
// Usage: dotnet run --project example -- [HOST [PORT [ROOM]]]
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Assets.Script;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public static class Program
{
    private const string ourUsage = "usage: m | click Start|Ende|Level1|Level2 | move X Y Z | enter | spawn | die";

    public static int Main(string[] args)
    {
        // Add runs each component's Awake at once, but Start waits for the first Engine.Step, so
        // every field set here before the loop is in place when Start runs, as Inspector wiring
        // would be.
        var menu = Add<Menu>("Menu");
        // The GameObject names matter: "click NAME" finds a button by the name of the first live
        // object that has it.
        menu.btStart = Add<Button>("Start");
        menu.btEnde = Add<Button>("Ende");
        var selector = Add<LevelSelector>("LevelSelector");
        Add<Button>("Level1").onClick.AddListener(selector.SelectLevel1);
        Add<Button>("Level2").onClick.AddListener(selector.SelectLevel2);

        // The player's Collider is the argument that the "enter" command sends to the level
        // button's trigger.
        var player = AddCharacter("Player", new Vector3(0f, 0f, 0f));
        player.AddComponent<ButtonPusher>();
        var playerCollider = player.AddComponent<Collider>();
        // The child is kept only so that player.transform.Find("t-pose") can find it.
        new GameObject("t-pose").transform.SetParent(player.transform);
        var second = AddCharacter("Player2", new Vector3(-5f, 0f, -5f));
        // Only the first character is listed in the LevelManager's Players.
        Add<LevelManager>("LevelManager").Players.Add(player.GetComponent<Character>());
        Add<CharacterSwapManager>("CharacterSwapManager");
        // Swap order: player first, then Player2, which starts at (-5, 0, -5).
        Add<PlayerInitializer>("PlayerInitializer").swappables = new[] { player.GetComponent<CharacterSwap>(), second.GetComponent<CharacterSwap>() };
        Add<PlayerFinder>("PlayerFinder");

        var enemy = Add<Enemy>("Enemy");
        enemy.transform.position = new Vector3(10f, 0f, 0f);
        enemy.agent = enemy.gameObject.AddComponent<NavMeshAgent>();
        // At 0.05 s of game time per frame, 3 seconds come to 60 frames.
        enemy.autoExplodeAfter = 3f;
        enemy.autoExplodeFeedbacks = Add<MMFeedbacks>("Explode");

        var levelButton = Add<LevelButton>("LevelButton");
        levelButton.blockade = Add<Blockade>("Blockade");
        levelButton.pushFeedbacks = Add<MMFeedbacks>("Push");

        var spawner = Add<PoisonSpawner>("PoisonSpawner");
        spawner.poisonPrefab = new GameObject("Poison");
        spawner.poisonPrefab.AddComponent<Rigidbody>();

        var hub = Add<GamingHubClient>("GamingHubClient");
        hub.Host = args.Length > 0 ? args[0] : "127.0.0.1";
        hub.Port = args.Length > 1 ? int.Parse(args[1]) : 5000;
        hub.Room = args.Length > 2 ? args[2] : "A";

        var lines = new BlockingCollection<string>();
        // ReadLine blocks, so a background thread reads the console, and waiting for input never
        // holds up the frame loop or keeps the process alive at exit.
        new Thread(() =>
        {
            for (string line; (line = System.Console.ReadLine()) != null;)
            {
                lines.Add(line);
            }
            // When input ends, IsCompleted turns true once the queued lines are taken, which ends
            // the loop below.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!Engine.HasQuit && !lines.IsCompleted)
        {
            var keys = new KeyCode[0];
            // TryTake does not wait, so frames keep running without input, and a frame handles at
            // most one line.
            if (lines.TryTake(out var typed))
            {
                var words = typed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                // Only a two-word line "click NAME" can give a button. An unknown name gives null
                // and falls through to the usage line.
                var button = words.Length == 2 && words[0] == "click" ? GameObject.Find(words[1])?.GetComponent<Button>() : null;
                if (typed == "m")
                {
                    // Input.GetKeyUp reports M only during the Step of this one frame, because
                    // keys is reset to empty on the next pass.
                    keys = new[] { KeyCode.M };
                }
                else if (button != null)
                {
                    button.onClick.Invoke();
                }
                else if (words.Length == 4 && words[0] == "move" && float.TryParse(words[1], out var x) && float.TryParse(words[2], out var y) && float.TryParse(words[3], out var z))
                {
                    player.transform.position = new Vector3(x, y, z);
                }
                else if (typed == "enter")
                {
                    // This stands in for physics: OnTriggerEnter is called on each component of
                    // the button's object that has one.
                    levelButton.gameObject.SendMessage("OnTriggerEnter", playerCollider);
                }
                else if (typed == "spawn")
                {
                    spawner.SpawnPoison();
                }
                else if (typed == "die")
                {
                    enemy.Die();
                }
                else
                {
                    System.Console.WriteLine(ourUsage);
                }
            }
            // The 0.05 s step together with the 50 ms sleep keeps game time near wall time, at
            // about twenty frames a second.
            Engine.Step(0.05f, keys);
            Thread.Sleep(50);
        }

        foreach (var gameObject in Engine.Objects.ToList())
        {
            // Destroy only marks each object. The Step after the loop removes the objects and
            // calls their OnDestroy. RunUntil then waits up to 5 seconds for any Tasks those calls
            // returned.
            Object.Destroy(gameObject);
        }
        Engine.Step(0.05f);
        Engine.RunUntil(() => !Engine.Busy, 5.0);
        return 0;
    }

    private static T Add<T>(string name) where T : Component, new()
    {
        return new GameObject(name).AddComponent<T>();
    }

    private static GameObject AddCharacter(string name, Vector3 position)
    {
        // Character and CharacterSwap go on the same object, so GetComponent on the returned
        // object finds both.
        var character = Add<Character>(name);
        character.transform.position = position;
        character.gameObject.AddComponent<CharacterSwap>();
        return character.gameObject;
    }
}
