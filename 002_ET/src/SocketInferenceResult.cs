/*
 * Plain field-only types shaped after one server result: an image string, tracking lists and
 * per-firefighter in and out records.
 */
using System.Collections.Generic;

namespace ET
{
    /// <summary>
    /// One result of the recognition server. The JSON keys are the field names; timers are in
    /// seconds.
    /// </summary>
    public class SocketInferenceResult
    {
        public string Result_Image_Base64;
        /// <summary>
        /// Each firefighter entry pairs a tracking ID with a number and a name; TrackingOther
        /// carries the ID alone.
        /// </summary>
        public List<TrackingFireFighter> Tracking_List_FireFighter;
        public List<TrackingOther> Tracking_List_Other;
        public List<RecordDetectIn> Record_List_Detect_In;
        public List<RecordDetectOut> Record_List_Detect_Out;
    }

    public class TrackingFireFighter
    {
        public int ID;
        public string FF_Number;
        public string FF_Name;
    }

    public class TrackingOther
    {
        public int ID;
    }

    public class RecordDetectIn
    {
        public string FF_Number;
        public string FF_Name;
        /// <summary>
        /// Count, Timer_Sum, Timer and Alert are taken as delivered; nothing in these classes
        /// derives them.
        /// </summary>
        public int Count;
        public double Timer_Sum;
        public double Timer;
        public bool Alert;
    }

    public class RecordDetectOut
    {
        public string FF_Number;
        public string FF_Name;
        public int Count;
    }
}
