/*
 * Stand-in for the game's arena: the live one as instance, and its state. The floor rings are
 * played one after another, each sinking after the ring time, until one player or none is left:
 * then the arena is over, with that player as the winner. Its platforms, item lists, item spots,
 * crown spot and warning sound are set by whoever builds it. On the host, Start sets up the items
 * and each ring that sinks drops a mid weapon.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Arena : MonoBehaviour
{
    public enum States { Idle, Level1, Level2, Level3, GameOver = 8 }

    public static Arena instance;

    States currentState;
    float ringTime = 30f;
    float stateTimer;
    List<ArenaPlatform> platforms = new();
    List<Item> itemsMid = new();
    List<Item> itemsGuns = new();
    List<Item> itemsMelee = new();
    List<Item> itemsCarts = new();
    Transform itemVolumes;
    Transform crownTransform;
    Sound soundWarning;
    PlayerAvatar winnerPlayer;

    void Awake() => instance = this;

    void Start()
    {
        if (PhotonNetwork.IsMasterClient) ArenaInitMultiplayer();
        currentState = States.Level1;
    }

    void Update()
    {
        if (currentState == States.Idle || currentState == States.GameOver) return;
        var alive = SemiFunc.PlayerGetAll().Where(p => !p.isDisabled && !p.deadSet).ToList();
        if (alive.Count <= 1)
        {
            winnerPlayer = alive.FirstOrDefault();
            currentState = States.GameOver;
            return;
        }
        // The last ring stays.
        stateTimer += Time.deltaTime;
        if (currentState < States.Level3 && stateTimer >= ringTime)
        {
            var ring = platforms.ElementAtOrDefault((int)currentState - 1);
            if (ring != null) ring.transform.position += Vector3.down * 30f;
            currentState++;
            stateTimer = 0f;
            if (PhotonNetwork.IsMasterClient) SpawnMidWeapons();
        }
    }

    // The arena's own items: the mid list's items in turn, one on each item spot.
    public void ArenaInitMultiplayer()
    {
        if (itemVolumes == null || itemsMid.Count == 0) return;
        for (int i = 0; i < itemVolumes.childCount; i++)
        {
            var spot = itemVolumes.GetChild(i);
            PhotonNetwork.Instantiate(itemsMid[i % itemsMid.Count].prefab.ResourcePath, spot.position, spot.rotation);
        }
    }

    // One random item of the mid list, dropped at the crown's spot.
    public void SpawnMidWeapons()
    {
        if (itemsMid == null || itemsMid.Count == 0) return;
        var at = crownTransform != null ? crownTransform.position : transform.position;
        PhotonNetwork.Instantiate(itemsMid[Random.Range(0, itemsMid.Count)].prefab.ResourcePath, at + Vector3.up * 3f, Quaternion.identity);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
