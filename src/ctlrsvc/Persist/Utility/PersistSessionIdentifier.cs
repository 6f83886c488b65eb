/*
 * Atomically increments one static counter so each caller gets a distinct token, first 1.
 */
using System.Threading;

namespace Ixvera.ctlrsvc.Persist.Utility
{
    public class PersistSessionIdentifier
    {
        static int SessionCounter;

        public static int GetSessionToken()
        {
            return Interlocked.Increment(ref SessionCounter);
        }
    }
}
