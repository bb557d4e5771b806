/*
 * Bit flags for transaction options; None is zero and the others combine with |.
 */
using System;

namespace Lantedor.Deployment
{
    [Flags]
    public enum TransactionAttributes
    {
        None = 0,
        ChainEmbeddedUI = 1,
        JoinExistingEmbeddedUI = 2
    }
}
