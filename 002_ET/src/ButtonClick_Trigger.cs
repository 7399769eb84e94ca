/*
 * A UnityEngine.UI Button subclass that adds no members of its own.
 */
using UnityEngine.UI;

namespace ET
{
    public class ButtonClick_Trigger : Button
    {
    }
}
