/*
 * Truncates a string with a trailing "..." so it fits a UI Text. The cut point comes either from
 * measuring how many characters the rect can show or from a given count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    public static class TextExtension
    {
        public static void EllipsisText(this Text text, string value)
        {
            TextGenerator gen = new TextGenerator();
            RectTransform rectTransform = text.GetComponent<RectTransform>();
            TextGenerationSettings settings = text.GetGenerationSettings(rectTransform.rect.size);
            gen.Populate(value, settings);

            int visibleCount = gen.characterCountVisible;
            string finalText = value;
            if (value.Length > visibleCount)
            {
                // The last visible slot goes to the ellipsis. For example, with 10 visible
                // characters and a 15-character value, 9 characters plus "..." are kept; Max stops
                // the length going below 0.
                finalText = value.Substring(0, Mathf.Max(visibleCount - 1, 0)) + "...";
            }

            text.text = finalText;
        }

        public static void EllipsisText(this Text text, string value, int visibleCount)
        {
            string finalText = value;
            if (value.Length > visibleCount)
            {
                finalText = value.Substring(0, Mathf.Max(visibleCount - 1, 0)) + "...";
            }

            text.text = finalText;
        }
    }
}
