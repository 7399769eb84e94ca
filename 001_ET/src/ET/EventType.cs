namespace ET
{
    /// <summary>
    /// The events published through Game.EventSystem.
    /// </summary>
    public static class EventType
    {
        public struct InitStartAsync
        {
        }

        public struct LoadingShort
        {
            public bool IsEnable;
        }

        public struct RunTutorialA
        {
        }
    }
}
