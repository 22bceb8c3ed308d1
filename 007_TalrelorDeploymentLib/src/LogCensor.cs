/*
 * Keeps the secrets (passwords) registered during a run and masks them in any text before it is
 * logged, so that a registered secret never reaches a log.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Process-wide list of secrets that are replaced by a mask in logged text.
    /// </summary>
    public static class LogCensor
    {
        /// <summary>
        /// Text that stands in for a secret in the log.
        /// </summary>
        public const string Mask = "********";

        private static readonly object _lock = new object();
        private static readonly List<string> _items = new List<string>();

        /// <summary>
        /// Registers a secret; null or empty text is ignored.
        /// </summary>
        public static void AddCensorItem(string secret)
        {
            if (string.IsNullOrEmpty(secret))
                return;
            lock (_lock)
            {
                if (!_items.Contains(secret))
                {
                    _items.Add(secret);
                    // Longer secrets first, so one that contains another is masked whole.
                    _items.Sort((a, b) => b.Length.CompareTo(a.Length));
                }
            }
        }

        /// <summary>
        /// Returns the text with every registered secret replaced by the mask.
        /// </summary>
        public static string ApplyCensor(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string[] items;
            lock (_lock)
            {
                items = _items.ToArray();
            }
            return items.Aggregate(text, (current, secret) => current.Replace(secret, Mask));
        }
    }
}
