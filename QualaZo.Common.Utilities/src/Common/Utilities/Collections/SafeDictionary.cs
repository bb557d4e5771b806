/*
 * A dictionary whose indexer returns null for an absent key and adds or overwrites on set, plus a
 * reverse lookup from value to key. The members are hidden with new, so this behaviour applies
 * only through a SafeDictionary reference; through a Dictionary reference the base members run.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Common.Utilities.Collections
{
    [Serializable]
    public class SafeDictionary< TKey, TValue > : Dictionary< TKey, TValue > 
        where TValue : class
    {
        public SafeDictionary()
        {
        }

        public SafeDictionary( IEqualityComparer< TKey > comparer )
            : base( comparer )
        {
        }

        public new TValue this[ TKey pKey ]
        {
            get
            {
                // A missing key gives null, which the class constraint on TValue allows, instead
                // of KeyNotFoundException.
                return ContainsKey( pKey ) ? base[ pKey ] : default( TValue );
            }

            set
            {
                if ( !ContainsKey( pKey ) )
                {
                    Add( pKey, value );
                }
                else
                {
                    base[ pKey ] = value;
                }
            }
        }

        public TKey this [ TValue pValue ]
        {
            get
            {
                // This is a linear scan: ContainsValue and the key loop each walk the dictionary.
                // The first key whose value matches by default equality is returned, or
                // default(TKey) if none matches.
                if ( ContainsValue( pValue ) )
                {
                    foreach ( TKey key in Keys )
                    {
                        if ( EqualityComparer< TValue >.Default.Equals( base[ key ], pValue ) )
                        {
                            return key;
                        }
                    }
                }
                return default( TKey );
            }
        }


        public new bool ContainsKey( TKey pKey )
        {
            // On an empty dictionary this returns false without asking the base, so even a null
            // key does not throw there.
            return ( Count > 0 && base.ContainsKey( pKey ) );
        }

        public new bool ContainsValue( TValue pValue )
        {
            return ( Count > 0 && base.ContainsValue( pValue ) );
        }
    }
}
