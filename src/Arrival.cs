/*
 * Defines the Arrival enum with three values: Drop, Pause and Never.
 */
using UnityEngine;

namespace Fylgja
{
    public enum Arrival
    {
        Drop,
        Pause,
        Never,
    }
}
