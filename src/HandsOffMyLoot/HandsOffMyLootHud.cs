/*
 * Each LateUpdate asks Respawn for prompt text and Ownership for owner tags. It builds its canvas
 * only the first time there is something to show, then places pooled labels at each tag's viewport
 * point and hides the unused ones. Any exception turns the HUD off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landafen.HandsOffMyLoot;

/// <summary>
/// The screen text: the respawn prompt, and the owner tags over items bought
/// but not yet picked up. Built lazily, rendered on its own canvas.
/// </summary>
internal sealed class HandsOffMyLootHud : MonoBehaviour
{
    /// <summary>The prompt's colour.</summary>
    static readonly Color PromptGreen = new(0.55f, 1f, 0.75f);

    Canvas? canvas;
    TextMeshProUGUI? prompt;
    readonly List<TextMeshProUGUI> tagPool = new();
    readonly List<Ownership.Tag> tags = new();
    /// <summary>
    /// Set after the first exception; from then on LateUpdate does nothing.
    /// </summary>
    bool broken;

    void LateUpdate()
    {
        if (broken) return;
        try
        {
            string? text = Respawn.PromptText();
            Ownership.CollectTags(tags);
            if (canvas == null)
            {
                // With nothing to show and no canvas yet, nothing is created.
                if (text == null && tags.Count == 0) return;
                Build();
            }

            prompt!.gameObject.SetActive(text != null);
            if (text != null && prompt.text != text) prompt.text = text;
            // Example: with 3 tags and 5 pooled labels, labels 0 to 2 are filled and shown here
            // and labels 3 and 4 are hidden below. The pool never shrinks.
            for (int i = 0; i < tags.Count; i++)
            {
                TextMeshProUGUI label = TagLabel(i);
                label.gameObject.SetActive(true);
                // The text is reassigned only when it changes, to avoid needless TextMeshPro
                // updates.
                if (label.text != tags[i].Text) label.text = tags[i].Text;
                label.color = tags[i].Color;
                RectTransform rect = label.rectTransform;
                // Both anchors sit at the tag's viewport point, and anchoredPosition stays zero,
                // so the label centres on that point.
                rect.anchorMin = rect.anchorMax = tags[i].Viewport;
            }
            for (int i = tags.Count; i < tagPool.Count; i++) tagPool[i].gameObject.SetActive(false);
        }
        catch (Exception exception)
        {
            broken = true;
            Plugin.Log.LogError($"Screen text error (HUD off for this session): {exception}");
            if (canvas != null) canvas.gameObject.SetActive(false);
        }
    }

    void Build()
    {
        canvas = LandafenHud.CreateCanvas("Landafen Hands Off My Loot HUD", 450);

        prompt = LandafenHud.CreateText(canvas, "Respawn Prompt", 40f, PromptGreen);
        prompt.richText = true;
        RectTransform rect = prompt.rectTransform;
        Vector2 anchor = new Vector2(0.5f, 0.36f);
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Grows the pool until it holds the requested index, then returns that label.
    /// </summary>
    TextMeshProUGUI TagLabel(int index)
    {
        while (tagPool.Count <= index)
        {
            TextMeshProUGUI label = LandafenHud.CreateText(canvas, "Owner Tag", 26f, Color.white);
            label.rectTransform.sizeDelta = new Vector2(500f, 60f);
            label.rectTransform.anchoredPosition = Vector2.zero;
            label.characterSpacing = 2f;
            tagPool.Add(label);
        }
        return tagPool[index];
    }
}
