/*
 * Charges 600 from a budget for each successful photo, then blocks printing for 2.5 seconds. The
 * busy flag rejects calls made from inside createPhoto, and a false return leaves remaining equal
 * to current and starts no cooldown.
 */
using System;

namespace CalsaRia
{
    internal sealed class PhotoBudget
    {
        internal const int Price = 600;
        private bool busy;
        private double next;

        internal bool TryPrint(float current, double now, Func<bool> createPhoto, out float remaining)
        {
            remaining = current;
            if (busy || now < next || float.IsNaN(current) || float.IsInfinity(current) || current < Price)
                return false;
            busy = true;
            try
            {
                if (!createPhoto()) return false;
                // Success only: failed creation does not consume the budget.
                remaining = current - Price;
                next = now + 2.5;
                return true;
            }
            finally { busy = false; }
        }
    }
}
