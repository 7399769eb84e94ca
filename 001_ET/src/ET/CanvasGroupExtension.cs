/*
 * Shows and hides UI panels through their CanvasGroup by switching alpha, interactability and
 * raycast blocking together. Showing activates the GameObject, but hiding never deactivates it.
 */
using UnityEngine;

namespace ET
{
    public static class CanvasGroupExtension
    {
        public static bool IsEnable(this CanvasGroup canvasGroup)
        {
            // A group counts as shown when alpha is above a small epsilon, so a near-zero alpha
            // still reads as hidden.
            return canvasGroup.alpha > 0.0001f;
        }
        
        public static void SetEnable(this CanvasGroup canvasGroup, bool isEnable)
        {
            if (isEnable)
            {
                if (!canvasGroup.gameObject.activeSelf)
                {
                    canvasGroup.gameObject.SetActive(true);
                }

                // FadeIn and FadeOut test interactable, but this path tests alpha. A visible group
                // that is not interactable is therefore left unchanged here.
                if (!canvasGroup.IsEnable())
                {
                    canvasGroup.alpha = 1f;
                    canvasGroup.interactable = true;
                    canvasGroup.blocksRaycasts = true;
                }
            }
            else
            {
                if (canvasGroup.IsEnable())
                {
                    canvasGroup.alpha = 0f;
                    canvasGroup.interactable = false;
                    canvasGroup.blocksRaycasts = false;
                }
            }
        }

        /// <summary>
        /// Shows the group at once. The GameObject is activated first, and the method then returns
        /// early if the group is already interactable.
        /// </summary>
        public static void FadeIn(this CanvasGroup canvasGroup, float duration = 0.4f)
        {
            if (!canvasGroup.gameObject.activeSelf)
            {
                canvasGroup.gameObject.SetActive(true);
            }
            
            if (canvasGroup.interactable) 
                return;

            canvasGroup.alpha = 1;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }
        
        public static void FadeOut(this CanvasGroup canvasGroup, float duration = 0.4f)
        {
            if (!canvasGroup.interactable) 
                return;

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.alpha = 0;
        }
    }

}
