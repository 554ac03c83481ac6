/*
 * Declares CameraInstance, an internal class with no members or behavior.
 */
namespace DordaVio.StreamsWrapper
{
    class CameraInstance
    {
    }
}
