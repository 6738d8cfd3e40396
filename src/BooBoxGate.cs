namespace CalsaRia
{
    /// <summary>
    /// Opens once, when the current value drops below 60% of the original value.
    /// </summary>
    internal sealed class BooBoxGate
    {
        internal bool Opened { get; private set; }

        internal bool TryOpen(float current, float original)
        {
            // NaN is rejected explicitly because every comparison against it is false. With
            // original 1000, the box opens below 600.
            if (Opened || original <= 0f || float.IsNaN(current) || current >= original * .6f)
                return false;
            Opened = true; return true;
        }
    }
}
