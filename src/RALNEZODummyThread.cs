/*
 * Provides an object whose IsAlive property always returns true, with no thread behind it.
 */
namespace ValdaRix.Utilities
{
    public class RALNEZODummyThread
    {
        public bool IsAlive { get { return true; } }
    }
}
