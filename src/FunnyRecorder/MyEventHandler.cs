/*
 * Declares a parameterless, void-returning delegate type for simple notifications.
 */
namespace FunnyRecorder
{
    public delegate void MyEventHandler();
}
