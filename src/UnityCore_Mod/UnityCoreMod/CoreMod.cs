/*
 * Prints an initialization message once per process: the static flag set by the first call makes
 * every later call return without printing.
 */
using System;

namespace UnityCoreMod
{
    public static class CoreMod
    {
        private static bool m_Initialized = false;

        // Called by every patched UnityEngine.GameObject constructor //
        public static void Init()
        {
            if (m_Initialized)
                return;

            m_Initialized = true;
            Console.WriteLine("UnityCoreMod initialized");
        }
    }
}
