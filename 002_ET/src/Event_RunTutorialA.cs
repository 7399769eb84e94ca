/*
 * Returns at once when Define.UseTutorialGuide is off; otherwise it awaits an already completed
 * task.
 */
using System;

namespace ET
{
    public class Event_RunTutorialA : AEventAsync<EventType.RunTutorialA>
    {
        protected override async ETTask Run(EventType.RunTutorialA a)
        {
            if (!Define.UseTutorialGuide)
                return;

            await ETTask.CompletedTask;
        }
    }
}
