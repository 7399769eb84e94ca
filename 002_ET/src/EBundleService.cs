namespace ET
{
    public static class EBundleService
    {
        /// <summary>
        /// Passed as a resource path type: the Config asset's.
        /// </summary>
        public const int Online = ResourcesPathType.Config;
    }
}
