/*
 * Holds the app's settings as public fields that the JSON serializer reads and writes. Default
 * returns an instance carrying only the field initializers.
 */
using System;

[Serializable]
public class AppConfig
{
    public int version = 1;
    public bool enableVerboseLog = true;
    public string remoteUdpHostName = "127.0.0.1";
    public string serverUrl = "https://203.0.113.10:5000/";
    public float waringFramePixelThickness = 10f;
   public float waringFrameBlinkSpeed = 1f;
   public bool isWaringFrameBlink = true;

    // Defaults for fresh installs
    public static AppConfig Default()
    {
        // The initializer is empty, so every value comes from the field defaults above.
        return new AppConfig
        {
        };
    }
}
