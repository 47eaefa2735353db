// The start: the user's typed actions, one a line, carried out on the loop's thread.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static class Commands
    {
        public const string Usage = "actions: type PATH TEXT | pick PATH INDEX | click PATH | wait SECONDS | show";

        /// <summary>Carries out one typed action and returns what it prints.</summary>
        public static string Execute(string line)
        {
            // Splitting into at most three parts keeps the inner spaces of TEXT: "type
            // ModBus_TCP_Group/Input_IP a b" gives type, the path and "a b". Repeated spaces give
            // empty words, so "click  Save" has an empty path.
            string[] words = line.Trim().Split(' ', 3);
            string verb = words[0];
            string rest = words.Length > 2 ? words[2] : "";
            if (verb == "show")
            {
                // TrimEnd drops the newline left by the last AppendLine, and a screen with nothing
                // active prints an empty string.
                return Show(Screens.Root.transform, "", new StringBuilder()).ToString().TrimEnd();
            }
            // A wait whose number does not parse (the decimal mark is a dot, as in "0.5") is not
            // run here and falls through to the unknown reply below.
            if (verb == "wait" && words.Length > 1 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                PlayerLoop.RunFor(seconds);
                return "";
            }
            if (words.Length < 2 || (verb != "type" && verb != "pick" && verb != "click"))
            {
                // A blank line returns an empty string, so nothing is printed. Any other unmatched
                // line, or a type, pick or click with no path, echoes the line with the usage.
                return line.Trim() == "" ? "" : "unknown: " + line + "\n" + Usage;
            }
            string output = "";
            // The chosen action runs inside the delegate given to PlayerLoop.Do and writes its
            // message into output, which is returned once Do returns; an empty string means the
            // action succeeded.
            PlayerLoop.Do(() => output = verb == "type" ? Type(words[1], rest) : verb == "pick" ? Pick(words[1], rest) : Click(words[1]));
            return output;
        }

        /// <summary>Names from the screen's root object; a number stands for a child index.</summary>
        public static GameObject Find(string path)
        {
            Transform at = Screens.Root.transform;
            foreach (string part in path.Split('/'))
            {
                // A part that parses as an integer is always a child index, never a name, so
                // "Table/Content/0" is the first child of Content. An index out of range, a
                // negative index or a missing name ends the walk with null.
                at = !int.TryParse(part, out int index) ? at.Find(part) : index >= 0 && index < at.childCount ? at.GetChild(index) : null;
                if (at == null) return null;
            }
            return at.gameObject;
        }

        private static string Type(string path, string text)
        {
            GameObject target = Find(path);
            InputField field = target?.GetComponent<InputField>();
            Text label = target?.GetComponent<Text>();
            // An InputField wins over a Text on the same object, and a field that is not
            // interactable is refused before anything is written.
            if (field != null && !field.interactable) return "refused: " + path + " is locked";
            if (field != null) field.text = text;
            else if (label != null) label.text = text;
            else return "no field at " + path;
            return "";
        }

        private static string Pick(string path, string index)
        {
            Dropdown dropdown = Find(path)?.GetComponent<Dropdown>();
            if (dropdown == null) return "no dropdown at " + path;
            dropdown.value = int.Parse(index);
            return "";
        }

        private static string Click(string path)
        {
            Button button = Find(path)?.GetComponent<Button>();
            if (button == null) return "no button at " + path;
            // activeInHierarchy is false when the button or any ancestor is inactive, such as a
            // button inside an inactive row or popup.
            if (!button.gameObject.activeInHierarchy) return "refused: " + path + " is hidden";
            button.Click();
            return "";
        }

        private static StringBuilder Show(Transform parent, string path, StringBuilder output)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                GameObject item = parent.GetChild(i).gameObject;
                if (!item.activeInHierarchy) continue;
                // Copies made by Instantiate end in "(Clone)" and are listed by their child index
                // instead. Find reads that number back as an index, so a printed path can be typed
                // again.
                string at = path + (item.name.EndsWith("(Clone)") ? i.ToString() : item.name);
                // True only when the object has a RawImage whose colour equals Color.red; without
                // a RawImage the null compared with true gives false.
                bool red = item.GetComponent<RawImage>()?.color.Equals(Color.red) == true;
                Text text = item.GetComponent<Text>();
                InputField field = item.GetComponent<InputField>();
                Dropdown dropdown = item.GetComponent<Dropdown>();
                if (text != null) output.AppendLine(at + " = " + text.text);
                if (field != null) output.AppendLine(at + " = [" + field.text + "]" + (field.interactable ? "" : " locked") + (red ? " red" : ""));
                if (dropdown != null)
                {
                    // An empty option list prints as an empty value instead of indexing into
                    // options.
                    string shown = dropdown.options.Count > 0 ? dropdown.options[dropdown.value].text : "";
                    output.AppendLine(at + " = " + shown + " {" + string.Join(" | ", dropdown.options.Select(o => o.text)) + "}" + (red ? " red" : ""));
                }
                if (item.GetComponent<Slider>() != null) output.AppendLine(at + " = " + item.GetComponent<Slider>().value + "%");
                if (item.GetComponent<Button>() != null) output.AppendLine(at + " (button)");
                // Only active children reach this recursion, so an inactive object hides its whole
                // subtree; each level adds a slash to the path.
                Show(item.transform, at + "/", output);
            }
            return output;
        }
    }
}
