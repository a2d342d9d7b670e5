/*
 * Runs an action and swallows any exception it throws, logging only the first failure for a given
 * label.
 */
using System;
using System.Collections.Generic;

namespace BuildStats
{
    // Runs a part of the mod so that a failure in it is logged and skipped
    // rather than pulling the frame, or the game, down with it.
    internal static class Guard
    {
        /// <summary>
        /// Labels that have already been logged. The set is never cleared, so each label logs at
        /// most once for the life of the process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        internal static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Reported once each, not once per frame: a thing that goes wrong
                // goes wrong every frame, and that is not a log.
                if (Reported.Add(what))
                {
                    Plugin.Log.LogError($"BuildStats: {what} failed and was skipped: {e}");
                }
            }
        }
    }
}
