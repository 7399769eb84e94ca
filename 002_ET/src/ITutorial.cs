/*
 * Contract for objects that run a tutorial and check its completion.
 */
using UnityEngine;

namespace ET
{
    public interface ITutorial
    {
        void RunTutorial(bool useVoice);
        void CheckFinish();
    }
}
