/*
 * Declares an empty class with no fields or methods.
 */
namespace ET
{
    public class InferenceData
    {
    }
}
