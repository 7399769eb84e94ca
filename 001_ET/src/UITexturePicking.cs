using UnityEngine;
using UnityEngine.UI;

public static class UITexturePicking
{
    /// <summary>
    /// Returns false when the image or texture is missing, the screen point can't be projected, or
    /// it falls outside the rect. uv01 is the source UV after uvRect is applied.
    /// </summary>
    public static bool TryGetPixel(this RawImage rawImage, Vector2 screenPoint, out Vector2Int pixel, out Vector2 uv01)
    {
        pixel = default;
        uv01 = default;

        if (!rawImage || rawImage.texture == null) return false;

        RectTransform rt = rawImage.rectTransform;

        // If Canvas is ScreenSpace-Camera/World, pass that camera
        Camera cam = null;
        var canvas = rawImage.canvas;
        // Overlay canvases must pass a null camera. Other render modes project through the
        // canvas's worldCamera.
        if (canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = canvas.worldCamera;

        // 1) Screen → RectTransform local coords (pivot-based)
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, cam, out var local))
            return false;

        Rect rect = rt.rect; // width/height in pixels (before layout scaling)
        Vector2 pivot = rt.pivot;

        // 2) local → element UV (0..1)
        // local x/y range: [-pivot.x*width, +(1-pivot.x)*width], Y same principle
        float ex = local.x + rect.width * pivot.x;
        // This shifts the pivot-based coords to a bottom-left origin. For example, with width 200
        // and pivot 0.5, local.x -100 gives 0 and local.x 100 gives 200.
        float ey = local.y + rect.height * pivot.y;

        // Only clicks inside the RawImage rectangle are valid
        if (ex < 0f || ey < 0f || ex > rect.width || ey > rect.height)
            return false;

        float u01 = ex / rect.width;
        float v01 = ey / rect.height;

        // 3) Incorporate texture portion from UV Rect (x, y, w, h)
        Rect uv = rawImage.uvRect;
        float srcU = uv.x + u01 * uv.width;
        float srcV = uv.y + v01 * uv.height;

        // 4) Source UV → Texture Pixel
        Texture tex = rawImage.texture;
        // Clamping keeps the edge in range: u=1 on a 256-wide texture floors to 256 and clamps to
        // 255. A uvRect reaching past 0..1 is clamped the same way.
        int px = Mathf.Clamp(Mathf.FloorToInt(srcU * tex.width), 0, tex.width - 1);
        int py = Mathf.Clamp(Mathf.FloorToInt(srcV * tex.height), 0, tex.height - 1);

        // Unity Texture assumes bottom-left origin as (0,0) (consistent with Texture2D coordinate system)
        uv01 = new Vector2(srcU, srcV);
        pixel = new Vector2Int(px, py);
        return true;
    }
}
