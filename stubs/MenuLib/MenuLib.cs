/*
 * Stand-in for the menu library (MenuLib): MenuAPI keeps the builders added to the escape and lobby
 * menus and makes menu elements; each element keeps its label and the callback it was given, so
 * the driver (StandIn.Menus) or a test can find a button by its label and click it, move a slider,
 * flip a toggle or submit text. Popup pages keep their elements and whether they are open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        internal static readonly List<BuilderDelegate> escapeMenu = new(), lobbyMenu = new();
        internal static readonly List<REPOPopupPage> openPages = new();
        internal static (string header, Color color, string content, Action left, Action right)? popup;

        public static void AddElementToEscapeMenu(BuilderDelegate builder) => escapeMenu.Add(builder);
        public static void AddElementToLobbyMenu(BuilderDelegate builder) => lobbyMenu.Add(builder);

        internal static T Create<T>(string name, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var element = go.AddComponent<T>();
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            element.labelTMP = label.AddComponent<TextMeshProUGUI>();
            return element;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var button = Create<REPOButton>("Button - " + text, parent, localPosition);
            button.labelTMP.text = text;
            button.onClick = onClick;
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var label = Create<REPOLabel>("Label - " + text, parent, localPosition);
            label.labelTMP.text = text;
            return label;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
            string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            var toggle = Create<REPOToggle>("Toggle - " + text, parent, localPosition);
            toggle.labelTMP.text = text;
            toggle.onToggle = onToggle;
            toggle.leftButtonText = leftButtonText;
            toggle.rightButtonText = rightButtonText;
            toggle.state = defaultValue;
            return toggle;
        }

        static REPOSlider Slider(string text, string description, Transform parent, Vector2 localPosition, float min, float max, float value, int precision)
        {
            var slider = Create<REPOSlider>("Slider - " + text, parent, localPosition);
            slider.labelTMP.text = text;
            slider.description = description;
            slider.min = min;
            slider.max = max;
            slider.precision = precision;
            slider.value = value;
            return slider;
        }

        /// <summary>
        /// prefix, postfix and barBehavior are ignored in this stub, unlike MenuLib, which shows
        /// prefix and postfix around the slider's value text.
        /// </summary>
        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent, Vector2 localPosition = default,
            int min = 0, int max = 1, int defaultValue = 0, string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = REPOSlider.BarBehavior.UpdateWithValue)
        {
            var slider = Slider(text, description, parent, localPosition, min, max, defaultValue, 0);
            slider.onChanged = v => onValueChanged(Mathf.RoundToInt(v));
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent, Vector2 localPosition = default,
            float min = 0f, float max = 1f, int precision = 2, float defaultValue = 0f, string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = REPOSlider.BarBehavior.UpdateWithValue)
        {
            var slider = Slider(text, description, parent, localPosition, min, max, defaultValue, precision);
            slider.onChanged = onValueChanged;
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<string> onOptionChanged, Transform parent, string[] stringOptions, string defaultOption,
            Vector2 localPosition = default, string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = REPOSlider.BarBehavior.UpdateWithValue)
        {
            var slider = Slider(text, description, parent, localPosition, 0, stringOptions.Length - 1, Math.Max(0, Array.IndexOf(stringOptions, defaultOption)), 0);
            slider.options = stringOptions;
            slider.onChanged = v => onOptionChanged(stringOptions[Mathf.RoundToInt(v)]);
            return slider;
        }

        public static REPOInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent, Vector2 localPosition = default,
            bool onlyNotifyOnSubmit = false, string placeholder = "", string defaultValue = "")
        {
            var field = Create<REPOInputField>("Input Field - " + labelText, parent, localPosition);
            field.labelTMP.text = labelText;
            field.onValueChanged = onValueChanged;
            field.onlyNotifyOnSubmit = onlyNotifyOnSubmit;
            field.placeholder = placeholder;
            field.text = defaultValue;
            return field;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage, bool pageDimmerVisibility = false, float spacing = 0)
        {
            var go = new GameObject("Menu Page " + headerText, typeof(RectTransform));
            var page = go.AddComponent<REPOPopupPage>();
            page.headerText = headerText;
            page.presetSide = presetSide;
            page.pageDimmerVisibility = pageDimmerVisibility;
            page.spacing = spacing;
            return page;
        }

        public static void CloseAllPagesAddedOnTop()
        {
            foreach (var page in openPages.Where(p => p != null && p.addedOnTop).ToList()) page.ClosePage(false);
        }

        /// <summary>
        /// The popup is only recorded in the popup field, and a second call overwrites the first;
        /// nothing is shown on screen, unlike MenuLib, which opens the game's confirmation popup.
        /// StandIn.Menus.AnswerPopup later clears the record and invokes the left or right
        /// callback.
        /// </summary>
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked = null) =>
            popup = (header, headerColor, content, onLeftClicked, onRightClicked);
    }
}

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class REPOButton : REPOElement
    {
        internal Action onClick;

        // Width follows the visible characters of the label (rich-text tags left out).
        public Vector2 GetLabelSize() =>
            new(Regex.Replace(labelTMP.text, "<[^>]*>", "").Length * labelTMP.fontSize * 0.5f, labelTMP.fontSize);

        public void Click() => onClick?.Invoke();
    }

    public sealed class REPOLabel : REPOElement { }

    public sealed class REPOToggle : REPOElement
    {
        internal Action<bool> onToggle;
        public string leftButtonText, rightButtonText;
        public bool state;

        public void SetState(bool value)
        {
            state = value;
            onToggle?.Invoke(value);
        }
    }

    public sealed class REPOSlider : REPOElement
    {
        public enum BarBehavior { UpdateWithValue, StaticAtMinimum, StaticAtMaximum }

        internal Action<float> onChanged;
        public string description;
        public float min, max, value;
        public int precision;
        public string[] options;

        // Moves the handle: the value is clamped to the bounds and rounded to the slider's decimals.
        public void SetValue(float v)
        {
            value = (float)Math.Round(Mathf.Clamp(v, min, max), precision);
            onChanged?.Invoke(value);
        }

        public void SetOption(string option) => SetValue(Array.IndexOf(options, option));
    }

    public sealed class REPOInputField : REPOElement
    {
        internal Action<string> onValueChanged;
        public bool onlyNotifyOnSubmit;
        public string placeholder, text;

        public void Type(string value)
        {
            text = value;
            if (!onlyNotifyOnSubmit) onValueChanged?.Invoke(value);
        }

        public void Submit() => onValueChanged?.Invoke(text);
    }

    public sealed class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }
        public delegate RectTransform ScrollViewBuilderDelegate(Transform scrollView);

        public string headerText;
        public PresetSide presetSide;
        public bool pageDimmerVisibility, isOpen, addedOnTop;
        public float spacing;
        public Transform scrollView;
        public readonly List<(RectTransform element, float topPadding, float bottomPadding)> scrollElements = new();

        void Awake()
        {
            var view = new GameObject("Scroll View", typeof(RectTransform));
            view.transform.SetParent(transform, false);
            scrollView = view.transform;
        }

        public void AddElement(MenuAPI.BuilderDelegate builder) => builder(transform);

        public void AddElementToScrollView(ScrollViewBuilderDelegate builder, float topPadding = 0, float bottomPadding = 0) =>
            scrollElements.Add((builder(scrollView), topPadding, bottomPadding));

        public void OpenPage(bool openOnTop)
        {
            isOpen = true;
            addedOnTop = openOnTop;
            if (!openOnTop) MenuAPI.openPages.Clear();
            MenuAPI.openPages.Add(this);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            if (closePagesAddedOnTop)
                foreach (var page in MenuAPI.openPages.Where(p => p != this && p != null && p.addedOnTop).ToList()) page.ClosePage(false);
            isOpen = false;
            MenuAPI.openPages.Remove(this);
            Destroy(gameObject);
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// The driver's side of the menus: opens the escape or lobby menu, finds elements and answers
    /// the confirmation popup.
    /// </summary>
    public static class Menus
    {
        // Opens a menu: a parent with the game's own "Mods" button (when asked for), then every
        // builder that mods added.
        public static Transform OpenEscapeMenu(bool withModsButton = true) => Open("Escape Menu", MenuLib.MenuAPI.escapeMenu, withModsButton);
        public static Transform OpenLobbyMenu(bool withModsButton = true) => Open("Lobby Menu", MenuLib.MenuAPI.lobbyMenu, withModsButton);

        static Transform Open(string name, List<MenuLib.MenuAPI.BuilderDelegate> builders, bool withModsButton)
        {
            var menu = new GameObject(name, typeof(RectTransform)).transform;
            if (withModsButton) MenuLib.MenuAPI.CreateREPOButton("Mods", null, menu, new Vector2(100, 65));
            foreach (var build in builders.ToList()) build(menu);
            return menu;
        }

        public static IReadOnlyList<REPOPopupPage> OpenPages => MenuLib.MenuAPI.openPages.Where(p => p != null).ToList();

        public static T Find<T>(Transform root, string label) where T : REPOElement =>
            root.GetComponentsInChildren<T>(true).FirstOrDefault(e => e.labelTMP != null && Regex.Replace(e.labelTMP.text, "<[^>]*>", "").Trim().TrimStart('>', ' ') == label);

        public static string PopupHeader => MenuLib.MenuAPI.popup?.header;

        // Answers the open confirmation popup: the left button confirms, the right one declines.
        public static void AnswerPopup(bool confirm)
        {
            var p = MenuLib.MenuAPI.popup;
            MenuLib.MenuAPI.popup = null;
            (confirm ? p?.left : p?.right)?.Invoke();
        }
    }
}
