/*
 * Stand-in for the game's valuable spawner. When the level starts, SetupHost sorts the level's spawn
 * spots into one list per size and spreads the level's valuables over them in list order, each
 * through SpawnValuable, counting the used spots of each list; then, in multiplayer, it sends the
 * number of valuables with ValuablesTargetSetRPC.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class ValuableDirector : MonoBehaviourPun
{
    // Driver: the prefabs of each size, and how many valuables the game spreads over the level.
    public List<PrefabRef>[] valuablesBySize;
    public int totalMaxAmount;
    // What ValuablesTargetSetRPC was last given.
    public int valuableTargetAmount;

    void Start() => StartCoroutine(SetupHost());

    // The order of the locals gives the iterator's field names (<_volumes>5__4, <_valuables>5__6,
    // <_volumeIndex>5__7); a valuable is spawned as a child of its spot.
    IEnumerator SetupHost()
    {
        ValuableVolume[] spots = FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);
        int sizes = valuablesBySize.Length;
        int amount = totalMaxAmount;
        List<ValuableVolume>[] _volumes = new List<ValuableVolume>[sizes];
        int spawned = 0;
        List<PrefabRef>[] _valuables = valuablesBySize;
        int[] _volumeIndex = new int[sizes];
        for (int i = 0; i < sizes; i++) { _volumes[i] = new List<ValuableVolume>(); }
        foreach (ValuableVolume spot in spots) { _volumes[spot.size].Add(spot); }

        for (int size = 0; size < sizes; size++)
        {
            while (spawned < amount && _volumeIndex[size] < _volumes[size].Count && _valuables[size].Count > 0)
            {
                SpawnValuable(_valuables[size][Random.Range(0, _valuables[size].Count)], _volumes[size][_volumeIndex[size]]);
                _volumeIndex[size]++;
                spawned++;
            }
        }

        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("ValuablesTargetSetRPC", RpcTarget.All, _volumeIndex.Sum());
        }
        yield break;
    }

    ValuableObject SpawnValuable(PrefabRef prefab, ValuableVolume volume) =>
        Instantiate(prefab.Prefab, volume.transform).GetComponent<ValuableObject>();

    void ValuablesTargetSetRPC(int amount) => valuableTargetAmount = amount;
}
