// Stand-in of the station's input device and screen: one command a line clicks a button, types into
// an input field or moves the mouse (through Input), and `screen` prints what the UI shows.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Device
    {
        private static readonly string[] vectors = { "_A", "_B", "_C" };
        private static readonly string[] floats = { "_ShowDCArrow", "_ShowRects", "_RectAHeightPx", "_RectBHeightPx", "_ThicknessPx", "_BlinkSpeed", "_BlinkEnabled" };

        /// <summary>Runs `click NAME`, `type NAME TEXT`, `mouse X Y down|drag|up` or `screen`; false when the line is none of them.</summary>
        public static bool Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = w.Length > 0 ? w[0] : "";
            if (command == "click" && w.Length == 2) Click(w[1]);
            else if (command == "type" && w.Length >= 2) Type(w[1], line.TrimStart().Split(' ', 3).ElementAtOrDefault(2) ?? "");
            else if (command == "mouse" && w.Length == 4 && (w[3] == "down" || w[3] == "drag" || w[3] == "up"))
                Input.Mouse(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture), w[3] != "up");
            else if (command == "screen" && w.Length == 1) Console.Out.Write(Screen());
            else return false;
            return true;
        }

        /// <summary>Clicks the interactable button on the active object of that name, as a pointer click reaching it would.</summary>
        public static bool Click(string name)
        {
            Button button = Find<Button>(name);
            if (button == null) return false;
            Raise(() => button.onClick.Invoke());
            return true;
        }

        /// <summary>Sets the text of the input field on the active object of that name, as typing does.</summary>
        public static bool Type(string name, string text)
        {
            TMP_InputField field = Find<TMP_InputField>(name);
            if (field == null) return false;
            Raise(() => field.text = text);
            return true;
        }

        /// <summary>Lists the active UI objects: texts, buttons, input fields, images with their texture size and material values, panels shown or hidden.</summary>
        public static string Screen()
        {
            var s = new StringBuilder();
            GameObject[] all;
            lock (GameObject.SceneObjects) all = GameObject.SceneObjects.ToArray();
            foreach (GameObject go in all)
            {
                if (go.transform.parent == null && go.activeInHierarchy) Show(go, 0, s);
            }
            return s.ToString();
        }

        private static T Find<T>(string name) where T : Selectable
        {
            T found = Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name && c.interactable && Reachable(c));
            if (found == null) Console.Out.WriteLine($"no active, interactable {typeof(T).Name} named {name}");
            return found;
        }

        /// <summary>A canvas group above that is not interactable or blocks no raycasts keeps pointer and keys from the object.</summary>
        private static bool Reachable(Component c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.gameObject.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !(g.interactable && g.blocksRaycasts)) return false;
            }
            return true;
        }

        /// <summary>As Unity's event system does, an exception of a handler is logged.</summary>
        private static void Raise(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void Show(GameObject go, int depth, StringBuilder s)
        {
            string what = null;
            bool inside = true;
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            RawImage image = go.GetComponent<RawImage>();
            if (go.GetComponent<Canvas>() != null) what = "";
            if (group != null && group.enabled)
            {
                inside = group.alpha > 0f;
                what = inside ? " shown" : " hidden";
            }
            if (go.GetComponent<TMP_InputField>() is TMP_InputField field) what = $" field \"{field.text}\"";
            else if (go.GetComponent<Button>() != null)
            {
                what = $" button \"{go.transform.children.Select(c => TextOf(c.gameObject.GetComponent<Graphic>())).FirstOrDefault(t => t != null)}\"";
                inside = false;
            }
            else if (TextOf(go.GetComponent<Graphic>()) is string text) what = $" \"{text}\"";
            if (!go.activeSelf) inside = false;
            if (image != null) what = (go.activeSelf ? "" : " off") + (image.texture == null ? " image none" : $" image {image.texture.width}x{image.texture.height}") + Values(image.material);
            if (what != null)
            {
                s.Append(' ', depth * 2).Append(go.name).Append(what).AppendLine();
                depth++;
            }
            if (!inside) return;
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf || child.gameObject.GetComponent<RawImage>() != null) Show(child.gameObject, depth, s);
            }
        }

        private static string TextOf(Graphic g) => g is Text t ? t.text : g is TMP_Text tmp ? tmp.text : null;

        private static string Values(Material m)
        {
            if (m == null) return "";
            var s = new StringBuilder(" ").Append(m.name);
            foreach (string v in vectors.Where(m.HasProperty)) s.Append($" {v}=({F(m.GetVector(v).x)},{F(m.GetVector(v).y)})");
            foreach (string f in floats.Where(m.HasProperty)) s.Append($" {f}={F(m.GetFloat(f))}");
            return s.ToString();
        }

        private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
