/*
 * Letterboxes a camera every frame. When the screen is narrower than
 * ResolutionUtility.Aspect_Target, the viewport is shrunk vertically and centred to keep the
 * target aspect; otherwise the default rect is restored.
 */
using UnityEngine;

namespace ET
{
    public class CameraResolution : MonoBehaviour
    {
        Camera TargetCamera;

        void Awake()
        {
            TargetCamera = GetComponent<Camera>();
            CheckResolution();
        }

        void Update()
        {
            CheckResolution();
        }
        private void OnDestroy()
        {
            TargetCamera = null;
        }

        void CheckResolution()
        {
            if (TargetCamera == null)
            {
                return;
            }
            else
            {
                if ((float)Screen.width / (float)Screen.height < ResolutionUtility.Aspect_Target)
                {
                    Rect newRect = new Rect(TargetCamera.rect);
                    // This is really the pixel height that a target-aspect image needs at the
                    // current width. For example, with a 1000x1000 screen and a target of 2 it is
                    // 500, giving a viewport height of 0.5 and a y of 0.25.
                    float width = Screen.width / ResolutionUtility.Aspect_Target;
                    newRect.height = width / Screen.height;
                    newRect.y = (1f - newRect.height) * 0.5f;
                    TargetCamera.rect = newRect;
                }
                else
                {
                    TargetCamera.rect = ResolutionUtility.DefaultRect;
                }
            }
        }
    }
}
