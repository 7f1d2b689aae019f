/*
 * Declares only a private nested record holding an expiry time and a delayed flag.
 */
using System;
using static RestoreUI.Common;
using RestoreUI.Utilities.Diagnostics;

namespace RestoreUI
{
    internal class RestoreStatusChecker
    {
        private class QueuedItem
        {
            public DateTime Expiry;
            public bool Delayed;
        }
    }
}
