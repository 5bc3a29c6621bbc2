/*
 * Carries one checker's outcome: change and error flags, log messages, and the name and number the
 * runner stamps on after CheckState.
 */
using System.Collections.Generic;
using System.Linq;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    public class StateCheckResults
    {
        private readonly List<string> _messages = new List<string>();
        public bool Changed { get; set; }
        public bool Errored { get; set; }
        /// <summary>
        /// Returns a new array on each access, so callers cannot alter the stored messages.
        /// </summary>
        public string[] Messages { get { return _messages.ToArray(); } }
        public string Name { get; set; }
        public int Number { get; set; }

        internal void LogMessage(string message)
        {
            _messages.Add(message);
        }

        /// <summary>
        /// Flags are only ever set, never cleared. Name and Number are not copied. Merged messages
        /// get two leading spaces, so repeated nesting indents them further.
        /// </summary>
        public void Merge(StateCheckResults results)
        {
            if (results.Changed)
            {
                Changed = true;
            }

            if (results.Errored)
            {
                Errored = true;
            }

            _messages.AddRange(results.Messages.Select(m => "  " + m));
        }
    }
}
