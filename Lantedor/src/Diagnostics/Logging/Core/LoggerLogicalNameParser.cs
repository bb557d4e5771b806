/*
 * Resolves logical logger names against a LogManager through extension methods. A name containing
 * '*' becomes a case-insensitive regex anchored at both ends, in which '*' matches any run of
 * characters, and the search is left to the manager. Any other name is split by Tokenize at '>',
 * '<' and '#' into tokens, each tagged with the separator before it. FindLogger looks up the first
 * token as a static logger and walks from there one token at a time. A failed step gives null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lantedor.Diagnostics.Logging.Core
{
    public static class LoggerLogicalNameParser
    {
        /// <summary>
        /// Records which separator came before a token; only a token at the very start of the name
        /// is tagged None.
        /// </summary>
        private enum TransitionType
        {
            None,
            Inheritance,
            InheritanceReverse,
            Instance,
        }

        [DebuggerDisplay("{Text}")]
        private class Token
        {
            public TransitionType TransitionType { get; private set; }
            public string Text { get; private set; }

            public Token(TransitionType transitionType, string text)
            {
                TransitionType = transitionType;
                Text = text;
            }
        }

        public static List<StaticLogger> GetExistingLoggersFromWildcardName(this LogManager manager, string logicalName)
        {
            if (string.IsNullOrEmpty(logicalName))
            {
                return null;
            }

            if (!logicalName.Contains(LoggerConstants.WildCardToken))
            {
                return null; //This feature is not enabled
            }

            // For example "Net*" escapes to "Net\*" and becomes "^Net.*$", which also matches
            // "network" because case is ignored.
            string regex = "^" + Regex.Escape(logicalName).Replace(Regex.Escape(LoggerConstants.WildCardToken.ToString()), ".*") + "$";

            //Create a regex for similar operation and case insensitivity.
            Regex regexMatcher = new Regex(regex, RegexOptions.IgnoreCase);

            // Search and fetch the loggers
            return manager.GetExistingStaticLoggersFromRegex(logicalName, regexMatcher);
        }

        public static Logger GetExistingLoggerFromLogicalName(this LogManager manager, string logicalName)
        {
            if (string.IsNullOrEmpty(logicalName))
            {
                return null;
            }

            // '.' is not a split point, so in "App.Core>Worker" the whole "App.Core" is the static
            // logger name.
            List<Token> tokens = Tokenize(logicalName);
            return FindLogger(manager, tokens);
        }

        private static Logger FindLogger(LogManager manager, List<Token> tokens)      
        {
            var enumerator = tokens.GetEnumerator();

            //Make sure there is at least one element
            if (!enumerator.MoveNext())
            {
                return null;
            }

            Token token = enumerator.Current;
            // A name that starts with a separator gives a first token tagged with that separator,
            // and it is rejected here.
            if (token.TransitionType != TransitionType.None)
            {
                return null; //First transition should never be any sort of hiearchical transition.
            }

            Logger logger = manager.GetExistingStaticLogger(token.Text);

            // Each later token moves on from the current logger; once a step yields null the loop
            // stops and null is returned.
            while (logger != null && enumerator.MoveNext())
            {
                token = enumerator.Current;

                //if a token is empty, it is because a separator was finishing the hiearchy.
                if (token.Text == string.Empty)
                {
                    // A trailing or doubled separator, as in "A>" or "A>>B", gives an empty token
                    // and ends the walk.
                    logger = null;
                    continue;
                }

                switch (token.TransitionType)
                {
                    // '>' moves to the derived logger whose Name equals the token text exactly; a
                    // logger that is not a ClassLogger gives null.
                    case TransitionType.Inheritance:
                        if(logger is ClassLogger)
                        {
                            ClassLogger classlogger = (ClassLogger)logger;
                            logger = classlogger.DerivedLoggers.FirstOrDefault(item => item.Name == token.Text);
                        }
                        else
                        {
                            logger = null;
                        }
                        break;
                    // '<' moves to the base logger; the token text is not compared, it only has to
                    // be non-empty.
                    case TransitionType.InheritanceReverse:
                        if (logger is ClassLogger)
                        {
                            ClassLogger classlogger = (ClassLogger)logger;
                            logger = classlogger.BaseLogger;
                        }
                        else
                        {
                            logger = null;
                        }
                        break;
                    case TransitionType.Instance:
                        if (logger is ClassLogger)
                        {
                            ClassLogger classlogger = (ClassLogger)logger;
                            logger = classlogger.GetInstanceLogger(token.Text);
                        }
                        else
                        {
                            logger = null;
                        }
                        break;

                    // Tokenize tags only the first token None, so a later None token does not
                    // arise; it gives null.
                    case TransitionType.None:
                    default:
                        logger = null;
                        break;
                }
            }


            return logger;
        }

        private static List<Token> Tokenize(string logicalName)
        {
            List<Token> tokens = new List<Token>();

            // Each pass starts at 0 or at a separator index and reads up to the next separator, or
            // to the end when IndexOfAny returns -1, which stops the loop. "Foo>Bar#3" gives
            // (None,"Foo"), (Inheritance,"Bar"), (Instance,"3").
            for (int currentSearchIndex = 0; currentSearchIndex != -1;)
            {
                
                TransitionType transitionType = GetTransitionType(logicalName[currentSearchIndex]);

                if (transitionType != TransitionType.None)
                {
                    // Skips the separator itself; at the end of the string the index equals the
                    // length, so the token is empty.
                    ++currentSearchIndex;
                }

                int indexOfSeparator = logicalName.IndexOfAny(new[]
                {
                    LoggerConstants.InheritanceSeparator,
                    LoggerConstants.ReverseInheritanceSeparator,
                    LoggerConstants.InstanceSeparator,
                }, currentSearchIndex);

                string nextToken;

                if (indexOfSeparator == -1)
                {
                    nextToken = logicalName.Substring(currentSearchIndex);
                }
                else
                {
                    nextToken = logicalName.Substring(currentSearchIndex, indexOfSeparator - currentSearchIndex);
                }

                tokens.Add(new Token(transitionType, nextToken));

                currentSearchIndex = indexOfSeparator;
            }

            return tokens;
        }

        /// <summary>
        /// Any character other than the three separators, including '.', maps to None.
        /// </summary>
        private static TransitionType GetTransitionType(char c)
        {
            if (c == LoggerConstants.InheritanceSeparator)
            {
                return TransitionType.Inheritance;
            }
            if (c == LoggerConstants.ReverseInheritanceSeparator)
            {
                return TransitionType.InheritanceReverse;
            }
            if (c == LoggerConstants.InstanceSeparator)
            {
                return TransitionType.Instance;
            }
            return TransitionType.None;
        }
    }
}
