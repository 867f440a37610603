/*
 * Declares OnUpdateEvent, the single callback a thread-driven updatable object implements.
 */
namespace RoQLib
{
    internal interface IVideoThreadUpdatable
    {
        void OnUpdateEvent();
    }
}
