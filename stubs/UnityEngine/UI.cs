// Stand-in for the Unity engine: the UI components the scripts use, holding their values as the
// screen shows them.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class InputField : Component
    {
        public string text = "";
        public bool interactable = true;
    }

    public class RawImage : Component
    {
        public Color color = new Color(1, 1, 1, 1);
    }

    public class Slider : Component
    {
        public float value;
    }

    public class Dropdown : Component
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private int selected;

        public List<OptionData> options = new List<OptionData>();

        /// <summary>The selected option, clamped to the options there are.</summary>
        public int value
        {
            get { return selected; }
            set { selected = Math.Clamp(value, 0, Math.Max(0, options.Count - 1)); }
        }

        /// <summary>The caption is read from options[value] whenever it is shown, so nothing is kept to refresh.</summary>
        public void RefreshShownValue()
        {
        }

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Dropdown)base.CopyFor(owner);
            copy.options = options.ConvertAll(option => new OptionData(option.text));
            return copy;
        }
    }

    /// <summary>
    /// Calls what its onClick list names, as the editor sets it: a method by name on a target,
    /// with fixed arguments. A copy made by Instantiate points at the copy's own objects.
    /// </summary>
    public class Button : Component
    {
        private List<(Object target, string method, object[] arguments)> calls = new List<(Object, string, object[])>();

        public void AddPersistentListener(Object target, string method, params object[] arguments)
        {
            calls.Add((target, method, arguments));
        }

        public void Click()
        {
            foreach (var call in calls.ToArray())
            {
                PlayerLoop.Call(call.target, call.method, call.arguments);
            }
        }

        internal override void Remap(Dictionary<Object, Object> map)
        {
            calls = calls.ConvertAll(call => (Find(map, call.target), call.method, Array.ConvertAll(call.arguments, a => a is Object o ? Find(map, o) : a)));
        }

        private static Object Find(Dictionary<Object, Object> map, Object original)
        {
            return map.TryGetValue(original, out Object copy) ? copy : original;
        }
    }
}
