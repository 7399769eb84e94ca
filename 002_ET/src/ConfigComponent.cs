using System.Collections.Generic;

namespace ET
{
    /// <summary>
    /// The texts of the Config asset, by key.
    /// </summary>
    public class ConfigComponent : Entity
    {
        public readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
    }
}
