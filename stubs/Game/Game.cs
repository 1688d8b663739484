/*
 * The game's content for the start and the tests (StandIn.Game, nothing in src/ calls it): the
 * prefabs the game keeps in its Resources, put there as soon as the game is loaded, and the items
 * its shop sells; among the prefabs the medium cart with its body and collider, the explosive items,
 * each with an explosion and its preset, and the explosion effect. Prefabs sit in a hidden holder
 * that is kept across scene loads, so they never run.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StandIn
{
    public static class Game
    {
        public const string MediumCartPath = "Items/Item Cart Medium";

        /// <summary>The items the shop sells, the game's own and those added through REPOLib.</summary>
        public static readonly List<Item> ShopItems = new();

        [ModuleInitializer]
        internal static void Load()
        {
            var prefabs = new GameObject("Game Resources");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);

            var cart = new GameObject("Item Cart Medium");
            cart.transform.SetParent(prefabs.transform, false);
            cart.AddComponent<BoxCollider>();
            cart.AddComponent<PhysGrabObject>().rb = cart.AddComponent<Rigidbody>();
            cart.AddComponent<PhysGrabCart>();
            var value = ScriptableObject.CreateInstance<Value>();
            value.valueMin = 10f;
            value.valueMax = 20f;
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "Item Cart Medium";
            item.itemName = "C.A.R.T.";
            item.description = "Carries valuables.";
            item.value = value;
            cart.AddComponent<ItemAttributes>().item = item;
            AddItem(MediumCartPath, cart);

            foreach (var name in new[] { "Item Grenade Explosive", "Item Grenade Duct Taped", "Item Mine Explosive" })
            {
                var explosive = new GameObject(name);
                explosive.transform.SetParent(prefabs.transform, false);
                explosive.AddComponent<ParticleScriptExplosion>().explosionPreset = ScriptableObject.CreateInstance<ExplosionPreset>();
                Engine.RegisterResource("Items/" + name, explosive);
            }
            var effect = new GameObject("Part Prefab Explosion");
            effect.transform.SetParent(prefabs.transform, false);
            Engine.RegisterResource("Effects/Part Prefab Explosion", effect);
        }

        /// <summary>Makes a prefab spawnable from Resources and sells its item in the shop.</summary>
        public static void AddItem(string path, GameObject prefab)
        {
            Engine.RegisterResource(path, prefab);
            ShopItems.Add(prefab.GetComponent<ItemAttributes>().item);
        }
    }
}
