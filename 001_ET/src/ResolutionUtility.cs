/*
 * Holds the shared reference canvas size and its aspect ratio. SetCanvasResolution updates both
 * together; for example, 1280 by 720 gives about 1.778.
 */
using UnityEngine;

public class ResolutionUtility
{
    // Resolution
    public static Vector2 DefaultCanvasResolution = new Vector2(1920, 1080);
    public static readonly Rect DefaultRect = new Rect(0, 0, 1, 1);
    public static float Aspect_Target = 1.7777f;

    public static void SetCanvasResolution(float width, float height)
    {
        DefaultCanvasResolution = new Vector2(width, height);
        Aspect_Target = width / height;
    }
}
