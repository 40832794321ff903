/*
 * Exposes the process role, which Resolve always fixes to Client.
 */
using UnityEngine;

namespace Code.Shared
{
    public static class ProcessMode
    {
        private static ProcessRole Resolve()
        {
            return ProcessRole.Client;
        }

        // Resolved once at startup.
        public static readonly ProcessRole Role = Resolve();
    }
}
