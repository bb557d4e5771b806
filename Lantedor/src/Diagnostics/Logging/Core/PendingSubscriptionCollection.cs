/*
 * Records requested severity changes per logger name so they can be applied when a logger with
 * that name appears. AddPendingSubscription, shared by both collections, creates or updates one
 * LoggerSubscription per name text, keeping its enabled and disabled flags apart. The exact-name
 * collection keys entries by name and hands an entry out once, deleting it on lookup. The wildcard
 * collection keeps its entries and, on lookup, folds every pattern that matches a name into a
 * fresh LoggerSubscription.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lantedor.Collections;

namespace Lantedor.Diagnostics.Logging.Core
{
    internal class LoggerSubscription
    {
        public string LoggerName { get; private set; }
        public LogSeverity EnabledLogSeverity { get; set; }
        public LogSeverity DisabledLogSeverity { get; set; }

        public LoggerSubscription(string loggerName)
        {
            LoggerName = loggerName;
        }
    }

    internal abstract class PendingSubscriptionCollectionBase
    {
        protected abstract void AddEntry(LoggerSubscription rule);

        protected abstract bool TryGetEntry(string loggerName, out LoggerSubscription rule);

        /// <summary>
        /// For an existing entry the newest request wins: enabling flags that were disabled moves
        /// them from the disabled set to the enabled set, and disabling does the reverse, so each
        /// flag ends up in at most one set.
        /// </summary>
        public void AddPendingSubscription(LogSeverity logSeverity, string loggerName, bool enabled)
        {
            LoggerSubscription rule;
            if (TryGetEntry(loggerName, out rule))
            {
                if (enabled)
                {
                    rule.DisabledLogSeverity = rule.DisabledLogSeverity.RemoveFlag(logSeverity);
                    rule.EnabledLogSeverity = rule.EnabledLogSeverity.AddFlag(logSeverity);
                }
                else
                {
                    rule.EnabledLogSeverity = rule.EnabledLogSeverity.RemoveFlag(logSeverity);
                    rule.DisabledLogSeverity = rule.DisabledLogSeverity.AddFlag(logSeverity);
                }
            }
            else
            {
                rule = new LoggerSubscription(loggerName);
                if (enabled)
                {
                    rule.EnabledLogSeverity = logSeverity;
                }
                else
                {
                    rule.DisabledLogSeverity = logSeverity;
                }
                AddEntry(rule);
            }
        }
    }


    internal class PendingSubscriptionCollection : PendingSubscriptionCollectionBase
    {
        private readonly Dictionary<string, LoggerSubscription> m_rules;

        public PendingSubscriptionCollection()
        {
            m_rules = new Dictionary<string, LoggerSubscription>();
        }

        protected override void AddEntry(LoggerSubscription rule)
        {
            // Dictionary.Add throws on a duplicate key, but AddPendingSubscription calls this only
            // after TryGetEntry found no entry for the name.
            m_rules.Add(rule.LoggerName, rule);
        }

        protected override bool TryGetEntry(string loggerName, out LoggerSubscription rule)
        {
            return m_rules.TryGetValue(loggerName, out rule);
        }

        public LoggerSubscription GetPendingSubscription(string loggerName)
        {
            LoggerSubscription subscription;
            if (m_rules.TryGetValue(loggerName, out subscription))
            {
                // Removing the entry makes the rule one-shot: a second lookup of the same name
                // returns null.
                m_rules.Remove(loggerName);
                return subscription;
            }
            return null;
        }
    }

    internal class PendingRegexSubscriptionCollection : PendingSubscriptionCollectionBase
    {
        private readonly List<Group<LoggerSubscription, Regex>> m_rules;

        public PendingRegexSubscriptionCollection()
        {
            m_rules = new List<Group<LoggerSubscription, Regex>>();
        }

        protected override void AddEntry(LoggerSubscription rule)
        {
            // Only '*' is treated as a wildcard and the pattern is anchored at both ends. For
            // example, "App.*" escapes to "App\.\*" and becomes "^App\..*$", which matches
            // "App.Net" but not "MyApp.Net".
            string convertedRegex = "^" + Regex.Escape(rule.LoggerName).Replace(@"\*", ".*") + "$";
            var loggerRegex = new Regex(convertedRegex, RegexOptions.Compiled);

            m_rules.Add(new Group<LoggerSubscription, Regex>(rule, loggerRegex));
        }

        protected override bool TryGetEntry(string loggerName, out LoggerSubscription rule)
        {
            foreach(var group in m_rules)
            {
                // Compares the pattern text, not the regex, so repeating the same pattern string
                // updates its existing rule instead of adding a second one.
                if(group.Item1.LoggerName.Equals(loggerName))
                {
                    rule = group.Item1;
                    return true;
                }
            }
            rule = null;
            return false;
        }

        public LoggerSubscription GetPendingSubscription(string loggerName)
        {
            LoggerSubscription subscription = null;
            // Every matching rule is merged in list order, so for a flag set by several rules the
            // later rule wins. The stored rules are left in place, and null is returned when no
            // pattern matches.
            foreach (var rule in m_rules)
            {
                var loggerRegex = rule.Item2;
                if (loggerRegex.IsMatch(loggerName))
                {
                    if (subscription == null)
                    {
                        subscription = new LoggerSubscription(loggerName);
                    }

                    subscription.EnabledLogSeverity = subscription.EnabledLogSeverity.AddFlag(rule.Item1.EnabledLogSeverity);
                    subscription.DisabledLogSeverity = subscription.DisabledLogSeverity.RemoveFlag(rule.Item1.EnabledLogSeverity);

                    subscription.DisabledLogSeverity = subscription.DisabledLogSeverity.AddFlag(rule.Item1.DisabledLogSeverity);
                    subscription.EnabledLogSeverity = subscription.EnabledLogSeverity.RemoveFlag(rule.Item1.DisabledLogSeverity);
                }
            }

            return subscription;
        }
    }
}
