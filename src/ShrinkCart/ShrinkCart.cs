/*
 * Adds a shop item, built from the game's medium cart, that shrinks whatever is placed inside it.
 * Plugin.Init binds three settings and then builds the template. The template is a copy of the
 * cart prefab, parked under an inactive persistent holder, with its own Item and Value copies
 * carrying scaled prices and a ShrinkCartBehaviour. It is registered through REPOLib's Items. On
 * the cart, ShrinkCartBehaviour reads the cart's item list every frame and remembers each item's
 * scale the first time it is seen inside. It eases every tracked item toward either the shrunken
 * or the original scale, and forgets an item once it has been restored outside the cart.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.ShrinkCart
{
    internal static class Plugin
    {
        public const string Guid = "ShrinkCart";
        public const string Name = "Shrink Cart";
        public const string Version = "1.0.0";

        // The vanilla medium cart's prefab, loaded from Resources.
        private const string VanillaCartPath = "Items/Item Cart Medium";

        /// <summary>
        /// The same name is given to both the prefab copy and the copied Item asset.
        /// </summary>
        internal const string ShrinkCartName = "Item Cart Shrink";

        internal static ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<float> ShrinkSize;
        internal static BepInEx.Configuration.ConfigEntry<float> ShrinkSpeed;
        internal static BepInEx.Configuration.ConfigEntry<float> PriceMultiplier;

        internal static void Init(ModuleConfig Config, ManualLogSource Logger)
        {
            Log = Logger;

            ShrinkSize = Config.Bind("Shrinking", "Shrink Size", 0.5f,
                new BepInEx.Configuration.ConfigDescription(
                    "How big items become while inside the cart, as a fraction of their normal size. 0.5 = half size.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 1.0f)));

            ShrinkSpeed = Config.Bind("Shrinking", "Shrink Speed", 4.0f,
                new BepInEx.Configuration.ConfigDescription(
                    "How fast items shrink and grow back. Higher is faster.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 20.0f)));

            // The multiplier is applied only once, in RegisterShrinkCart, which is why a change
            // needs a restart.
            PriceMultiplier = Config.Bind("Shop", "Price Multiplier", 1.5f,
                new BepInEx.Configuration.ConfigDescription(
                    "Price compared to the normal medium cart. Takes effect after restarting the game.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 10.0f)));

            RegisterShrinkCart();
        }

        private static void RegisterShrinkCart()
        {
            GameObject vanilla = Resources.Load<GameObject>(VanillaCartPath);
            if (vanilla == null)
            {
                Log.LogError($"Could not find the vanilla cart at Resources/{VanillaCartPath}. The Shrink Cart was not added.");
                return;
            }

            // Keep the template under an inactive holder so it never comes alive on its own.
            GameObject holder = new GameObject($"{Guid} Templates");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);

            // Because the holder is inactive, the copy's components, including the
            // ShrinkCartBehaviour added later, do not run Awake or Update on the template itself.
            GameObject prefab = Object.Instantiate(vanilla, holder.transform);
            prefab.name = ShrinkCartName;

            ItemAttributes attrs = prefab.GetComponent<ItemAttributes>();
            // On this failure the inactive copy is left under the holder and nothing is
            // registered.
            if (attrs == null || attrs.item == null)
            {
                Log.LogError("The vanilla cart has no ItemAttributes/Item. The Shrink Cart was not added.");
                return;
            }

            // The template's item is a shared asset; we get our own.
            Item item = Object.Instantiate(attrs.item);
            item.name = ShrinkCartName;
            item.itemName = "Shrink C.A.R.T.";
            item.itemNameLocalized = null;
            item.description = "A cart that shrinks whatever you put in it. Items grow back when taken out.";

            if (item.value != null)
            {
                // The Value asset is copied so the vanilla cart's price stays untouched. For
                // example, a range of 100 to 200 with a multiplier of 1.5 becomes 150 to 300.
                Value value = Object.Instantiate(item.value);
                value.valueMin *= PriceMultiplier.Value;
                value.valueMax *= PriceMultiplier.Value;
                item.value = value;
            }

            attrs.item = item;

            // The component is added to the template, so every cart created from it carries the
            // shrinking behaviour.
            prefab.AddComponent<ShrinkCartBehaviour>();

            Items.RegisterItem(attrs);

            Log.LogInfo($"Shrink Cart {Version} loaded: registered \"{item.itemName}\".");
        }
    }

    /// <summary>
    /// On the cart itself. Every frame it works out what's inside, remembers each item's size from before
    /// it shrank, and shrinks/grows the items toward those sizes.
    /// </summary>
    public class ShrinkCartBehaviour : MonoBehaviour
    {
        /// <summary>
        /// These accessors read the cart's private item list and the object flags by field name.
        /// CanShrink uses the flags to skip carts, enemies and players.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> ItemsInCart =
            AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
        private static readonly AccessTools.FieldRef<PhysGrabObject, bool> IsCart =
            AccessTools.FieldRefAccess<PhysGrabObject, bool>("isCart");
        private static readonly AccessTools.FieldRef<PhysGrabObject, bool> IsEnemy =
            AccessTools.FieldRefAccess<PhysGrabObject, bool>("isEnemy");
        private static readonly AccessTools.FieldRef<PhysGrabObject, bool> IsPlayer =
            AccessTools.FieldRefAccess<PhysGrabObject, bool>("isPlayer");

        // Each tracked item's size from before it was shrunk.
        private readonly Dictionary<PhysGrabObject, Vector3> originalScales = new Dictionary<PhysGrabObject, Vector3>();

        /// <summary>
        /// Rebuilt every Update. It holds the qualifying objects that are in the cart's list this
        /// frame.
        /// </summary>
        private readonly HashSet<PhysGrabObject> inside = new HashSet<PhysGrabObject>();

        private PhysGrabCart cart;
        private PhysGrabObject self;

        private void Awake()
        {
            cart = GetComponent<PhysGrabCart>();
            self = GetComponent<PhysGrabObject>();
        }

        /// <summary>
        /// An original scale is recorded only when an object is not already tracked. An item taken
        /// out and put back while still regrowing therefore keeps its true size, not a half-shrunk
        /// one.
        /// </summary>
        private void Update()
        {
            if (cart == null) return;

            inside.Clear();
            List<PhysGrabObject> list = ItemsInCart(cart);
            if (list != null)
            {
                foreach (PhysGrabObject obj in list)
                {
                    if (!CanShrink(obj)) continue;
                    inside.Add(obj);
                    if (!originalScales.ContainsKey(obj))
                        originalScales[obj] = obj.transform.localScale;
                }
            }

            // Move every tracked item toward its target size.
            float accel = Time.deltaTime * Plugin.ShrinkSpeed.Value;
            float factor = Plugin.ShrinkSize.Value;
            // The keys are copied to a list because entries are removed during the loop.
            foreach (PhysGrabObject obj in originalScales.Keys.ToList())
            {
                // Destroyed Unity objects compare equal to null. They are removed here before
                // their stored scale is read.
                if (obj == null)
                {
                    originalScales.Remove(obj);
                    continue;
                }
                Vector3 original = originalScales[obj];
                Vector3 target = inside.Contains(obj) ? original * factor : original;
                obj.transform.localScale = Vector3.Lerp(obj.transform.localScale, target, accel);

                // A squared distance below 0.0001 means the scale is within 0.01 of the original.
                // It is then snapped exactly and tracking ends.
                if (!inside.Contains(obj) &&
                    (obj.transform.localScale - original).sqrMagnitude < 0.0001f)
                {
                    // Fully grown back and out of the cart: nothing left to do.
                    obj.transform.localScale = original;
                    originalScales.Remove(obj);
                }
            }
        }

        private bool CanShrink(PhysGrabObject obj)
        {
            // The cart's own PhysGrabObject may appear in its list, so it is excluded to keep the
            // cart from shrinking itself.
            if (obj == null || obj == self) return false;
            if (IsCart(obj) || IsEnemy(obj) || IsPlayer(obj)) return false;

            // A dead player's head is left at its own size.
            if (obj.GetComponent<PlayerDeathHead>() != null) return false;

            return true;
        }

        // Put every tracked item back to its original size when the cart is disabled.
        private void OnDisable()
        {
            foreach (KeyValuePair<PhysGrabObject, Vector3> pair in originalScales)
            {
                if (pair.Key != null)
                    pair.Key.transform.localScale = pair.Value;
            }
            originalScales.Clear();
        }
    }
}
