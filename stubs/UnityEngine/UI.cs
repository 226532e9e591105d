// Stand-ins for the engine's UI controls (UnityEngine.UI): Button, Dropdown, Text, InputField
// and Image. Nothing is drawn; the host reads and presses them.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; private set; } = new UnityEvent();

        /// <summary>What a user's click does: nothing while the button is not interactable.</summary>
        public void Press()
        {
            if (interactable && isActiveAndEnabled)
                onClick.Invoke();
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private int selected;

        public List<OptionData> options { get; private set; } = new List<OptionData>();

        public UnityEvent<int> onValueChanged { get; private set; } = new UnityEvent<int>();

        /// <summary>
        /// Unity's Dropdown exposes captionText as a Text component, not as a string.
        /// </summary>
        public string captionText { get; private set; } = "";

        /// <summary>Clamped to the options; raises onValueChanged only when the index changes.</summary>
        public int value
        {
            get => selected;
            set
            {
                int clamped = System.Math.Clamp(value, 0, System.Math.Max(0, options.Count - 1));
                if (clamped == selected)
                    return;
                selected = clamped;
                RefreshShownValue();
                onValueChanged.Invoke(selected);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            selected = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<string> texts)
        {
            foreach (string text in texts)
                options.Add(new OptionData(text));
            RefreshShownValue();
        }

        public void RefreshShownValue() => captionText = selected < options.Count ? options[selected].text : "";
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class Image : MonoBehaviour
    {
        private static readonly Material defaultMaterial = new Material { name = "Default UI Material" };

        private Material assigned;

        public Sprite sprite { get; set; }

        public Material material
        {
            get => assigned ?? defaultMaterial;
            set => assigned = value;
        }
    }
}
