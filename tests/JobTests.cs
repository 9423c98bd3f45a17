/*
 * Tests game scripts by building named GameObjects in code, assigning their fields by hand,
 * advancing frames with Engine.Step and then checking Engine.Log, Engine.HasQuit and what
 * GameObject.Find still returns. Every test starts from a freshly reset Engine, and the assembly
 * attribute turns off parallel test runs because all tests share Engine's static state. Timings
 * are traced by adding up the step lengths.
 */
using System;
using System.Globalization;
using System.Linq;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The scripts in scenes wired as the Inspector would, on the stand-in's frame loop.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one and clears
    /// objects and log lines left by earlier tests.
    /// </summary>
    public JobTests()
    {
        Engine.Reset();
    }

    /// <summary>
    /// The name matters: log lines and GameObject.Find identify objects by it.
    /// </summary>
    internal static T Add<T>(string name) where T : Component, new()
    {
        return new GameObject(name).AddComponent<T>();
    }

    [Fact]
    public void Menu_start_loads_Level2_and_ende_quits()
    {
        var menu = Add<Menu>("Menu");
        menu.btStart = Add<Button>("Start");
        menu.btEnde = Add<Button>("Ende");
        // A frame runs before the clicks, so any listener the menu sets up on its first frame is
        // in place.
        Engine.Step(0.05f);
        menu.btStart.onClick.Invoke();
        Assert.Equal(new[] { "load scene Level2" }, Engine.Log);
        Assert.False(Engine.HasQuit);
        menu.btEnde.onClick.Invoke();
        Assert.True(Engine.HasQuit);
    }

    [Fact]
    public void LevelSelector_loads_Level3_and_LevelX3()
    {
        var selector = Add<LevelSelector>("LevelSelector");
        selector.SelectLevel1();
        selector.SelectLevel2();
        Assert.Equal(new[] { "load scene Level3", "load scene LevelX3" }, Engine.Log);
    }

    [Fact]
    public void LevelButton_first_pusher_destroys_blockade_and_plays_feedbacks_once()
    {
        var button = Add<LevelButton>("LevelButton");
        button.blockade = Add<Blockade>("Blockade");
        button.pushFeedbacks = Add<MMFeedbacks>("Push");
        // A collider with no ButtonPusher beside it must not open the blockade.
        button.gameObject.SendMessage("OnTriggerEnter", Add<Collider>("Stranger"));
        Engine.Step(0.05f);
        Assert.NotNull(GameObject.Find("Blockade"));
        // The collider sits on the same GameObject as the ButtonPusher.
        var pusher = Add<ButtonPusher>("Pusher").gameObject.AddComponent<Collider>();
        button.gameObject.SendMessage("OnTriggerEnter", pusher);
        // A second entry by the same pusher must add nothing, so the log holds exactly one destroy
        // and one feedbacks line.
        button.gameObject.SendMessage("OnTriggerEnter", pusher);
        Engine.Step(0.05f);
        Assert.Null(GameObject.Find("Blockade"));
        Assert.Equal(new[] { "destroy Blockade", "feedbacks Push played" }, Engine.Log);
    }

    /// <summary>
    /// Each position gets a CharacterSwap named "Character". The enemy stays at the origin, so
    /// distances are measured from there.
    /// </summary>
    private static Enemy AddEnemy(params Vector3[] characters)
    {
        foreach (var position in characters)
        {
            Add<CharacterSwap>("Character").transform.position = position;
        }
        Add<CharacterSwapManager>("CharacterSwapManager");
        var enemy = Add<Enemy>("Enemy");
        enemy.agent = enemy.gameObject.AddComponent<NavMeshAgent>();
        enemy.autoExplodeFeedbacks = Add<MMFeedbacks>("Explode");
        return enemy;
    }

    [Fact]
    public void Enemy_drives_its_agent_to_the_nearest_character()
    {
        // From the origin the characters are 12 and 6 away, so the nearer one at z = 6 becomes the
        // destination, although it is added second.
        var enemy = AddEnemy(new Vector3(0f, 0f, 12f), new Vector3(0f, 0f, 6f));
        // Stopping the agent first shows that the enemy itself clears isStopped when it sets a
        // destination.
        enemy.agent.isStopped = true;
        Engine.Step(0.05f);
        Assert.Equal(new[] { "Enemy destination (0.00, 0.00, 6.00)" }, Engine.Log);
        Assert.False(enemy.agent.isStopped);
    }

    [Fact]
    public void Enemy_keeps_still_out_of_range_stops_close_and_explodes_only_with_positive_delay()
    {
        // At 30 units away nothing is logged, so no destination is set.
        var enemy = AddEnemy(new Vector3(0f, 0f, 30f));
        enemy.autoExplodeAfter = 0f;
        Engine.Step(0.05f);
        Assert.Empty(Engine.Log);
        // At 1.5 units the agent stops, and with a zero delay no explosion is logged.
        UnityEngine.Object.FindObjectOfType<CharacterSwap>().transform.position = new Vector3(0f, 0f, 1.5f);
        Engine.Step(0.05f);
        Assert.True(enemy.agent.isStopped);
        Assert.Empty(Engine.Log);
    }

    [Fact]
    public void Enemy_explodes_once_after_the_delay_and_dies()
    {
        var enemy = AddEnemy(new Vector3(0f, 0f, 6f));
        enemy.autoExplodeAfter = 0.2f;
        // After 0.05 + 0.1 = 0.15 s the 0.2 s delay has not run out.
        Engine.Step(0.05f);
        Engine.Step(0.1f);
        Assert.DoesNotContain("feedbacks Explode played", Engine.Log);
        for (int i = 0; i < 10; i++)
        {
            Engine.Step(0.05f);
        }
        // The ten further steps bring the total to 0.65 s, well past the delay, yet the explosion
        // is logged exactly once.
        Assert.Single(Engine.Log, "feedbacks Explode played");
        enemy.Die();
        Engine.Step(0.05f);
        Assert.Null(GameObject.Find("Enemy"));
    }

    [Fact]
    public void PlayerFinder_logs_the_distance_to_the_first_player_every_frame()
    {
        var player = Add<Character>("Player");
        // From the PlayerFinder at the origin, the 3-4-5 triangle gives a distance of 5, and one
        // line is logged on each frame.
        player.transform.position = new Vector3(3f, 4f, 0f);
        Add<LevelManager>("LevelManager").Players.Add(player);
        Add<PlayerFinder>("PlayerFinder");
        Engine.Step(0.05f);
        Engine.Step(0.05f);
        Assert.Equal(new[] { "Distanz zum Spieler: 5", "Distanz zum Spieler: 5" }, Engine.Log);
    }

    [Fact]
    public void PlayerInitializer_resets_swappables_then_swaps_after_a_quarter_second()
    {
        var first = Add<CharacterSwap>("First");
        var second = Add<CharacterSwap>("Second");
        Add<CharacterSwapManager>("CharacterSwapManager");
        Add<PlayerInitializer>("PlayerInitializer").swappables = new[] { first, second };
        Engine.Step(0.05f);
        // After 0.05 + 0.2 = 0.25 s nothing has happened. The next step reaches 0.35 s, and the
        // log then shows both swappables reset in array order, followed by the swap to Second.
        Engine.Step(0.2f);
        Assert.Empty(Engine.Log);
        Engine.Step(0.1f);
        Assert.Equal(new[] { "character First reset", "character Second reset", "swapped to character Second" }, Engine.Log);
    }

    [Fact]
    public void PoisonSpawner_throws_copies_upward_with_radius_as_force()
    {
        var spawner = Add<PoisonSpawner>("PoisonSpawner");
        spawner.transform.position = new Vector3(1f, 2f, 3f);
        spawner.poisonCount = 3;
        spawner.poisonPrefab = new GameObject("Poison");
        spawner.poisonPrefab.AddComponent<Rigidbody>();
        spawner.SpawnPoison();
        // Instantiate names each copy after the prefab with "(Clone)" appended.
        var clones = Engine.Objects.Where(gameObject => gameObject.name == "Poison(Clone)").ToList();
        Assert.Equal(3, clones.Count);
        Assert.All(clones, clone => Assert.Equal(spawner.transform.position, clone.transform.position));
        // Each "force (x, y, z)" line is split on the parentheses to get its inner text, then on
        // ", ", and each part is parsed with the invariant culture so the decimal point reads the
        // same in any locale.
        var forces = Engine.Log.Where(line => line.StartsWith("force ")).Select(line => line.Split('(', ')')[1].Split(", ").Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray()).ToList();
        Assert.Equal(3, forces.Count);
        Assert.All(forces, force =>
        {
            Assert.True(force[1] > 0f);
            // A positive y means the force points upward, and the vector length must be 5 within
            // ±0.05.
            Assert.InRange(Math.Sqrt(force.Sum(value => value * value)), 4.95, 5.05);
        });
    }

    [Fact]
    public void RuleTile_neighbour_type_is_its_type_argument()
    {
        Assert.Equal(typeof(Enemy), new RuleTile<Enemy>().m_NeighborType);
    }
}
