/*
 * Exposes a static path to SignatureP11.dll inside the Windows system directory.
 */
using System;

namespace Prilarex
{
    class WatchData
    {
        public static string pkcsPath = Environment.SystemDirectory + "\\SignatureP11.dll";

    }
}
